using System;
using System.Reflection;

namespace com.calranix.api {
    /// <summary> Special alias enum for ease of access in some methods of this SDK.</summary>
    /// <see cref="ParsingRule"/>
    /// <see cref="ParsingRuleAttr"/>
    internal static class ParsingRules {

        public static string Name(this ParsingRule parsingRule) {
            return GetAttr(parsingRule).Name;
        }

        public static ParsingFormat Format(this ParsingRule parsingRule) {
            return GetAttr(parsingRule).Format;
        }

        public static int Length(this ParsingRule parsingRule) {
            int length = GetAttr(parsingRule).Length;
            // For BCD the stored digit count is halved by integer division, so 16 gives 8 and 17 also
            // gives 8.
            return Format(parsingRule) == ParsingFormat.BCD ? length / 2 : length;
        }

        public static Boolean IsIndex(this ParsingRule parsingRule) {
            return GetAttr(parsingRule).Index;
        }

        private static ParsingRuleAttr GetAttr(ParsingRule parsingRule) {
            // The lookup uses reflection on every call. An enum member without the attribute gives
            // null here, and the callers then throw NullReferenceException.
            return (ParsingRuleAttr)Attribute.GetCustomAttribute(ForValue(parsingRule), typeof(ParsingRuleAttr));
        }

        static MemberInfo ForValue(ParsingRule parsingRule) {
            return (typeof(ParsingRule).GetField(EnumHelper.GetName(typeof(ParsingRule), parsingRule)));
        }
    }
}

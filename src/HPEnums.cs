/*
 * Maps enum values to and from the ASCII strings carried in frame headers. CodeAttr attaches a
 * code string to each Code member, and Codes reads it back by reflection and searches every member
 * to turn received bytes into a Code. EftStatuses parses a hex-digit status field into an
 * EftStatus.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Reflection;

namespace com.calranix.api
{
    internal class CodeAttr : Attribute
    {
        internal CodeAttr(string code)
        {
            InternalCode = code;
        }

        public string InternalCode { get; set; }
    }


    internal static class EftStatuses
    {
        /// <summary>
        /// Any zero byte in the field yields Unknown.
        /// </summary>
        public static EftStatus GetStatus(byte[] bytes)
        {
            string code = "";
            foreach (byte b in bytes)
            {
                code += ((char) b).ToString();
                if (b == 0)
                {
                    return EftStatus.Unknown;
                }
            }
            // The parsed value is cast to a byte, so only the low 8 bits survive: "01FF" parses to
            // 0x1FF and becomes 0xFF.
            return (EftStatus) (byte) int.Parse(code, NumberStyles.HexNumber);
        }
    }

    internal static class Codes
    {
        public static ArrayList Values()
        {
            var values = new ArrayList();
            foreach (Enum member in EnumHelper.GetValues(Code.CommandRequest))
            {
                values.Add((Code) member);
            }
            return values;
        }


        public static string GetCode(this Code code)
        {
            return GetAttr(code).InternalCode;
        }

        /// <summary>
        /// Returns Unknown on a zero byte or when no member's code string matches, checking each
        /// member in the order Values returns them.
        /// </summary>
        public static Code GetCode(byte[] code)
        {
            string codeString = "";
            foreach (byte b in code)
            {
                if (b == 0)
                {
                    return Code.Unknown;
                }
                codeString += ((char) b).ToString();
            }
            foreach (Code c in Codes.Values())
            {
                if (GetCode(c) == codeString)
                {
                    return c;
                }
            }

            return Code.Unknown;
        }

        public static byte[] GetBytes(this Code code)
        {
            return Util.StringToBytes(GetCode(code));
        }


        private static CodeAttr GetAttr(Code code)
        {
            // Every member that is compared must carry CodeAttr; otherwise this returns null and
            // reading InternalCode throws.
            return (CodeAttr) Attribute.GetCustomAttribute(ForValue(code), typeof(CodeAttr));
        }


        private static MemberInfo ForValue(Code code)
        {
            return typeof(Code).GetField(EnumHelper.GetName(typeof(Code), code));
        }
    }
}

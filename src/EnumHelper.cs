/*
 * Reflection helpers for enum types: turning a member name, or an int or string value, into a
 * boxed member without throwing on bad input, and listing a type's member names or values. Parse
 * failures are logged and give false with the enum's zero value.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace com.calranix.api
{
    internal static class EnumHelper
    {
        public enum ValueType
        {
            Int,
            String
        }

        /// <summary>
        /// On a null or empty name, or on any failure, result is the enum's zero value and false is
        /// returned. The name must be a member's name (in any case with ignoreCase), so an unknown
        /// name or a number already fails at the field lookup.
        /// </summary>
        public static bool TryParseName(Type enumType, string name, bool ignoreCase, out Object result)
        {
            if (enumType == null)
            {
                throw new ArgumentNullException("type");
            }
            if (!enumType.IsEnum)
            {
                throw new ArgumentException("type");
            }
            if (String.IsNullOrEmpty(name))
            {
                result = Enum.ToObject(enumType, 0);
                return false;
            }

            try
            {
                string memberName = enumType.GetField(name, BindingFlags.Public | BindingFlags.Static | (ignoreCase ? BindingFlags.IgnoreCase : BindingFlags.Default)).Name;
                result = Enum.Parse(enumType, memberName, ignoreCase);
            } catch (Exception e) {
                Logger.Log(LogLevel.Debug, "Unable to parse Enum. Reason: " + e.Message);
                result = Enum.ToObject(enumType, 0);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Int accepts any number int.Parse reads, defined as a member or not, since Enum.ToObject
        /// does not check; String goes through Enum.Parse, which also accepts numeric strings and
        /// comma-separated names. Example: Int with "7" on an enum whose members are 0 and 1 still
        /// returns true.
        /// </summary>
        public static bool TryParseValue(Type enumType, ValueType valueType, string value, bool ignoreCase, out Object result)
        {
            if (enumType == null)
            {
                throw new ArgumentNullException("type");
            }
            if (!enumType.IsEnum)
            {
                throw new ArgumentException("type");
            }
            if (String.IsNullOrEmpty(value))
            {
                result = Enum.ToObject(enumType, 0);
                return false;
            }

            try
            {
                result = null;
                switch (valueType)
                {
                    case ValueType.Int:
	                    result = Enum.ToObject(enumType, int.Parse(value));
                        break;

                    case ValueType.String:
	                    result = Enum.Parse(enumType, value, ignoreCase);
                        break;

                    default:
                        break;
                }
            }
            catch (Exception e)
            {
                Logger.Log(LogLevel.Debug, "Unable to parse Enum. Reason: " + e.Message);
                result = Enum.ToObject(enumType, 0);
                return false;
            }
            return true;
        }

        /// <summary>
        /// value.ToString() gives the member name for a defined member, and GetField finds the
        /// field by that name.
        /// </summary>
        public static string GetName(Type enumType, Object value)
        {
            if (value == null)
            {
                throw new ArgumentNullException("type");
            }
            return enumType.GetField(value.ToString()).Name;
        }

        /// <summary>
        /// Reads every public static field of the value's enum type, which are its members; the
        /// value passed in only selects the type.
        /// </summary>
        public static IEnumerable<Enum> GetValues(Enum enumeration)
        {
            List<Enum> enumerations = new List<Enum>();
            foreach (var fieldInfo in enumeration.GetType().GetFields(BindingFlags.Static | BindingFlags.Public))
            {
                enumerations.Add((Enum)fieldInfo.GetValue(enumeration));
            }
            return enumerations;
        }

        /// <summary>
        /// Gives one name per member, even where several members share a value, in the order
        /// GetFields returns them.
        /// </summary>
        public static string[] GetNames(Type enumType)
        {
            FieldInfo[] fields = enumType.GetFields(BindingFlags.Static | BindingFlags.Public);
            string[] ret = new string[fields.Length];
            for (int i = 0; i < fields.Length; i++)
            {
                ret[i] = fields[i].Name;
            }
            return ret;
        }

    }
}

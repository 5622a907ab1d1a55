using System;
using System.Reflection;

namespace com.calranix.api
{
    internal class DeviceParameterAttr : Attribute
    {
        internal DeviceParameterAttr(string tag)
        {
            Tag = tag;
        }

        internal string Tag { get; private set; }
    }

    static class DeviceParameters
    {
        public static string Tag(this DeviceParameter parameter)
        {
            return GetAttr(parameter).Tag;
        }

        private static DeviceParameterAttr GetAttr(DeviceParameter parameter)
        {
            return (DeviceParameterAttr) Attribute.GetCustomAttribute(ForValue(parameter), typeof(DeviceParameterAttr));
        }

        private static MemberInfo ForValue(DeviceParameter parameter)
        {
            return typeof(DeviceParameter).GetField(EnumHelper.GetName(typeof(DeviceParameter), parameter));
        }
    }
}

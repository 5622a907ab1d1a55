using System;
using System.Reflection;

namespace com.calranix.api
{
    internal class DevicePropertyAttr : Attribute
    {
        internal DevicePropertyAttr(string tag)
        {
            Tag = tag;
        }

        internal string Tag { get; private set; }
    }

    static class DeviceProperties
    {
        public static string Tag(this DeviceProperty property)
        {
            return GetAttr(property).Tag;
        }

        private static DevicePropertyAttr GetAttr(DeviceProperty property)
        {
            return (DevicePropertyAttr) Attribute.GetCustomAttribute(ForValue(property), typeof(DevicePropertyAttr));
        }

        private static MemberInfo ForValue(DeviceProperty property)
        {
            return typeof(DeviceProperty).GetField(EnumHelper.GetName(typeof(DeviceProperty), property));
        }
    }
}

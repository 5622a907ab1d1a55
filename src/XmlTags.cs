/*
 * Resolves each XmlTag enum value to the tag string held in the XmlTagAttr on its enum field,
 * finding that field by name through reflection on every call.
 */
using System;
using System.Reflection;

namespace com.calranix.api
{
    internal class XmlTagAttr : Attribute
    {
        internal XmlTagAttr(string tag)
        {
            Tag = tag;
        }

        internal string Tag { get; private set; }
    }

    static class XmlTags
    {
        public static string Tag(this XmlTag xmlTag)
        {
            return GetAttr(xmlTag).Tag;
        }

        private static XmlTagAttr GetAttr(XmlTag xmlTag)
        {

            // A value whose field lacks XmlTagAttr gets null here, so Tag then throws
            // NullReferenceException.
            return (XmlTagAttr)( Attribute.GetCustomAttribute(ForValue(xmlTag), typeof(XmlTagAttr)));
        }

        private static MemberInfo ForValue(XmlTag xmlTag)
        {
            return typeof(XmlTag).GetField(EnumHelper.GetName(typeof(XmlTag), xmlTag));
        }
    }

}

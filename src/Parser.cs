/*
 * Converts between flat XML documents and dictionaries. Only the root and its direct children are
 * handled, and the root's name travels under the key topLevelElement.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml.Linq;

namespace com.calranix.api {

    /// <summary>
    /// Util methods for parsing data. Only Xml handling is supported at this time.
    /// </summary>
    internal static class Parser {

        public static Dictionary<string, string> XmlToMap(string xml) {
            XDocument xmlDoc = XDocument.Parse(xml);
            Dictionary<string, string> map = new Dictionary<string, string>();
            // Root.Name.ToString includes a namespace in braces when one is present, while the
            // children use LocalName.
            string topLevelTag = xmlDoc.Root.Name.ToString();
            map.Add("topLevelElement", topLevelTag);
            foreach (XElement item in xmlDoc.Root.Elements()) {
                // Add throws on a repeated child name, or on a child named topLevelElement.
                map.Add(item.Name.LocalName, item.Value);
            }
            return map;
        }

        // The following method is used to generate XML messages

        public static string MapToXml(string parentTag, Dictionary<string, object> map) {
            StringBuilder xml = new StringBuilder();
            xml.Append("<?xml version='1.0' encoding='UTF-8' ?>");
            xml.Append("<").Append(parentTag).Append(">");

            if (map != null) {
                foreach (KeyValuePair<string, object> entry in map) {
                    // Skipping this key keeps a map from XmlToMap from producing an extra element.
                    // For example, MapToXml("getStatus", null) gives the declaration followed by
                    // <getStatus></getStatus>.
                    if (entry.Key != "topLevelElement") {
                        xml.Append("<").Append(entry.Key).Append(">");
                        // Values must be strings or null, and null appends nothing. Any other type
                        // makes the cast throw.
                        xml.Append((String)entry.Value);
                        xml.Append("</").Append(entry.Key).Append(">");
                    }
                }
            }

            xml.Append("</").Append(parentTag).Append(">");

            return xml.ToString();
        }
    }
}

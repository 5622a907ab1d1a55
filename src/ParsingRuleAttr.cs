/*
 * Attribute placed on ParsingRule members to carry their wire name, length, format and index flag.
 * ParsingRules reads these back through reflection.
 */
using System;

namespace com.calranix.api {
    internal class ParsingRuleAttr : Attribute {

        /// <summary>
        /// Length is read through ParsingRules.Length, which halves it for BCD.
        /// </summary>
        internal ParsingRuleAttr(string name, int length, ParsingFormat format, bool index) {
            this.Name = name;
            this.Length = length;
            this.Format = format;
            this.Index = index;
        }

        public bool Index { get; private set; }

        public ParsingFormat Format { get; private set; }

        public int Length { get; private set; }

        internal string Name { get; private set; }
    }
}

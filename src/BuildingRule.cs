/*
 * Pairs a parsing rule with its data value and whether that rule is required.
 */
namespace com.calranix.api {
	internal class BuildingRule {
		public ParsingRule Rule { get; private set; }

		public object Data { get; private set; }

		public bool Required { get; private set; }

		public BuildingRule(ParsingRule rule, object data, bool required) {
			Rule = rule;
			Data = data;
			Required = required;
		}
	}
}

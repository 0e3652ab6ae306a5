/*
 * Builds the exclusive-area rule from a parsed rule dictionary, keeping its Tag, UtcTime and the
 * point lists under Field.
 */
using System.Collections.Generic;
using System.Windows;

namespace EVNORO.Utility.Helper
{
    public class RuleExclusiveArea : Rule
    {
        public RuleExclusiveArea(string tag, string utcTime) : base(tag, utcTime)
        {
        }

        public List<List<Point>> fields;

        public static RuleExclusiveArea Create( Dictionary<string, object> ruleContent )
        {
            // Tag and UtcTime are read by indexer and must exist; Create does not recheck
            // RuleType.
            RuleExclusiveArea exclusive = new RuleExclusiveArea((dynamic)ruleContent["Tag"], (dynamic)ruleContent["UtcTime"]);
            exclusive.ruleType = RuleType.ExclusiveArea;
            exclusive.fields = Utility.GetFields("Field", ruleContent);

            return exclusive;
        }
    }
}

/*
 * Builds a motion-detection rule from a dictionary of raw fields. "Tag" and "UtcTime" go to the
 * base Rule constructor, and scalar fields are read through Utility getters. The nested
 * human-detection and temporal-filter settings are built by their own Create methods.
 */
using System.Collections.Generic;
using System.Text;
using EVNORO.Utility.Helper;
using EVNORO.Utility;

namespace EVNORO.Utility.Helper
{
    public class RuleMotionDetection : Rule
    {
        public bool isScheduled;
        public HumanDetection humanDetection;
        public int id;
        public int itemSize;
        public List<System.Windows.Point> polygonStd;
        public TemporalFilter temporalFilter;
        public string ruleName;

        public static RuleMotionDetection Create(Dictionary<string, object> ruleContent)
        {
            // Indexing "Tag" or "UtcTime" throws KeyNotFoundException when either key is missing.
            RuleMotionDetection rule = new RuleMotionDetection((dynamic)ruleContent["Tag"], (dynamic)ruleContent["UtcTime"]);
            rule.ruleType = RuleType.MotionDetection;
            rule.isScheduled = Utility.GetBool("IsScheduled", ruleContent);
            // HumanDetection.Create and TemporalFilter.Create receive the whole ruleContent
            // dictionary rather than a sub-entry of it.
            rule.humanDetection = HumanDetection.Create(ruleContent);
            rule.id = Utility.GetInteger("Id", ruleContent);
            rule.itemSize = Utility.GetInteger("ItemSize", ruleContent);
            rule.polygonStd = Utility.GetField("PolygonStd", ruleContent);
            rule.temporalFilter = TemporalFilter.Create(ruleContent);
            rule.ruleName = Utility.GetString("RuleName", ruleContent);
            return rule;
        }

        public RuleMotionDetection(string tag, string utcTime) : base(tag, utcTime)
        {
        }
    }
}

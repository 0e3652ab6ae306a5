/*
 * Holds a line-crossing rule parsed from a rule dictionary: Create reads Tag and UtcTime, maps
 * Direction through Rule.GetDirection, and copies EventName, RuleName and two point-list sets,
 * Line and Line3D.
 */
using System.Collections.Generic;
using System.Windows;

namespace EVNORO.Utility.Helper
{
    public class RuleLineCrossDetection : Rule
    {
        /// <summary>
        /// target moving direction
        /// </summary>
        public DirectionType direction;

        /// <summary>
        /// Filled from the EventName entry by Create.
        /// </summary>
        public string eventName;

        /// <summary>
        /// save line rule point position
        /// </summary>
        public List<List<Point>> lines;

        /// <summary>
        /// save Line3D rule point position
        /// </summary>
        public List<List<Point>> line3Ds;

        /// <summary>
        /// rule name
        /// </summary>
        public string ruleName;

        public static RuleLineCrossDetection Create(Dictionary<string, object> ruleContent)
        {
            RuleLineCrossDetection rule = new RuleLineCrossDetection((dynamic)ruleContent["Tag"], (dynamic)ruleContent["UtcTime"]);
            rule.ruleType = RuleType.LineCrossingDetection;
            // Direction is Invalid unless the entry is exactly In or Out.
            rule.direction = GetDirection(ruleContent);
            rule.eventName = Utility.GetString("EventName", ruleContent);
            // Line and Line3D are separate entries, each read by its own call.
            rule.lines = Utility.GetFields("Line", ruleContent);
            rule.line3Ds = Utility.GetFields("Line3D", ruleContent);
            rule.ruleName = Utility.GetString("RuleName", ruleContent);
            return rule;
        }

        public RuleLineCrossDetection(string tag, string utcTime) : base(tag, utcTime)
        {
        }

    }
}

/*
 * Rule is the shared base for channel rule types. Create reads the RuleType entry of a parsed rule
 * dictionary and hands the whole dictionary to the matching subclass's Create, which sets the tag,
 * time, ruleType and its own fields. GetDirection is a helper those subclasses use to read a
 * Direction entry.
 */
using System.Collections.Generic;
using System.Text;

namespace EVNORO.Utility.Helper
{
    public class Rule : VcaData
    {
        /// <summary>
        /// rule type which this channel supported, like line crossing detection,motion detection,etc.
        /// </summary>
        public RuleType ruleType;

        /// <summary>
        /// Create never constructs a Rule itself; the result comes from a subclass Create or is
        /// null.
        /// </summary>
        public static Rule Create( Dictionary<string, object> ruleContent )
        {
            Rule rule = null;

            object nobj;
            // A dictionary without a RuleType entry yields null.
            if (false == ruleContent.TryGetValue("RuleType", out nobj))
                return rule;

            // Matching is exact and case-sensitive, so a name that is not listed, such as
            // "motiondetection", falls to default and Create returns null.
            switch (nobj.ToString())
            {
                case "ExclusiveArea":
                    rule = RuleExclusiveArea.Create(ruleContent);
                    break;
                case "LineCrossingDetection":
                    rule = RuleLineCrossDetection.Create(ruleContent);
                    break;
                case "RunningDetection":
                    rule = RuleRunningDetection.Create(ruleContent);
                    break;
                case "SmartTrackingDetection":
                    rule = RuleSmartTrackingDetection.Create(ruleContent);
                    break;
                case "FaceDetection":
                    rule = RuleFaceDetection.Create(ruleContent);
                    break;
                case "UnattendedObjectDetection":
                    rule = RuleUnattendedObjectDetection.Create(ruleContent);
                    break;
                case "MissingObjectDetection":
                    rule = RuleMissingObjectDetection.Create(ruleContent);
                    break;
                case "IntrusionDetection":
                    rule = RuleIntrusionDetection.Create(ruleContent);
                    break;
                case "LoiteringDetection":
                    rule = RuleLoiteringDetection.Create(ruleContent);
                    break;
                case "CrowdDetection":
                    rule = RuleCrowdDetection.Create(ruleContent);
                    break;
                case "MotionDetection":
                    rule = RuleMotionDetection.Create(ruleContent);
                    break;
                default:
                    break;
            }

            return rule;
        }

        /// <summary>
        /// get RuleLine direction
        /// </summary>
        public static DirectionType GetDirection(Dictionary<string, object> dict)
        {
            // Only the exact strings In and Out map to a direction; a null from Utility.GetString,
            // or any other text such as "in", gives DirectionType.Invalid.
            string text = Utility.GetString("Direction", dict);
            if (text == null)
                return DirectionType.Invalid;

            switch (text)
            {
                case "In":
                    return DirectionType.In;
                case "Out":
                    return DirectionType.Out;
                default:
                    return DirectionType.Invalid;
            }
        }

        /// <summary>
        /// The constructor only forwards tag and time to VcaData; ruleType keeps its default value
        /// until a subclass Create sets it.
        /// </summary>
        public Rule(string tag, string dateTime) : base(tag, dateTime)
        {
        }
    }
}

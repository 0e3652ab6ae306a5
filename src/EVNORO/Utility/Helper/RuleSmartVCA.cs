/*
 * Builds detection rule objects from a string-keyed dictionary of rule content. Each subclass's
 * static Create reads "Tag" and "UtcTime" and passes them up the constructor chain to Rule.
 * RuleSmartVCA then fills the event name, the 2D and 3D point fields and the rule name. After
 * construction, Create sets the rule type and the subclass's own settings. Text options become
 * enums through exact-match switches that fall back to Invalid. HumanDetection and TemporalFilter
 * parse optional nested sections and return null when a section is absent or is not a dictionary.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows;

namespace EVNORO.Utility.Helper
{
    /// <summary>
    /// Holds the settings shared by every detection rule below. They are read during construction,
    /// so they are already set before any subclass Create assigns its own fields.
    /// </summary>
    public class RuleSmartVCA : Rule
    {
        public string eventName;
        /// <summary>
        /// Each inner list is one point sequence read under the "Field" key; field3Ds has the same
        /// structure, read under "Field3D".
        /// </summary>
        public List<List<Point>> fields;
        public List<List<Point>> field3Ds;
        public string ruleName;
        /// <summary>
        /// Called only from the constructor, after the base Rule constructor has already run with
        /// tag and utcTime.
        /// </summary>
        private void FillSmartVCA(Dictionary<string, object> ruleContent)
        {
            eventName = Utility.GetString("EventName", ruleContent);
            fields = Utility.GetFields("Field", ruleContent);
            field3Ds = Utility.GetFields("Field3D", ruleContent);
            ruleName = Utility.GetString("RuleName", ruleContent);
        }

        public RuleSmartVCA(string tag, string utcTime, Dictionary<string, object> ruleContent)
            : base(tag, utcTime)
        {
            FillSmartVCA(ruleContent);
        }
    }

    public class RuleRunningDetection : RuleSmartVCA
    {
        public int speedLevel;
        public int peopleNumber;
        /// <summary>
        /// Read from the top level of the rule content, unlike
        /// TemporalFilter.activityMergeInterval, which comes from the nested "TemporalFilter"
        /// section.
        /// </summary>
        public int activityMergeInterval;

        public static RuleRunningDetection Create(Dictionary<string, object> ruleContent)
        {
            // Indexing ruleContent throws KeyNotFoundException if "Tag" or "UtcTime" is missing.
            // The dynamic casts bind the constructor call at run time, so a value that is not a
            // string fails there rather than at compile time. Every Create below follows this same
            // pattern.
            RuleRunningDetection r = new RuleRunningDetection((dynamic)ruleContent["Tag"], (dynamic)ruleContent["UtcTime"], ruleContent);
            // No constructor in this chain takes the rule type, so each subclass's Create assigns
            // it after construction.
            r.ruleType = RuleType.RunningDetection;
            r.speedLevel = Utility.GetInteger("SpeedLevel", ruleContent);
            r.peopleNumber = Utility.GetInteger("PeopleNumber", ruleContent);
            r.activityMergeInterval = Utility.GetInteger("ActivityMergeInterval", ruleContent);
            return r;
        }

        public RuleRunningDetection(string tag, string utcTime, Dictionary<string, object> dict)
            : base(tag, utcTime, dict)
        {
        }
    }

    public class RuleSmartTrackingDetection : RuleSmartVCA
    {
        public SmartTrackingType trackingType;

        public static RuleSmartTrackingDetection Create(Dictionary<string, object> ruleContent)
        {
            RuleSmartTrackingDetection r = new RuleSmartTrackingDetection((dynamic)ruleContent["Tag"], (dynamic)ruleContent["UtcTime"], ruleContent);
            r.ruleType = RuleType.SmartTrackingDetection;
            // An unrecognised Type string yields SmartTrackingType.Invalid rather than an
            // exception.
            r.trackingType = GetTrackingType(Utility.GetString("Type", ruleContent));
            return r;
        }

        /// <summary>
        /// Matching is exact and case-sensitive. "zone" gives Zone, while "Zone" or null falls to
        /// the default and gives Invalid.
        /// </summary>
        public static SmartTrackingType GetTrackingType(string type)
        {
            switch (type)
            {
                case "zone":
                    return SmartTrackingType.Zone;
                case "full":
                    return SmartTrackingType.Full;
                default:
                    return SmartTrackingType.Invalid;
            }
        }

        public RuleSmartTrackingDetection(string tag, string utcTime, Dictionary<string, object> dict)
            : base(tag, utcTime, dict)
        {
        }
    }

    public class RuleFaceDetection : RuleSmartVCA
    {
        /// <summary>
        /// Face detection adds no settings of its own; only the shared fields and the rule type are
        /// filled.
        /// </summary>
        public static RuleFaceDetection Create(Dictionary<string, object> ruleContent)
        {
            RuleFaceDetection r = new RuleFaceDetection((dynamic)ruleContent["Tag"], (dynamic)ruleContent["UtcTime"], ruleContent);
            r.ruleType = RuleType.FaceDetection;
            return r;
        }

        public RuleFaceDetection(string tag, string utcTime, Dictionary<string, object> dict)
            : base(tag, utcTime, dict)
        {
        }
    }

    public class RuleUnattendedObjectDetection : RuleSmartVCA
    {
        public int duration;
        public int sensitivity;

        public static RuleUnattendedObjectDetection Create(Dictionary<string, object> ruleContent)
        {
            RuleUnattendedObjectDetection r = new RuleUnattendedObjectDetection((dynamic)ruleContent["Tag"], (dynamic)ruleContent["UtcTime"], ruleContent);
            r.ruleType = RuleType.UnattendedObjectDetection;
            r.duration = Utility.GetInteger("Duration", ruleContent);
            r.sensitivity = Utility.GetInteger("Sensitivity", ruleContent);
            return r;
        }

        public RuleUnattendedObjectDetection(string tag, string utcTime, Dictionary<string, object> dict)
            : base(tag, utcTime, dict)
        {
        }
    }

    /// <summary>
    /// Carries the same two integer settings, under the same keys, as
    /// RuleUnattendedObjectDetection; only the rule type set in Create differs.
    /// </summary>
    public class RuleMissingObjectDetection : RuleSmartVCA
    {
        public int duration;
        public int sensitivity;

        public static RuleMissingObjectDetection Create(Dictionary<string, object> ruleContent)
        {
            RuleMissingObjectDetection r = new RuleMissingObjectDetection((dynamic)ruleContent["Tag"], (dynamic)ruleContent["UtcTime"], ruleContent);
            r.ruleType = RuleType.MissingObjectDetection;
            r.duration = Utility.GetInteger("Duration", ruleContent);
            r.sensitivity = Utility.GetInteger("Sensitivity", ruleContent);
            return r;
        }

        public RuleMissingObjectDetection(string tag, string utcTime, Dictionary<string, object> dict)
            : base(tag, utcTime, dict)
        {
        }
    }

    public class RuleIntrusionDetection : RuleSmartVCA
    {
        public WalkingDirection walkingDirection;

        public static RuleIntrusionDetection Create(Dictionary<string, object> ruleContent)
        {
            RuleIntrusionDetection r = new RuleIntrusionDetection((dynamic)ruleContent["Tag"], (dynamic)ruleContent["UtcTime"], ruleContent);
            r.ruleType = RuleType.IntrusionDetection;
            // An unrecognised direction string becomes WalkingDirection.Invalid instead of
            // throwing.
            r.walkingDirection = GetWalkingDirection(Utility.GetString("WalkingDirection", ruleContent));
            return r;
        }

        /// <summary>
        /// Unlike GetTrackingType, the accepted strings here are PascalCase. "OutToIn" gives
        /// OutToIn, while "outtoin" or null gives Invalid.
        /// </summary>
        public static WalkingDirection GetWalkingDirection(string direction)
        {
            switch (direction)
            {
                case "OutToIn":
                    return WalkingDirection.OutToIn;
                case "InToOut":
                    return WalkingDirection.InToOut;
                default:
                    return WalkingDirection.Invalid;
            }
        }

        public RuleIntrusionDetection(string tag, string utcTime, Dictionary<string, object> dict)
            : base(tag, utcTime, dict)
        {
        }
    }

    public class RuleLoiteringDetection : RuleSmartVCA
    {
        public int stayTime;

        public static RuleLoiteringDetection Create(Dictionary<string, object> ruleContent)
        {
            RuleLoiteringDetection r = new RuleLoiteringDetection((dynamic)ruleContent["Tag"], (dynamic)ruleContent["UtcTime"], ruleContent);
            r.ruleType = RuleType.LoiteringDetection;
            r.stayTime = Utility.GetInteger("StayTime", ruleContent);
            return r;
        }

        public RuleLoiteringDetection(string tag, string utcTime, Dictionary<string, object> dict)
            : base(tag, utcTime, dict)
        {
        }
    }

    public class RuleCrowdDetection : RuleSmartVCA
    {
        public int enterDelay;
        public int leaveDelay;
        public int peopleNumber;

        public static RuleCrowdDetection Create(Dictionary<string, object> ruleContent)
        {
            RuleCrowdDetection r = new RuleCrowdDetection((dynamic)ruleContent["Tag"], (dynamic)ruleContent["UtcTime"], ruleContent);
            r.ruleType = RuleType.CrowdDetection;
            // The fields are read in a different order from their declarations, but each read is
            // independent, so the order has no effect.
            r.peopleNumber = Utility.GetInteger("PeopleNumber", ruleContent);
            r.leaveDelay = Utility.GetInteger("LeaveDelay", ruleContent);
            r.enterDelay = Utility.GetInteger("EnterDelay", ruleContent);
            return r;
        }

        public RuleCrowdDetection(string tag, string utcTime, Dictionary<string, object> dict)
            : base(tag, utcTime, dict)
        {
        }
    }

    /// <summary>
    /// Not a Rule; represents an optional "HumanDetection" section nested inside a larger
    /// dictionary.
    /// </summary>
    public class HumanDetection
    {
        public bool enable;

        public static HumanDetection Create(Dictionary<string, object> dict)
        {
            // h stays null unless the key exists and its value is a Dictionary<string, object>.
            // The as cast turns any other type into null instead of throwing, so callers get null
            // for both a missing and a malformed section.
            HumanDetection h = null;
            object o;
            if (dict.TryGetValue("HumanDetection", out o))
            {
                Dictionary<string, object> d = o as Dictionary<string, object>;
                if (d != null)
                {
                    h = new HumanDetection();
                    // "Enable" is read from the nested dictionary d, not from the outer dict.
                    h.enable = Utility.GetBool("Enable", d);
                }
            }
            return h;
        }
    }

    public class TemporalFilter
    {
        public bool enable;
        public int minActivityDuration;
        public int activityMergeInterval;

        /// <summary>
        /// Follows the same steps as HumanDetection.Create but under the key "TemporalFilter". It
        /// returns null when the section is absent or not a dictionary; otherwise it reads its
        /// three values from the nested dictionary.
        /// </summary>
        public static TemporalFilter Create(Dictionary<string, object> dict)
        {
            // Named h as in HumanDetection.Create, but holds a TemporalFilter; it stays null on
            // the same two failure paths.
            TemporalFilter h = null;
            object o;
            if (dict.TryGetValue("TemporalFilter", out o))
            {
                Dictionary<string, object> d = o as Dictionary<string, object>;
                if (d != null)
                {
                    h = new TemporalFilter();
                    h.enable = Utility.GetBool("Enable", d);
                    h.minActivityDuration = Utility.GetInteger("MinActivityDuration", d);
                    h.activityMergeInterval = Utility.GetInteger("ActivityMergeInterval", d);
                }
            }
            return h;
        }
    }
}

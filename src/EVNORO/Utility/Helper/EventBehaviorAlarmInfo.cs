/*
 * Turns one behavior-alarm event dictionary into a typed object. Create passes the tag and UTC
 * time to the base constructor, then fills each field from its own key. Along the way it maps the
 * edge and rule strings to enums and turns each entry of the "Objects" list into a
 * BehaviorAlarmObject. The string-to-enum helpers never throw on unknown text; they return the
 * Invalid member instead.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Windows;

namespace EVNORO.Utility.Helper
{
    [ClassInterface(ClassInterfaceType.AutoDispatch), ComVisible(true)]
	[Guid("1E638F93-E695-46C0-908D-86399110FB17")]
	public class EventBehaviorAlarmInfo : Event
	{
        public List<BehaviorAlarmObject> objects;
        public String ruleName;
        public EdgeEvent edgeEvent;
        public DateTime time;
        public DateTime originUtcTime;
        public RuleType ruleType;
        
        public static EventBehaviorAlarmInfo Create(Dictionary<string, dynamic> eventContent)
        {
            // Tag and UtcTime are read with the indexer, so a dictionary lacking either key throws
            // KeyNotFoundException. Their dynamic values are bound to the string constructor at
            // run time, so a non-string value fails there too.
            EventBehaviorAlarmInfo eventInfo = new EventBehaviorAlarmInfo(eventContent["Tag"], eventContent["UtcTime"]);
            // This is set here because the base constructor receives only the tag and time, not
            // the event type.
            eventInfo.eventType = EventType.BehaviorAlarmInfo;

            eventInfo.objects = GetBehaviorAlarmObjs(eventContent);
            eventInfo.ruleName = Utility.GetString("RuleName", eventContent);
            eventInfo.edgeEvent = GetEdgeEvent(Utility.GetString("EdgeEvent", eventContent));
            eventInfo.time = Utility.GetUTCDateTime("Time", eventContent);
            eventInfo.originUtcTime = Utility.GetUTCDateTime("OriginUtcTime", eventContent);
            eventInfo.ruleType = GetRuleType(Utility.GetString("RuleType", eventContent));

            return eventInfo;
        }

        /// <summary>
        /// Matching is exact and case-sensitive: "rising" or a null string both go to default and
        /// give EdgeEvent.Invalid.
        /// </summary>
        public static EdgeEvent GetEdgeEvent(string edgeEvent)
        {
            switch (edgeEvent)
            {
                case "Rising":
                    return EdgeEvent.Rising;
                case "Falling":
                    return EdgeEvent.Falling;
                case "Normal":
                    return EdgeEvent.Normal;
                default:
                    return EdgeEvent.Invalid;
            }
        }

        /// <summary>
        /// Eleven names map one-to-one onto RuleType members of the same name. Anything else,
        /// including null or a different letter case, yields RuleType.Invalid.
        /// </summary>
        public static RuleType GetRuleType(string type)
        {
            switch (type)
            {
                case "ExclusiveArea":
                    return RuleType.ExclusiveArea;
                case "LineCrossingDetection":
                    return RuleType.LineCrossingDetection;
                case "RunningDetection":
                    return RuleType.RunningDetection;
                case "SmartTrackingDetection":
                    return RuleType.SmartTrackingDetection;
                case "FaceDetection":
                    return RuleType.FaceDetection;
                case "UnattendedObjectDetection":
                    return RuleType.UnattendedObjectDetection;
                case "MissingObjectDetection":
                    return RuleType.MissingObjectDetection;
                case "IntrusionDetection":
                    return RuleType.IntrusionDetection;
                case "LoiteringDetection":
                    return RuleType.LoiteringDetection;
                case "CrowdDetection":
                    return RuleType.CrowdDetection;
                case "MotionDetection":
                    return RuleType.MotionDetection;
                default:
                    return RuleType.Invalid;
            }
        }

        /// <summary>
        /// There are three outcomes. The result is null when "Objects" is absent or is not an
        /// IList. Otherwise it is a list with one BehaviorAlarmObject per element that is a
        /// Dictionary&lt;string, dynamic&gt;, and other elements are skipped: a three-item list
        /// holding one string yields two objects, and a list with no dictionaries yields an empty
        /// list.
        /// </summary>
        public static List<BehaviorAlarmObject> GetBehaviorAlarmObjs(Dictionary<string, dynamic> eventContent)
        {
            List<BehaviorAlarmObject> objs = null;
            dynamic value;
            if (eventContent.TryGetValue("Objects", out value))
            {
                System.Collections.IList list = value as System.Collections.IList;
                if(list!=null)
                {
                    objs = new List<BehaviorAlarmObject>();

                    foreach (var obj in list)
                    {
                        Dictionary<string,dynamic> dic = obj as Dictionary<string, dynamic>;
                        if(dic != null)
                        {
                            objs.Add(BehaviorAlarmObject.Create(dic));
                        }
                    }
                }
            }

            return objs;
        }
        public EventBehaviorAlarmInfo(string tag, string utcTime) : base(tag, utcTime)
        {

        }
	}
}

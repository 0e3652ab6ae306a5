/*
 * Turns a string-keyed dictionary of raw fields into a cell-motion event. Create passes the "Tag"
 * and "UtcTime" entries to the base Event constructor and reads the remaining fields through
 * Utility getters. It calls GetCellMotionStatus and GetTriggerType to map the integer "Status" and
 * the string "TriggerType" onto enums, and any unrecognized value becomes Invalid.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace EVNORO.Utility.Helper
{
    public class EventCellMotionInfo : Event
    {
        public int activity;
        public int id;
        public bool isScheduled;
        public int maxActivity;
        public string name;
        public CellMotionStatus status;
        public DateTime time;
        public TriggerType triggerType;

        public static EventCellMotionInfo Create(Dictionary<string, object> eventContent)
        {
            // The dictionary indexer throws KeyNotFoundException if "Tag" or "UtcTime" is absent.
            // The dynamic casts defer overload binding to run time, so non-string values fail only
            // when this constructor call is resolved.
            EventCellMotionInfo evt = new EventCellMotionInfo((dynamic)eventContent["Tag"], (dynamic)eventContent["UtcTime"]);
            evt.eventType = EventType.CellMotionInfo;
            evt.activity = Utility.GetInteger("Activity", eventContent);
            evt.id = Utility.GetInteger("Id", eventContent);
            evt.isScheduled = Utility.GetBool("IsScheduled", eventContent);
            evt.maxActivity = Utility.GetInteger("MaxActivity", eventContent);
            evt.name = Utility.GetString("Name", eventContent);
            evt.status = GetCellMotionStatus(eventContent);
            evt.time = Utility.GetUTCDateTime("Time", eventContent);
            evt.triggerType = GetTriggerType(eventContent);
            return evt;
        }

        public static CellMotionStatus GetCellMotionStatus(Dictionary<string, object> dict)
        {
            int status = Utility.GetInteger("Status", dict);
            // Only 0 and 1 are recognized; for example, a Status of 2 or -1 yields Invalid.
            switch (status)
            {
                case 0:
                    {
                        return CellMotionStatus.Normal;
                    }
                case 1:
                    {
                        return CellMotionStatus.Trigger;
                    }
                default:
                    {
                        return CellMotionStatus.Invalid;
                    }
            }
        }

        public static TriggerType GetTriggerType(Dictionary<string, object> dict)
        {
            string triggerType = Utility.GetString("TriggerType", dict);
            if (triggerType != null)
            {
                // Matching is exact and case-sensitive, so "human", "MOTION" or a null value all
                // reach the Invalid return below.
                switch (triggerType)
                {
                    case "Human":
                        {
                            return TriggerType.Human;
                        }
                    case "Motion":
                        {
                            return TriggerType.Motion;
                        }
                }
            }
            return TriggerType.Invalid;
        }

        public EventCellMotionInfo(string tag, string utcTime) : base(tag, utcTime)
        {

        }
    }
}

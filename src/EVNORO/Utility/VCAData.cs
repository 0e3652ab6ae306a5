/*
 * Turns one parsed VCA message, held as a dictionary, into flat records appended to a caller's
 * list, with each subclass handling one kind of message. Every instance is built with a time
 * string, which it writes into each record it emits. The meta-data and project kinds add the whole
 * input dictionary as a single record. The rule and event kinds look under Data and pass each
 * listed type to AddRecords, which tags the dictionaries found there and appends them. Records are
 * the input's own dictionaries, changed in place.
 */
using System.Collections.Generic;

namespace EVNORO.Utility
{
    abstract class VCAData
    {
        protected string _dateTime;

        /// <summary>
        /// Implementations only append to events; false means a needed dictionary was missing, and
        /// in that case nothing has been added.
        /// </summary>
        public abstract bool Parse(Dictionary<string, object> vca, ref List<Dictionary<string, object>> events);

        protected VCAData(string dateTime)
        {
            _dateTime = dateTime;
        }

        /// <summary>
        /// Each dictionary in the list under typeName is stamped with the tag, this record's time
        /// and the type, and handed on.
        /// </summary>
        protected void AddRecords(Dictionary<string, object> payload, string typeName, string tag, string typeKey,
            List<Dictionary<string, object>> events, System.Action<Dictionary<string, object>> stamp)
        {
            object value;
            // A missing key or a value that is not a list adds nothing, so absent types are
            // skipped quietly.
            if (!payload.TryGetValue(typeName, out value) || !(value is System.Collections.IList)) return;
            foreach (var item in (System.Collections.IList)value)
            {
                var record = item as Dictionary<string, object>;
                // Items that are not dictionaries are skipped, not reported.
                if (record == null) continue;
                record[GlobalVar.JSON_TYPE_TAG] = tag;
                record[GlobalVar.UTC_TIME_TAG] = _dateTime;
                record[typeKey] = typeName;
                // The stamp runs after the standard tags, so it can add fields or overwrite those
                // keys.
                stamp?.Invoke(record);
                events.Add(record);
            }
        }
    }

    class VCAMetaData : VCAData
    {

        public VCAMetaData(string dateTime) : base(dateTime)
        {
        }

        public override bool Parse(Dictionary<string, object> vca, ref List<Dictionary<string, object>> events)
        {
            // Every call succeeds: the input dictionary itself becomes the record, with the time
            // added under a literal key.
            vca["UtcTime"] = _dateTime;
            events.Add(vca);
            return true;
        }

    }

    class VCAProject : VCAData
    {

        public VCAProject(string dateTime) : base(dateTime)
        {
        }

        public override bool Parse(Dictionary<string, object> vca, ref List<Dictionary<string, object>> events)
        {
            vca["UtcTime"] = _dateTime;
            events.Add(vca);
            return true;
        }
    }

    /// <summary>
    /// Data holds IsScheduled and the rules of both modes, under Roi or ScheduledRoi; each mode
    /// holds, under a rule type's name, the list of rules of that type.
    /// </summary>
    class VCARule : VCAData
    {
        /// <summary>
        /// This order sets the order of output: every rule of the first listed type comes before
        /// any rule of the next.
        /// </summary>
        private static readonly string[] RuleTypes = {
            GlobalVar.LINE_CROSSING_DETECTION_TAG, GlobalVar.EXCLUSIVE_AREA_TAG, GlobalVar.RUNNING_DETECTION_TAG,
            GlobalVar.SMART_TRACKING_DETECTION_TAG, GlobalVar.FACE_DETECTION_TAG, GlobalVar.UNATTENDED_OBJECT_DETECTION_TAG,
            GlobalVar.MISSING_OBJECT_DETECTION_TAG, GlobalVar.INTRUSION_DETECTION_TAG, GlobalVar.LOITERING_DETECTION_TAG,
            GlobalVar.CROWD_DETECTION_TAG, GlobalVar.MOTION_DETECTION_TAG };

        public VCARule(string dateTime) : base(dateTime)
        {
        }

        public override bool Parse(Dictionary<string, object> vca, ref List<Dictionary<string, object>> events)
        {
            var data = Helper.Utility.GetDictionary(GlobalVar.DATA_TAG, vca);
            if (data == null) return false;
            bool isScheduled = Helper.Utility.GetBool(GlobalVar.IS_SCHEDULED_TAG, data);
            // Only one mode is read; for example, with IsScheduled true, the rules under
            // ScheduledRoi are read and those under Roi are ignored.
            var roi = Helper.Utility.GetDictionary(isScheduled ? GlobalVar.RULE_OF_SCHEDULE_MODE_TAG : GlobalVar.RULE_OF_MAIN_MODE_TAG, data);
            if (roi == null) return false;
            foreach (var ruleType in RuleTypes)
            {
                // Each rule also records which mode it came from.
                AddRecords(roi, ruleType, GlobalVar.TYPE_RULE, GlobalVar.RULE_TYPE_TAG, events,
                    rule => rule[GlobalVar.IS_SCHEDULED_TAG] = isScheduled);
            }
            return true;
        }
    }

    /// <summary>
    /// Data holds, under an event type's name, the list of events of that type.
    /// </summary>
    class VCAEvent : VCAData
    {
        public VCAEvent(string dateTime) : base(dateTime)
        {
        }

        public override bool Parse(Dictionary<string, object> vca, ref List<Dictionary<string, object>> events)
        {
            var data = Helper.Utility.GetDictionary(GlobalVar.DATA_TAG, vca);
            if (data == null) return false;
            // Cell-motion records are appended before behavior-alarm records, and no extra stamp
            // is applied.
            foreach (var eventType in new[] { GlobalVar.CELL_MOTION_INFO_TAG, GlobalVar.BEHAVIOR_ALARM_INFO_TAG })
            {
                AddRecords(data, eventType, GlobalVar.TYPE_EVENT, GlobalVar.EVENT_TYPE_TAG, events, null);
            }
            return true;
        }
    }

}

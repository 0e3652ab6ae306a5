using System.Collections.Generic;

namespace EVNORO.Utility
{
    /// <summary>
    /// Base for VCA records: each subclass stamps the record with the timestamp given at
    /// construction and appends it to the caller's event list.
    /// </summary>
    abstract class VCAData
    {
        protected string _dateTime;

        public abstract bool Parse(Dictionary<string, object> vca, ref List<Dictionary<string, object>> events);

        protected VCAData(string dateTime)
        {
            _dateTime = dateTime;
        }
    }

    class VCAMetaData : VCAData
    {

        public VCAMetaData(string dateTime) : base(dateTime)
        {
        }

        public override bool Parse(Dictionary<string, object> vca, ref List<Dictionary<string, object>> events)
        {
            // Overwrites any existing UtcTime key; the same dictionary is mutated and added, not
            // copied.
            vca["UtcTime"] = _dateTime;
            events.Add(vca);
            // Always true; no input is rejected.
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

}

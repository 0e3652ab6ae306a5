/*
 * Turns a dictionary of event values into a typed event: Create reads the "EventType" entry and
 * hands the whole dictionary to the matching subclass factory. The constructor passes the tag and
 * date-time on to VcaData.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace EVNORO.Utility.Helper
{
	[ClassInterface(ClassInterfaceType.AutoDispatch), ComVisible(true)]
	[Guid("81FBCF0A-3E89-4383-8ED4-BF0F51F90FA8")]
	public class Event : VcaData
    {
        public EventType eventType;
        
        public static Event Create(Dictionary<string,dynamic> eventContent)
        {
            Event obj = null;
            dynamic value;
            if (!eventContent.TryGetValue("EventType", out value))
            {
                return obj;
            }

            string eventType = value.ToString();
            // Only the two listed type strings produce an object. Any other text falls through the
            // switch, so Create returns null, as it does when the key is missing.
            switch (eventType)
            {
                case "CellMotionInfo":
                    {
                        obj=EventCellMotionInfo.Create(eventContent);
                        break;
                    }
                case "BehaviorAlarmInfo":
                    {
                        obj=EventBehaviorAlarmInfo.Create(eventContent);
                        break;
                    }
            }

            return obj;
        }
        
        public Event(string tag, string dateTime) : base(tag, dateTime)
		{
            
        }

    }
}

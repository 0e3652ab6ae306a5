/*
 * Builds an alarm object from a dictionary of parsed fields, reading an integer "Id" and a
 * "Polygon2D" list of 2D points through Utility helpers.
 */
using System.Collections.Generic;
using System.Windows;

namespace EVNORO.Utility.Helper
{
    public class BehaviorAlarmObject
    {
        public int id;
        public List<Point> polygon2D;

        public static BehaviorAlarmObject Create(Dictionary<string, object> dict)
        {
            return new BehaviorAlarmObject()
            {
                id = Utility.GetInteger("Id", dict),
                polygon2D = Utility.GetField("Polygon2D", dict)
            };
        }
    }
}

using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Windows;
using EnhancerLib;

namespace EVNORO.Utility.Helper
{
    /// <summary>
    /// The Frame of a MetaData record: its time, its cell motion and its objects.
    /// </summary>
    public class MetaDataFrame
    {
        public DateTime utcTime;
        public MetaDataCellMotion cellMotion;
        public List<MetaDataObject> objects = new List<MetaDataObject>();
    }

    public class MetaDataCellMotion
    {
        /// <summary>
        /// The active cells as the camera sends them, read against the layout's columns and rows.
        /// </summary>
        public string activeCells;
        public System.Drawing.Size layout;

        /// <summary>
        /// Null when the frame has no "CellMotion" dictionary.
        /// </summary>
        public static MetaDataCellMotion Create(Dictionary<string, object> frame)
        {
            var dict = Utility.GetDictionary("CellMotion", frame);
            if (dict == null) return null;
            var cellMotion = new MetaDataCellMotion { activeCells = Utility.GetString("ActiveCells", dict) ?? "" };
            var layout = Utility.GetDictionary("Layout", dict);
            cellMotion.layout = layout == null ? new System.Drawing.Size(160, 160)
                : new System.Drawing.Size(Utility.GetInteger("Width", layout), Utility.GetInteger("Height", layout));
            return cellMotion;
        }
    }

    public class MetaDataFace
    {
        public Rect rectangle;
    }

    /// <summary>
    /// One detected object. Centroid is its 3D position, Origin its track origin on the ground,
    /// Pos2Ds its 2D corner points; RuleAttributes maps a rule name to the object's duration in it.
    /// </summary>
    public class MetaDataObject
    {
        public int id;
        public MetadataObjectType type;
        public LibvcaPoint3I centroid;
        public PointF origin;
        public int height;
        public int? speedLevel;
        public Dictionary<string, int> ruleAttributes = new Dictionary<string, int>();
        public List<System.Windows.Point> pos2Ds;
        public MetaDataFace face;

        /// <summary>
        /// The frame's "Objects" list; entries that are not dictionaries are skipped.
        /// </summary>
        public static List<MetaDataObject> Create(Dictionary<string, object> frame)
        {
            var objects = new List<MetaDataObject>();
            object value;
            if (!frame.TryGetValue("Objects", out value) || !(value is IList)) return objects;
            foreach (var item in (IList)value)
            {
                var dict = item as Dictionary<string, object>;
                if (dict == null) continue;
                var obj = new MetaDataObject
                {
                    id = Utility.GetInteger("Id", dict),
                    height = Utility.GetInteger("Height", dict),
                    pos2Ds = Utility.GetField("Pos2Ds", dict)
                };
                Enum.TryParse(Utility.GetString("Type", dict), out obj.type);
                if (dict.ContainsKey("SpeedLevel")) obj.speedLevel = Utility.GetInteger("SpeedLevel", dict);
                var point = Utility.GetDictionary("Centroid", dict);
                if (point != null)
                {
                    obj.centroid.x = Utility.GetInteger("X", point);
                    obj.centroid.y = Utility.GetInteger("Y", point);
                    obj.centroid.z = Utility.GetInteger("Z", point);
                }
                point = Utility.GetDictionary("Origin", dict);
                if (point != null)
                {
                    obj.origin = new PointF(Utility.GetInteger("X", point), Utility.GetInteger("Y", point));
                }
                var attributes = Utility.GetDictionary("RuleAttributes", dict);
                if (attributes != null)
                {
                    foreach (var attribute in attributes.Keys) obj.ruleAttributes[attribute] = Utility.GetInteger(attribute, attributes);
                }
                var face = Utility.GetDictionary("Face", dict);
                var rect = face == null ? null : Utility.GetDictionary("Rectangle", face);
                if (rect != null)
                {
                    obj.face = new MetaDataFace
                    {
                        rectangle = new Rect(Utility.GetInteger("X", rect), Utility.GetInteger("Y", rect),
                            Math.Max(0, Utility.GetInteger("Width", rect)), Math.Max(0, Utility.GetInteger("Height", rect)))
                    };
                }
                objects.Add(obj);
            }
            return objects;
        }
    }
}

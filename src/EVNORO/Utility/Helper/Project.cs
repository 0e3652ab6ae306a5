/*
 * Turns one parsed JSON calibration record into a Project. The Tag and UtcTime go to the VcaData
 * base, which sets Type from the tag. The whole dictionary is serialized again into JSON. The
 * scalar fields are read with defaults, and the M1 rows and the D1 list are copied into arrays
 * using invariant-culture conversion.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Web.Script.Serialization;

namespace EVNORO.Utility.Helper
{
    /// <summary>
    /// Camera calibration record; JSON is the whole record, as LibvcaWrapper.SetProject takes it.
    /// </summary>
    public class Project : VcaData
    {
        /// <summary>
        /// JavaScriptSerializer writes this text from the dictionary, not the record's original
        /// text.
        /// </summary>
        public string JSON;
        public double CamHeight;
        public bool IsFishEye;
        public string ModuleName;
        public int ORGHeight;
        public int ORGWidth;
        public double RollAngle;
        public double TiltAngle;
        public double ZoomPos;
        /// <summary>
        /// M1 and D1 stay empty arrays when the record lacks them.
        /// </summary>
        public double[,] M1 = new double[0, 0];
        public double[] D1 = new double[0];

        public static Project Create(Dictionary<string, object> projectContent)
        {
            // The indexer throws if Tag or UtcTime is missing, and the dynamic call binds to the
            // string constructor only at run time.
            Project project = new Project((dynamic)projectContent["Tag"], (dynamic)projectContent["UtcTime"]);
            project.JSON = new JavaScriptSerializer().Serialize(projectContent);
            project.CamHeight = GetDouble(projectContent, "CamHeight");
            project.IsFishEye = Utility.GetBool("IsFishEye", projectContent);
            project.ModuleName = Utility.GetString("ModuleName", projectContent);
            project.ORGHeight = Utility.GetInteger("ORGHeight", projectContent);
            project.ORGWidth = Utility.GetInteger("ORGWidth", projectContent);
            project.RollAngle = GetDouble(projectContent, "RollAngle");
            project.TiltAngle = GetDouble(projectContent, "TiltAngle");
            project.ZoomPos = GetDouble(projectContent, "ZoomPos");

            object value;
            // M1 is a list of rows of equal length; D1 a plain list.
            if (projectContent.TryGetValue("M1", out value) && value is IList && ((IList)value).Count > 0)
            {
                var rows = (IList)value;
                // The column count comes from the first row: [[1,2,3],[4,5,6]] gives a 2x3 matrix.
                // A later row shorter than the first throws, and extra entries in a longer row are
                // ignored.
                project.M1 = new double[rows.Count, ((IList)rows[0]).Count];
                for (int i = 0; i < rows.Count; i++)
                    for (int j = 0; j < project.M1.GetLength(1); j++)
                        project.M1[i, j] = Convert.ToDouble(((IList)rows[i])[j], CultureInfo.InvariantCulture);
            }
            if (projectContent.TryGetValue("D1", out value) && value is IList)
            {
                var list = (IList)value;
                project.D1 = new double[list.Count];
                for (int i = 0; i < list.Count; i++)
                    project.D1[i] = Convert.ToDouble(list[i], CultureInfo.InvariantCulture);
            }
            return project;
        }

        private static double GetDouble(Dictionary<string, object> dict, string key)
        {
            object value;
            // A missing key gives 0, not the -1 of Utility.GetInteger, and a value that cannot be
            // converted throws.
            return dict.TryGetValue(key, out value) ? Convert.ToDouble(value, CultureInfo.InvariantCulture) : 0;
        }

        public Project(string tag, string dateTime) : base(tag, dateTime)
        {
        }
    }
}

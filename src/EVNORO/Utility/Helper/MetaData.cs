/*
 * Turns a parsed metadata dictionary into a MetaData whose frame field wraps the nested Frame
 * dictionary, with cell motion, objects and the frame time each parsed by its own helper.
 */
using System.Collections.Generic;


namespace EVNORO.Utility.Helper
{
    public class MetaData : VcaData
    {
        /// <summary>
        /// Frame inside MetaData, where save UtcTime、CellMotion and Objects
        /// </summary>
        public MetaDataFrame frame;

        public static MetaData Create( Dictionary<string, object> metadataContent )
        {
            MetaData metadata = null;

            object nobj;
            // Without a Frame entry, Create returns null and reads nothing else.
            if (false == metadataContent.TryGetValue("Frame", out nobj))
                return metadata;

            Dictionary<string, object> frame = nobj as Dictionary<string, object>;
            // A Frame value that is not a Dictionary<string, object>, including null, also leaves
            // the result null.
            if (frame != null)
            {
                MetaDataFrame metaDataFrame = new MetaDataFrame();
                metaDataFrame.cellMotion = MetaDataCellMotion.Create(frame);
                metaDataFrame.objects = MetaDataObject.Create(frame);
                metaDataFrame.utcTime = Utility.GetUTCDateTime("UtcTime", frame);
                // Tag and UtcTime come from the outer dictionary by indexer, so both keys must
                // exist; the frame's own UtcTime is read separately from the Frame dictionary.
                metadata = new MetaData((dynamic)metadataContent["Tag"], (dynamic)metadataContent["UtcTime"]);
                metadata.frame = metaDataFrame;
            }

            return metadata;
        }

        public MetaData(string tag, string dateTime) : base(tag, dateTime)
        {
        }


    }
}

/*
 * Reads an XML document in which the first MetaData element carries base64-encoded UTF-8 JSON and
 * the first tt:Frame element carries a UtcTime attribute. It decodes that JSON and lets ParseJson
 * pick a VCAData subclass from the JSON "Tag" value, passing it the timestamp. That subclass
 * parses into the shared Events list. The constructor swallows every exception, so malformed input
 * just leaves Events empty, and IsValid reports whether anything was added.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.Dynamic;
using System.Web.Script.Serialization;
using System.Runtime.Remoting.Messaging;
using VideoOS.Platform;
using EVNORO.Utility;

namespace EVNORO.Utility
{
    public class VCAFrameParser
    {

        private static string XML_VCA_DATA_TAG = "MetaData";
        private static string XML_TT_FRAME = "tt:Frame";
        
        /// <summary>
        /// Handed by ref to the chosen VCAData parser, so that parser decides its contents; the
        /// constructor never clears it.
        /// </summary>
        public List<Dictionary<string, dynamic>> Events = new List<Dictionary<string, dynamic>>();
        

        public VCAFrameParser(string xml)
        {
            XmlDocument xmlDoc;
            xmlDoc = new XmlDocument();
            try
            {
                xmlDoc.LoadXml(xml);

                var metadataList = xmlDoc.GetElementsByTagName(XML_VCA_DATA_TAG);
                if (metadataList.Count == 0)
                {
                    return;
                }
                string base64stringMetadata = metadataList[0].InnerText;
                if (string.IsNullOrEmpty(base64stringMetadata))
                {
                    return;
                }
                var frameList = xmlDoc.GetElementsByTagName(XML_TT_FRAME);
                if (frameList.Count == 0)
                {
                    return;
                }
                string utcTime = string.Empty;
                // Only the first tt:Frame counts; a missing attribute list or missing UtcTime
                // leaves utcTime empty and ends parsing.
                if (frameList[0].Attributes?["UtcTime"] != null)
                {
                    utcTime = frameList[0].Attributes["UtcTime"].Value;
                }
                if (string.IsNullOrEmpty(utcTime))
                {
                    return;
                }
                // Invalid base64 throws FormatException here, which the catch below absorbs.
                byte[] data = System.Convert.FromBase64String(base64stringMetadata);
                string json = System.Text.Encoding.UTF8.GetString(data);

                ParseJson(json, utcTime);
            }
            catch (Exception)
            {
                // nothing parsed
            }
        }

        public bool IsValid()
        {
            return Events.Count != 0;
        }	
        

        public bool ParseJson(string json, string dateTime)
        {
            // A JSON object deserializes to a string-keyed dictionary, which is what makes
            // TryGetValue usable on the dynamic result.
            dynamic saJson = new JavaScriptSerializer().Deserialize<dynamic>(json);
            dynamic tag;
            if (!saJson.TryGetValue("Tag", out tag)) 
            {
                return false;
            }
            
            VCAData vcaData;

            // Matching is case-sensitive, so a tag of "event" falls to default and returns false
            // without touching Events.
            switch ((string)tag.ToString())
            {
                case "Event":
                    vcaData = new VCAEvent(dateTime);
                    break;
                case "MetaData":
                    vcaData = new VCAMetaData(dateTime);
                    break;
                case "Project":
                    vcaData = new VCAProject(dateTime);
                    break;
                case "Rule":
                    vcaData = new VCARule(dateTime);
                    break;
                default:
                    return false;
            }

            // The constructor ignores this result; callers check IsValid instead.
            return vcaData.Parse(saJson, ref Events);
        }
    }
}

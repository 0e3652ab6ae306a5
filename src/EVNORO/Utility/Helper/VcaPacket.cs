/*
 * Turns one XML string into a list of parsed items. The constructor hands the XML to
 * VCAFrameParser, and if the frame is valid, each parsed dictionary is routed by its "Tag" entry
 * to the Create factory for Event, MetaData, Project or Rule. Each non-null result is appended to
 * the single Events list in the parser's order, so event, metadata, project and rule items sit
 * mixed together there. IsValid then reports whether anything was produced at all.
 */
using System.Collections.Generic;

namespace EVNORO.Utility.Helper
{
    public class VcaPacket
    {
        /// <summary>
        /// 解析出來的內容
        /// </summary>
        public List<VcaData> Events = new List<VcaData>();

        public VcaPacket(string xml)
        {
            VCAFrameParser frameParser = new VCAFrameParser(xml);

            // An invalid frame leaves Events empty, so IsValid returns false instead of the
            // constructor throwing.
            if (!frameParser.IsValid()) return;

            frameParser.Events.ForEach(Proc);
        }

        private void Proc(Dictionary<string, object> vcaInfo)
        {
            object obj;
            // Dictionaries without a Tag, or whose Tag matches none of the four cases (compared
            // case-sensitively), are skipped silently.
            if (!vcaInfo.TryGetValue("Tag", out obj))
                return;

            switch (obj.ToString())
            {
                case "Event":
                    CorrelateEvent(vcaInfo);
                    break;
                case "MetaData":
                    CorrelateMetadata(vcaInfo);
                    break;
                case "Project":
                    CorrelateProject(vcaInfo);
                    break;
                case "Rule":
                    CorrelateRule(vcaInfo);
                    break;
            }
        }

        #region Correlate

        private void CorrelateEvent(Dictionary<string, object> eventContent)
        {
            Event evnt = Event.Create(eventContent);
            if (evnt != null)
            {
                Events.Add(evnt);
            }
        }

        private void CorrelateProject(Dictionary<string, object> projectContent)
        {
            Project project = Project.Create(projectContent);
            if (project != null)
            {
                Events.Add(project);
            }
        }

        private void CorrelateMetadata(Dictionary<string, object> metadataContent)
        {
            MetaData metaData = MetaData.Create(metadataContent);
            if (metaData != null)
            {
                Events.Add(metaData);
            }
        }

        private void CorrelateRule(Dictionary<string, object> ruleContent)
        {
            Rule rule = Rule.Create(ruleContent);
            if (rule != null)
            {
                Events.Add(rule);
            }
        }

        public bool IsValid()
        {
            return Events.Count != 0;
        }

        #endregion
    }

}

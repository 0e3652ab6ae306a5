/*
 * Turns VCA XML packets into shape lists for drawing over video, and keeps flags that tell the
 * caller what must be repainted. Rule and project XML arrive through ParseVCARuleXML and
 * ParseVCAProjectXML. ParseMetadataXML takes packets of any content: it first compares a packet
 * with the last rule and project packets, then hands each event to Proc, which dispatches by
 * content type. Rule handlers append detection shapes, metadata handlers rebuild object boxes each
 * frame, and event handlers mark rule shapes with a matching name as alarmed. The last Project
 * processed is shared state used for 3D boxes, and the display options convert to and from a
 * ten-digit string or a name-to-bool dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EVNORO.Utility.Helper;
using EnhancerLib;
using static EnhancerLib.Shapes;

namespace EVNORO.Utility.Drawing {
    internal class VCAOverlay{
        /// <summary>
        /// Subscribed to the RepaintEvent of each line and field detection shape when that shape is
        /// created, and unsubscribed in ClearRuleShapes. Whatever this field holds at creation time
        /// is the handler the shape gets, so it should be set before rules are parsed.
        /// </summary>
        public System.EventHandler RepaintFunction;
        /// <summary>
        /// Passed to every 3D bounding box builder together with the current project's JSON.
        /// </summary>
        public LibvcaWrapper Libvca;

        /// <summary>
        /// Current project, whose JSON feeds 3D box building. ProcProject replaces it whenever a
        /// project event is processed, and ResetParameters recreates it with a fresh timestamp.
        /// </summary>
        Project m_project = new Project("Project", System.DateTime.UtcNow.ToString("u"));

        // For VCA rule shape
        List<LineDetection> m_lineDetectionShapes = new List<LineDetection>();
        /// <summary>
        /// Filled by both smart VCA rules and motion detection rules. Event handlers find entries
        /// by Name, and SetBehaviorAlarmObjects also addresses them by index.
        /// </summary>
        List<FieldDetection> m_fieldDetectionShapes = new List<FieldDetection>();
        /// <summary>
        /// Plain polygons with no name and no repaint subscription, so events never trigger them.
        /// </summary>
        List<Polygon> m_exclusiveAreaShapes = new List<Polygon>();

        // For VCA metadata shape
        List<BoundingBox3D> m_boundingBox3DShapes = new List<BoundingBox3D>();
        List<Face> m_faceShapes = new List<Face>();
        List<BoundingBox> m_vehicleShapes = new List<BoundingBox>();
        /// <summary>
        /// A single object rather than a list; each metadata frame overwrites its ActiveCells and
        /// Layout.
        /// </summary>
        CellMotion m_cellMotionShapes = new CellMotion();

        // Parameters for checking repaint flags
        bool m_bProjectChanged;
        /// <summary>
        /// Sticky: parsing or clearing rules sets it true, and only the RuleChanged setter or a
        /// fresh packet compared while it is false can make it false again.
        /// </summary>
        bool m_bRuleChanged;
        /// <summary>
        /// Recomputed for every packet parsed by ParseMetadataXML: true when the packet's first
        /// event is metadata.
        /// </summary>
        bool m_bMetaDataChanged;
        bool m_bEventChanged;
        bool m_bVCAOptionChanged;
        /// <summary>
        /// Starts true and is false only while ProcMetaData is rebuilding object shapes.
        /// </summary>
        bool m_bMetaDataCompleted = true;
        /// <summary>
        /// Baseline for rule comparison. Null means the next rule packet counts as changed.
        /// </summary>
        VcaPacket m_previousRulePacket;
        /// <summary>
        /// Baseline for project comparison. Null means the next project packet counts as changed.
        /// </summary>
        VcaPacket m_previousProjectPacket;

        /// <summary>
        /// Exposed read-only through VCAOption; changed only through the reset and convert methods
        /// below, each of which raises m_bVCAOptionChanged.
        /// </summary>
        RendererVCAOption m_vcaOption;

        string m_vcaRuleXml;
        string m_vcaProjectXml;

        #region Parameters & Properties
        public bool RuleChanged
        {
            get { return m_bRuleChanged; }
            set { m_bRuleChanged = value; }
        }

        public bool ProjectChanged
        {
            get { return m_bProjectChanged; }
            set { m_bProjectChanged = value; }
        }

        public bool MetaDataChanged
        {
            get { return m_bMetaDataChanged; }
            set { m_bMetaDataChanged = value; }
        }

        /// <summary>
        /// False while a metadata frame is being turned into shapes.
        /// </summary>
        public bool IsMetaDataCompleted
        {
            get { return m_bMetaDataCompleted; }
        }

        public bool VCAOptionChanged
        {
            get { return m_bVCAOptionChanged; }
            set { m_bVCAOptionChanged = value; }
        }

        public RendererVCAOption VCAOption
        {
            // There is no setter, so callers change options through ConvertStringToVCAOption,
            // ConvertDictToVCAOption or ResetVCARenderOption.
            get { return m_vcaOption; }            
        }

        // For VCA rule shape
        public List<LineDetection> LineDetectionShapes { get { return m_lineDetectionShapes; } }
        public List<FieldDetection> FieldDetectionShapes { get { return m_fieldDetectionShapes; } }
        public List<Polygon> ExclusiveAreaShapes { get { return m_exclusiveAreaShapes; } }

        // For VCA metadata shape
        public List<BoundingBox3D> BoundingBox3DShapes { get { return m_boundingBox3DShapes; } }
        public List<Face> FaceShapes { get { return m_faceShapes; } }
        public List<BoundingBox> VehicleShapes { get { return m_vehicleShapes; } }
        public CellMotion CellMotionShapes { get { return m_cellMotionShapes; } }


        public string VCARuleXml
        {
            get { return m_vcaRuleXml; }
            set { m_vcaRuleXml = value; }
        }

        public string VCAProjectXml
        {
            get { return m_vcaProjectXml; }
            set { m_vcaProjectXml = value; }
        }
        #endregion

        /// <summary>
        /// Reset parameters for new video source
        /// </summary>
        public void ResetParameters()
        {
            // The "u" format stamps the placeholder project in universal sortable form. Clearing
            // both baseline packets makes the next rule and project packets count as changed.
            m_project = new Project("Project", System.DateTime.UtcNow.ToString("u"));
            m_previousRulePacket = null;
            m_previousProjectPacket = null;

            ResetVCARenderOption();
            // Both clear methods raise their changed flags, so the next repaint sees the emptied
            // lists.
            ClearRuleShapes();
            ClearMetadataShapes();
        }

        #region Parse Rule, Project, Metadata XMLs
        public void ParseVCARuleXML(string xml)
        {
            // Null or empty xml is ignored. A packet that throws while parsing, or is not valid,
            // leaves shapes, flags and stored XML untouched, because the exception is swallowed.
            if (!string.IsNullOrEmpty(xml))
            {
                try
                {
                    VcaPacket packet = new VcaPacket(xml);
                    if (packet.IsValid())
                    {
                        // Proc appends rule shapes without clearing, so shapes from earlier rule
                        // packets stay until ClearRuleShapes runs, either directly or from
                        // UpdateRuleChangedFlag.
                        packet.Events.ForEach(new System.Action<VcaData>(Proc));
                        m_bRuleChanged = true;
                        // Becomes the baseline, so the same rule packet arriving later through
                        // ParseMetadataXML compares as unchanged and is not drawn twice.
                        m_previousRulePacket = packet;
                        m_vcaRuleXml = xml;
                    }
                }
                catch(System.Exception) {}
            }
        }

        public void ParseVCAProjectXML(string xml)
        {
            if (!string.IsNullOrEmpty(xml))
            {
                try
                {
                    VcaPacket packet = new VcaPacket(xml);
                    if (packet.IsValid())
                    {
                        // A project event here replaces m_project through ProcProject, so later
                        // metadata frames build 3D boxes with the new project's JSON.
                        packet.Events.ForEach(new System.Action<VcaData>(Proc));
                        m_bProjectChanged = true;                        
                        // Becomes the project baseline for UpdateProjectChangedFlag.
                        m_previousProjectPacket = packet;
                        m_vcaProjectXml = xml;
                    }
                }
                catch (System.Exception) { }
            }
        }

        public bool ParseMetadataXML(string xml)
        {
            // Returned true only when this packet's events were run through Proc, which tells the
            // caller a repaint is needed.
            bool bRuleProjectMetadataEventChanged = false;

            if (!string.IsNullOrEmpty(xml))
            {
                try
                {
                    VcaPacket packet = new VcaPacket(xml);
                    if (packet.IsValid())
                    {
                        // Must run before Proc: it sets the flags tested below, and for a changed
                        // rule packet it clears the old rule shapes that Proc is about to rebuild.
                        CheckVCADataRepaintFlags(packet);

                        // Proc only runs when something differs or a rule change is still unread
                        // (the old rule shapes are cleared first), so an unchanged rule or project
                        // packet that arrives again is not turned into duplicate shapes.
                        if (m_bMetaDataChanged || m_bRuleChanged || m_bProjectChanged || m_bEventChanged)
                        {
                            packet.Events.ForEach(new System.Action<VcaData>(Proc));
                            bRuleProjectMetadataEventChanged = true;
                        }

                        // The rule flag is tested first. Because m_bRuleChanged stays true until
                        // it is reset through RuleChanged, any valid packet parsed while it is set
                        // is stored here as the rule XML, whatever its content. The project XML is
                        // stored only when no rule change is pending.
                        if (m_bRuleChanged)
                        {
                            m_vcaRuleXml = xml;
                        }
                        else if (m_bProjectChanged)
                        {
                            m_vcaProjectXml = xml;
                        }
                    }
                }
                catch(System.Exception)
                { }
            }

            return bRuleProjectMetadataEventChanged;
        }
        #endregion

        #region Process Project, Rule, Metadata
        /// <summary>
        /// Replaces the project outright. If an event typed Project is not a Project instance, the
        /// cast throws, and the parse methods swallow the exception.
        /// </summary>
        private void ProcProject(VcaData vcaData)
        {
            m_project = (Project)vcaData;
        }

        /// <summary>
        /// Each listed rule type maps to one shape builder. Rule types not listed add nothing. For
        /// example, an IntrusionDetection rule with two fields becomes two FieldDetection shapes
        /// that share the rule's name.
        /// </summary>
        private void ProcRule(VcaData vcaData)
        {
            if (vcaData == null) return;

            Rule rule = (Rule)vcaData;

            switch (rule.ruleType)
            {
                case RuleType.ExclusiveArea:
                    AddRuleExclusiveAreaShapes(rule);
                    break;

                case RuleType.LineCrossingDetection:
                    AddRuleLineDetectionShapes(rule);
                    break;

                case RuleType.FaceDetection:
                case RuleType.SmartTrackingDetection:
                case RuleType.UnattendedObjectDetection:
                case RuleType.MissingObjectDetection:
                case RuleType.IntrusionDetection:
                case RuleType.LoiteringDetection:
                case RuleType.RunningDetection:
                case RuleType.CrowdDetection:
                    AddRuleFieldDetectionShapes_SmartVCA(rule);
                    break;

                case RuleType.MotionDetection:
                    AddRuleFieldDetectionShapes_MotionDetection(rule);
                    break;
            }
        }

        private void ProcMetaData(VcaData vcaData)
        {
            MetaData metadata = (MetaData)vcaData;
            // The completion flag brackets both updates, so a reader polling IsMetaDataCompleted
            // can tell when the lists are being rebuilt.
            m_bMetaDataCompleted = false;
            // Uses the current m_project. A project event earlier in the same packet has already
            // been applied, because ForEach visits events in order.
            UpdateMetadataBoundingBox3DShapes(m_project, metadata.frame.objects);
            UpdateMetadataCellMotionShapes(metadata.frame.cellMotion);
            m_bMetaDataCompleted = true;
        }

        /// <summary>
        /// Only behaviour alarm and cell motion events change shapes; other event types are
        /// ignored.
        /// </summary>
        private void ProcEvent(VcaData vcaData)
        {
            if (vcaData == null) return;

            EventType evType = ((Event)vcaData).eventType;
            switch (evType)
            {
                case EventType.BehaviorAlarmInfo:
                    TriggerBehaviorAlarmShapes(vcaData);
                    break;

                case EventType.CellMotionInfo:
                    TriggerCellMotionShapes(vcaData);                    
                    break;
            }
        }

        /// <summary>
        /// Central dispatcher used by all three parse methods for every event in a packet. Null
        /// events and content types not listed are skipped.
        /// </summary>
        private void Proc(VcaData vcaData)
        {
            if (vcaData == null) return;
            switch (vcaData.Type)
            {
                case ContentType.Project: 
                    ProcProject(vcaData); 
                    break;

                case ContentType.Rule:
                    ProcRule(vcaData);
                    break;

                case ContentType.Event:
                    ProcEvent(vcaData);
                    break;

                case ContentType.MetaData:
                    ProcMetaData(vcaData);
                    break;
            }
        }
        #endregion

        #region Check repaint flags
        /// <summary>
        /// Every flag is judged from the first event only. For example, a packet whose first event
        /// is MetaData sets the metadata flag true and the event flag false, leaves the rule flag
        /// as it was, and sets the project flag false.
        /// </summary>
        private void CheckVCADataRepaintFlags(VcaPacket packet)
        {
            m_bMetaDataChanged = (packet.Events.Count > 0 &&
                                 packet.Events[0].Type == ContentType.MetaData);

            m_bEventChanged = (packet.Events.Count > 0 &&
                                 packet.Events[0].Type == ContentType.Event);

            UpdateRuleChangedFlag(packet);

            UpdateProjectChangedFlag(packet);
        }

        /// <summary>
        /// For a packet whose first event is a rule, the packet is compared with the previous rule
        /// packet, and it is treated as changed when there is no previous packet. The packet then
        /// becomes the new baseline. For any other packet, ruleChanged stays false.
        /// </summary>
        private void UpdateRuleChangedFlag(VcaPacket packet)
        {
            bool ruleChanged = false;
            if (packet.Events.Count > 0 && packet.Events[0].Type == ContentType.Rule)
            {
                if (m_previousRulePacket == null)
                {
                    ruleChanged = true;
                }
                else
                {
                    ruleChanged = ComparesPacketEvents_Rules(packet, m_previousRulePacket);
                }

                // Proc also runs over an unchanged packet while an earlier change is unread.
                if (ruleChanged || m_bRuleChanged)
                {
                    ClearRuleShapes();
                }

                m_previousRulePacket = packet;
            }

            // An unread change is never overwritten with false here; only the RuleChanged setter
            // clears it.
            if (!m_bRuleChanged)
            {
                m_bRuleChanged = ruleChanged;
            }
        }

        /// <summary>
        /// Unlike the rule flag, this one is overwritten on every call. A metadata packet that
        /// follows a new project packet therefore sets it back to false.
        /// </summary>
        private void UpdateProjectChangedFlag(VcaPacket packet)
        {
            bool projectChanged = false;
            if (packet.Events.Count > 0 && packet.Events[0].Type == ContentType.Project)
            {
                if (m_previousProjectPacket == null)
                {
                    projectChanged = true;
                }
                else
                {
                    projectChanged = ComparesPacketEvents_Project(packet, m_previousProjectPacket);
                }

                m_previousProjectPacket = packet;
            }

            m_bProjectChanged = projectChanged;
        }

        /// <summary>
        /// Returns true when the packets differ. Rules are matched by position, so the same rules
        /// in a different order count as changed. Example: a previous packet with 2 rules and a new
        /// packet with 3 returns true at the count check without comparing any rule.
        /// </summary>
        private bool ComparesPacketEvents_Rules(VcaPacket packet1, VcaPacket packet2)
        {
            if (packet1.Events.Count != packet2.Events.Count) return true;

            for (int i = 0; i < packet1.Events.Count; i++)
            {
                if (packet1.Events[i].Type != ContentType.Rule ||
                    packet2.Events[i].Type != ContentType.Rule) return true;


                var rule1 = (Rule)packet1.Events[i];
                var rule2 = (Rule)packet2.Events[i];

                // Type equality is established first, so the casts in each branch apply the same
                // rule class to both rules.
                if (rule1.ruleType != rule2.ruleType)
                {
                    return true;
                }
                else if (rule1.ruleType == RuleType.ExclusiveArea)
                {
                    // Exclusive areas are compared by fields only; their names are not compared.
                    var exclusiveArea1 = (RuleExclusiveArea)rule1;
                    var exclusiveArea2 = (RuleExclusiveArea)rule2;

                    if (exclusiveArea1.fields.Count != exclusiveArea2.fields.Count) return true;

                    for (int j = 0; j < exclusiveArea1.fields.Count; j++)
                    {
                        // SequenceEqual compares points in order using their default equality, so
                        // the same polygon listed from a different starting vertex counts as
                        // changed.
                        if (!exclusiveArea1.fields[j].SequenceEqual(exclusiveArea2.fields[j])) return true;
                    }
                }
                else if (rule1.ruleType == RuleType.LineCrossingDetection)
                {
                    var line1 = (RuleLineCrossDetection)rule1;
                    var line2 = (RuleLineCrossDetection)rule2;

                    if (!line1.ruleName.Equals(line2.ruleName) || line1.lines.Count != line2.lines.Count) return true;

                    for (int j = 0; j < line1.lines.Count; j++)
                    {
                        if (!line1.lines[j].SequenceEqual(line2.lines[j])) return true;
                    }
                }
                else if (rule1.ruleType == RuleType.MotionDetection)
                {
                    var motion1 = (RuleMotionDetection)rule1;
                    var motion2 = (RuleMotionDetection)rule2;

                    if (!motion1.ruleName.Equals(motion2.ruleName) || 
                        !motion1.polygonStd.SequenceEqual(motion2.polygonStd)) return true;
                }
                else
                {
                    // Every remaining rule type is compared as a RuleSmartVCA, by name and by
                    // fields.
                    var field1 = (RuleSmartVCA)rule1;
                    var field2 = (RuleSmartVCA)rule2;

                    if (!field1.ruleName.Equals(field2.ruleName) || field1.fields.Count != field2.fields.Count) return true;

                    for (int j = 0; j < field1.fields.Count; j++)
                    {
                        if (!field1.fields[j].SequenceEqual(field2.fields[j])) return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Returns true when the packets differ. A packet that does not hold exactly one event, or
        /// whose event is not a project, always counts as changed.
        /// </summary>
        private bool ComparesPacketEvents_Project(VcaPacket packet1, VcaPacket packet2)
        {
            if (packet1.Events.Count != 1 || packet2.Events.Count != 1) return true;

            if (packet1.Events[0].Type != ContentType.Project ||
                packet2.Events[0].Type != ContentType.Project) return true;

            var project1 = (Project)packet1.Events[0];
            var project2 = (Project)packet2.Events[0];

            // Any difference in camera height, fisheye mode, module name, original size, roll,
            // tilt or zoom counts as a change before the matrices are compared.
            if (project1.CamHeight != project2.CamHeight ||
                project1.IsFishEye != project2.IsFishEye ||
                !project1.ModuleName.Equals(project2.ModuleName) ||
                project1.ORGHeight != project2.ORGHeight ||
                project1.ORGWidth != project2.ORGWidth ||
                project1.RollAngle != project2.RollAngle ||
                project1.TiltAngle != project2.TiltAngle ||
                project1.ZoomPos != project2.ZoomPos) return true;

            // M1 matches only when it has the same rank, the same length in each dimension and the
            // same values. Cast<double> flattens it in row-major order, so two 3x3 matrices are
            // compared as nine values in sequence.
            bool mat =
                project1.M1.Rank == project2.M1.Rank &&
                Enumerable.Range(0, project1.M1.Rank).All(dimension => project1.M1.GetLength(dimension) == project2.M1.GetLength(dimension)) &&
                project1.M1.Cast<double>().SequenceEqual(project2.M1.Cast<double>());

            // D1 is compared element by element in order.
            bool vec = project1.D1.SequenceEqual(project2.D1);

            if (!mat || !vec) return true;

            return false;
        }
        #endregion

        #region VCA Rule Processing
        /// <summary>
        /// Creates one shape per line of the rule. Lines whose builder fails or yields no points
        /// are skipped. Each shape starts untriggered and carries the rule name, which
        /// TriggerBehaviorAlarmShapes later matches.
        /// </summary>
        private void AddRuleLineDetectionShapes(Rule rule)
        {
            var line = rule as RuleLineCrossDetection;

            if (line != null)
            {
                foreach (var _line in line.lines)
                {
                    var det = new LineDetectionBuilder() { Name = line.ruleName, Line = _line };
                    if (det.Build() && det.Points.Count > 0)
                    {
                        var shape = new LineDetection();
                        shape.Name = det.Name;
                        shape.Points = det.Points;
                        shape.Triggered = false;
                        shape.RepaintEvent += this.RepaintFunction;
                        m_lineDetectionShapes.Add(shape);
                    }
                }
            }
        }

        /// <summary>
        /// Creates one field shape per field of a smart VCA rule, with the same skip rules as line
        /// shapes. Every shape from one rule shares that rule's name.
        /// </summary>
        private void AddRuleFieldDetectionShapes_SmartVCA(Rule rule)
        {
            var field = rule as RuleSmartVCA;

            if (field != null)
            {
                foreach (var _field in field.fields)
                {
                    var det = new FieldDetectionBuilder() { Name = field.ruleName, Field = _field };
                    if (det.Build() && det.Points.Count > 0)
                    {
                        var shape = new FieldDetection();
                        shape.Name = det.Name;
                        shape.Points = det.Points;
                        shape.Triggered = false;
                        shape.RepaintEvent += this.RepaintFunction;
                        m_fieldDetectionShapes.Add(shape);
                    }
                }
            }
        }

        /// <summary>
        /// Scheduled motion rules get no shape. TriggerCellMotionShapes likewise acts only on
        /// unscheduled events, so it can only alarm shapes added here.
        /// </summary>
        private void AddRuleFieldDetectionShapes_MotionDetection(Rule rule)
        {
            var motion = rule as RuleMotionDetection;
            if (motion != null && !motion.isScheduled)
            {
                var det = new FieldDetectionBuilder() { Name = motion.ruleName, Field = motion.polygonStd };
                if (det.Build() && det.Points.Count > 0)
                {
                    var shape = new FieldDetection();
                    shape.Name = det.Name;
                    shape.Points = det.Points;
                    shape.Triggered = false;
                    shape.RepaintEvent += this.RepaintFunction;
                    m_fieldDetectionShapes.Add(shape);
                }
            }
        }

        /// <summary>
        /// Exclusive area polygons get no name and no RepaintEvent subscription, so ClearRuleShapes
        /// only needs to empty this list.
        /// </summary>
        private void AddRuleExclusiveAreaShapes(Rule rule)
        {
            var exclusiveArea = rule as RuleExclusiveArea;

            if (exclusiveArea != null)
            {
                foreach (var field in exclusiveArea.fields)
                {
                    var det = new ExclusiveAreaBuilder() { Field = field };
                    if (det.Build() && det.Points.Count > 0)
                    {
                        var polygon = new Polygon();
                        polygon.Points = det.Points;
                        m_exclusiveAreaShapes.Add(polygon);
                    }
                }
            }
        }

        /// <summary>
        /// Handlers are removed before the lists are cleared, so discarded shapes no longer call
        /// RepaintFunction. Setting the rule flag tells the caller to redraw the now-empty rules.
        /// </summary>
        public void ClearRuleShapes()
        {
            foreach(LineDetection shape in m_lineDetectionShapes)
            {
                shape.RepaintEvent -= this.RepaintFunction;
            }

            foreach (FieldDetection shape in m_fieldDetectionShapes)
            {
                shape.RepaintEvent -= this.RepaintFunction;
            }

            m_lineDetectionShapes.Clear();
            m_fieldDetectionShapes.Clear();
            m_exclusiveAreaShapes.Clear();
            m_bRuleChanged = true;
        }
        #endregion

        #region VCA Metadata Processing
        /// <summary>
        /// Object shapes are rebuilt from scratch on every frame, so only objects present in the
        /// current frame are drawn. The lists are emptied even when there is no project.
        /// </summary>
        private void UpdateMetadataBoundingBox3DShapes(Project project, List<MetaDataObject> metadataObjects)
        {
            m_boundingBox3DShapes.Clear();
            m_faceShapes.Clear();
            m_vehicleShapes.Clear();

            //If project is null meaning no any rule set
            if (project == null) return;

            foreach (var item in metadataObjects)
            {
                // Vehicles are drawn as plain 2D boxes from their corner points.
                if (item.type == MetadataObjectType.Vehicles)
                {
                    var vehicle = new BoundingBox2DBuilder();
                    // Rect built from two points spans them as opposite corners, so pos2Ds[0] and
                    // pos2Ds[2] must be diagonal corners. At least three points are needed before
                    // index 2 can be read; with fewer, Build runs on the builder's default
                    // Rectangle.
                    if (item.pos2Ds.Count > 2)
                    {
                        vehicle.Rectangle = new System.Windows.Rect(item.pos2Ds[0], item.pos2Ds[2]);
                    }
                    if (vehicle.Build())
                    {
                        m_vehicleShapes.Add(new BoundingBox { ID = item.id, Left = vehicle.Left, Top = vehicle.Top, Right = vehicle.Right, Bottom = vehicle.Bottom });
                    }
                    // Vehicles get only the 2D box; the 3D box and face steps are skipped for
                    // them.
                    continue;
                }

                // A missing speed level is passed on as -1. The builder also receives the project
                // JSON and Libvca.
                var box = new BoundingBox3DBuilder()
                {
                    JSON = project.JSON,
                    Libvca = Libvca,
                    ID = item.id,
                    Centroid = item.centroid,
                    Height = item.height,
                    Speed = (item.speedLevel.HasValue) ? item.speedLevel.Value : -1,
                    Attributes = item.ruleAttributes,
                    Origin = item.origin
                };

                if (box.Build())
                {
                    var shape = new BoundingBox3D();
                    shape.ID = box.ID;
                    shape.Origin = box.Origin;
                    shape.Peak = box.Peak;
                    shape.Height = box.Height;
                    shape.Speed = box.Speed;
                    shape.Durations = box.Durations;
                    shape.Points = box.Points;
                    shape.Loitering = false;
                    m_boundingBox3DShapes.Add(shape);
                }

                // A face is added for any object that is not a vehicle and carries a face, even
                // when its 3D box failed to build.
                if (item.face != null)
                {
                    var face = new FaceBuilder()
                    {
                        Rectangle = item.face.rectangle
                    };

                    if (face.Build())
                    {
                        var shape = new Face();
                        shape.X = face.X;
                        shape.Y = face.Y;
                        shape.Width = face.Width;
                        shape.Height = face.Height;
                        m_faceShapes.Add(shape);
                    }
                }
            }

        }

        /// <summary>
        /// A null cell motion clears the active cells but keeps the previous Layout.
        /// </summary>
        private void UpdateMetadataCellMotionShapes(MetaDataCellMotion cellMotion)
        {
            if (cellMotion != null)
            {
                m_cellMotionShapes.ActiveCells = cellMotion.activeCells;
                m_cellMotionShapes.Layout = cellMotion.layout;
            }
            else
            {
                m_cellMotionShapes.ActiveCells = "";
            }
        }

        /// <summary>
        /// Replaces the CellMotion object instead of emptying it, so a reference taken earlier from
        /// CellMotionShapes still points at the old object.
        /// </summary>
        public void ClearMetadataShapes()
        {
            m_boundingBox3DShapes.Clear();
            m_faceShapes.Clear();
            m_vehicleShapes.Clear();
            m_cellMotionShapes = new CellMotion();
            m_bMetaDataChanged = true;
        }
        #endregion 

        #region VCA Event Processing
        /// <summary>
        /// fieldIndex must be a valid index into m_fieldDetectionShapes; the caller passes its own
        /// loop index. Null or empty object lists do nothing. Polygons that fail to build are
        /// dropped, and if every one fails, ObjectDetected still receives an empty list.
        /// </summary>
        private void SetBehaviorAlarmObjects(int fieldIndex, List<BehaviorAlarmObject> objects)
        {
            if ((objects != null) && (objects.Count > 0))
            {
                List<Polygon> list = new List<Polygon>();
                foreach (var item in objects)
                {
                    var builder = new FieldObjectBuilder()
                    {
                        Field = item.polygon2D
                    };
                    if (builder.Build())
                    {
                        var shape = new Polygon();
                        shape.Points = builder.Points;
                        list.Add(shape);
                    }
                }
                m_fieldDetectionShapes[fieldIndex].ObjectDetected(list);
            }
        }

        /// <summary>
        /// Every line and field shape whose name matches the event's rule name is alarmed, so a
        /// rule with three fields alarms all three shapes. Only missing and unattended object
        /// events also pass their object outlines on.
        /// </summary>
        private void TriggerBehaviorAlarmShapes(VcaData vcaData)
        {
            EventBehaviorAlarmInfo eventInfo = (EventBehaviorAlarmInfo)vcaData;

            for(int i = 0; i < m_lineDetectionShapes.Count; i++)
            {
                if (eventInfo.ruleName.Equals(m_lineDetectionShapes[i].Name))
                {
                    m_lineDetectionShapes[i].BehaviorAlarm();
                }
            }

            for (int i = 0; i < m_fieldDetectionShapes.Count; i++)
            {
                if (eventInfo.ruleName.Equals(m_fieldDetectionShapes[i].Name))
                {
                    m_fieldDetectionShapes[i].BehaviorAlarm();

                    if (eventInfo.ruleType == RuleType.MissingObjectDetection || eventInfo.ruleType == RuleType.UnattendedObjectDetection)
                    {
                        SetBehaviorAlarmObjects(i, eventInfo.objects);
                    }
                }
            }
        }

        /// <summary>
        /// Only unscheduled events whose status is Trigger alarm shapes, and they match field
        /// shapes by name, such as those created from unscheduled motion rules.
        /// </summary>
        private void TriggerCellMotionShapes(VcaData vcaData)
        {
            EventCellMotionInfo eventInfo = (EventCellMotionInfo)vcaData;

            if(!eventInfo.isScheduled && eventInfo.status == CellMotionStatus.Trigger)
            {
                for (int i = 0; i < m_fieldDetectionShapes.Count; i++)
                {
                    if (eventInfo.name.Equals(m_fieldDetectionShapes[i].Name))
                    {
                        m_fieldDetectionShapes[i].BehaviorAlarm();
                    }
                }
            }
        }
        #endregion


        #region VCA Options
        /// <summary>
        /// Restores the renderer defaults and raises the option flag so the next repaint uses them.
        /// </summary>
        public void ResetVCARenderOption()
        {
            m_vcaOption = Renderer.GetVCADefaultOption();
            m_bVCAOptionChanged = true;
        }

        /// <summary>
        /// Each of the ten characters is parsed as one digit. For example, "1101000011" sets
        /// Enable=1, ShowRule=1, ShowRuleName=0, ShowTrackingBlock=1, the next four to 0, and
        /// ShowExclusiveArea and ShowCellMotion to 1. Any other length restores the defaults. A
        /// non-digit character makes int.Parse throw after the earlier fields have already been
        /// set.
        /// </summary>
        public void ConvertStringToVCAOption(string option)
        {
            if (!string.IsNullOrEmpty(option) && option.Length == 10)
            {
                m_vcaOption.Enable = int.Parse(option[0].ToString());
                m_vcaOption.ShowRule = int.Parse(option[1].ToString());
                m_vcaOption.ShowRuleName = int.Parse(option[2].ToString());
                m_vcaOption.ShowTrackingBlock     = int.Parse(option[3].ToString());
                m_vcaOption.ShowTrackingPosition  = int.Parse(option[4].ToString());
                m_vcaOption.ShowObjectID          = int.Parse(option[5].ToString());
                m_vcaOption.ShowObjectSpeed       = int.Parse(option[6].ToString());
                m_vcaOption.ShowObjectDuration    = int.Parse(option[7].ToString());
                m_vcaOption.ShowExclusiveArea     = int.Parse(option[8].ToString());
                m_vcaOption.ShowCellMotion        = int.Parse(option[9].ToString());
            }
            else
            {
                m_vcaOption = Renderer.GetVCADefaultOption();
            }
            m_bVCAOptionChanged = true;
        }

        /// <summary>
        /// Concatenates the ten values in the same order ConvertStringToVCAOption reads them. The
        /// result is ten characters, and parses back, only while every value is a single digit from
        /// 0 to 9.
        /// </summary>
        public string ConvertVCAOptionToString()
        {
            return System.Convert.ToString(m_vcaOption.Enable)
            + System.Convert.ToString(m_vcaOption.ShowRule)
            + System.Convert.ToString(m_vcaOption.ShowRuleName)
            + System.Convert.ToString(m_vcaOption.ShowTrackingBlock)
            + System.Convert.ToString(m_vcaOption.ShowTrackingPosition)
            + System.Convert.ToString(m_vcaOption.ShowObjectID)
            + System.Convert.ToString(m_vcaOption.ShowObjectSpeed)
            + System.Convert.ToString(m_vcaOption.ShowObjectDuration)
            + System.Convert.ToString(m_vcaOption.ShowExclusiveArea)
            + System.Convert.ToString(m_vcaOption.ShowCellMotion);
        }

        /// <summary>
        /// Only keys present in the dictionary change; unknown keys are ignored, and Enable cannot
        /// be set this way. True maps to 1 and false to 0, and the option flag is raised even for
        /// an empty dictionary.
        /// </summary>
        public void ConvertDictToVCAOption(Dictionary<string, bool> settings)
        {
            foreach (var item in settings)
            {
                switch(item.Key)
                {
                    case "ShowRule":
                        m_vcaOption.ShowRule = item.Value ? 1 : 0;
                        break;

                    case "ShowRuleName":
                        m_vcaOption.ShowRuleName = item.Value ? 1 : 0;
                        break;

                    case "ShowTrackingBlock":
                        m_vcaOption.ShowTrackingBlock = item.Value ? 1 : 0;
                        break;

                    case "ShowTrackingPosition":
                        m_vcaOption.ShowTrackingPosition = item.Value ? 1 : 0;
                        break;

                    case "ShowObjectID":
                        m_vcaOption.ShowObjectID = item.Value ? 1 : 0;
                        break;

                    case "ShowObjectSpeed":
                        m_vcaOption.ShowObjectSpeed = item.Value ? 1 : 0;
                        break;

                    case "ShowObjectDuration":
                        m_vcaOption.ShowObjectDuration = item.Value ? 1 : 0;
                        break;

                    case "ShowExclusiveArea":
                        m_vcaOption.ShowExclusiveArea = item.Value ? 1 : 0;
                        break;

                    case "ShowCellMotion":
                        m_vcaOption.ShowCellMotion = item.Value ? 1 : 0;
                        break;
                }

                
            }
            m_bVCAOptionChanged = true;
        }

        /// <summary>
        /// Convert.ToBoolean turns any non-zero value into true, so a stored 2 comes back as true
        /// and becomes 1 if passed through ConvertDictToVCAOption. Enable is not included.
        /// </summary>
        public Dictionary<string, bool> ConvertVCAOptionToDict()
        {
            return new Dictionary<string, bool>()
            {
                { "ShowRule",                 Convert.ToBoolean(m_vcaOption.ShowRule)},
                { "ShowRuleName",             Convert.ToBoolean(m_vcaOption.ShowRuleName)},
                { "ShowTrackingBlock",        Convert.ToBoolean(m_vcaOption.ShowTrackingBlock)},
                { "ShowTrackingPosition",     Convert.ToBoolean(m_vcaOption.ShowTrackingPosition)},
                { "ShowObjectID",             Convert.ToBoolean(m_vcaOption.ShowObjectID)},
                { "ShowObjectSpeed",          Convert.ToBoolean(m_vcaOption.ShowObjectSpeed)},
                { "ShowObjectDuration",       Convert.ToBoolean(m_vcaOption.ShowObjectDuration)},
                { "ShowExclusiveArea",        Convert.ToBoolean(m_vcaOption.ShowExclusiveArea)},
                { "ShowCellMotion",           Convert.ToBoolean(m_vcaOption.ShowCellMotion)}
            };
        }
        #endregion
    }
}

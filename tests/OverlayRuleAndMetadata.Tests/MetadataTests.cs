/*
 * Checks how VCAOverlay and VcaPacket turn camera metadata into drawable shapes. Each JSON record
 * is wrapped by Xml into the XML envelope the overlay parses. The constant records (rules,
 * project, frame, alarm) are also used by PluginTests, which feeds them through a fake metadata
 * device. Rule records fill the line, field and exclusive-area shapes, and frame records fill the
 * object shapes. Person boxes appear only once a project record has been parsed, and event records
 * set Triggered on the rule with the matching name.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using EnhancerLib;
using EVNORO.Utility.Drawing;
using EVNORO.Utility.Helper;
using Xunit;

namespace OverlayRuleAndMetadata.Tests
{
    public class MetadataTests
    {
        /// <summary>
        /// A record as the camera sends it: JSON (with ' for ") in base64 inside metadata XML.
        /// </summary>
        internal static string Xml(string json, string utcTime = "2026-12-13T10:00:00.000Z")
        {
            // Single quotes become double quotes before UTF-8 encoding, so the constants below
            // need no escaping. The base64 text sits in the MetaData element, and utcTime becomes
            // the frame's UtcTime attribute.
            return "<tt:MetadataStream xmlns:tt=\"http://www.onvif.org/ver10/schema\"><tt:VideoAnalytics><tt:Frame UtcTime=\"" + utcTime
                + "\"><tt:Extension><MetaData>" + Convert.ToBase64String(Encoding.UTF8.GetBytes(json.Replace('\'', '"')))
                + "</MetaData></tt:Extension></tt:Frame></tt:VideoAnalytics></tt:MetadataStream>";
        }

        /// <summary>
        /// One rule of each drawn kind. The motion rule gives its outline as PolygonStd, not Field,
        /// and IsScheduled false means the rules are read from Roi.
        /// </summary>
        internal const string Rules = "{'Tag':'Rule','Data':{'IsScheduled':false,'Roi':{"
            + "'LineCrossingDetection':[{'RuleName':'Door','Direction':'In','Line':[[{'X':100,'Y':100},{'X':500,'Y':120},{'X':900,'Y':100}]]}],"
            + "'IntrusionDetection':[{'RuleName':'Yard','Field':[[{'X':0,'Y':0},{'X':1000,'Y':0},{'X':1000,'Y':1000}]]}],"
            + "'ExclusiveArea':[{'Field':[[{'X':10,'Y':10},{'X':20,'Y':10},{'X':20,'Y':20}]]}],"
            + "'MotionDetection':[{'RuleName':'Motion1','Id':1,'PolygonStd':[{'X':0,'Y':0},{'X':50,'Y':0},{'X':50,'Y':50}]}]}}}";

        internal const string ProjectRecord = "{'Tag':'Project','CamHeight':3000,'IsFishEye':false,'ModuleName':'People3D','ORGWidth':1920,"
            + "'ORGHeight':1080,'RollAngle':0,'TiltAngle':45,'ZoomPos':1,'M1':[[1,0,0],[0,1,0],[0,0,1]],'D1':[0,0,0,0]}";

        /// <summary>
        /// A frame with cell motion and three objects: a Human with centroid, origin, height, speed
        /// and a Yard attribute, a Face rectangle, and a Vehicles object with four corners.
        /// </summary>
        internal const string Frame = "{'Tag':'MetaData','Frame':{'UtcTime':'2026-12-13T10:00:00.000Z',"
            + "'CellMotion':{'ActiveCells':'00ff00','Layout':{'Width':16,'Height':12}},'Objects':["
            + "{'Id':1,'Type':'Human','Centroid':{'X':5000,'Y':6000,'Z':0},'Origin':{'X':4000,'Y':6000},'Height':1700,'SpeedLevel':2,'RuleAttributes':{'Yard':3}},"
            + "{'Id':2,'Type':'Face','Face':{'Rectangle':{'X':10,'Y':20,'Width':30,'Height':40}}},"
            + "{'Id':3,'Type':'Vehicles','Pos2Ds':[{'X':100,'Y':200},{'X':300,'Y':200},{'X':300,'Y':400},{'X':100,'Y':400}]}]}}";

        internal const string Alarm = "{'Tag':'Event','Data':{'BehaviorAlarmInfo':[{'RuleName':'Door','RuleType':'LineCrossingDetection','EdgeEvent':'Rising'}]}}";

        private static VCAOverlay NewOverlay()
        {
            var overlay = new VCAOverlay { Libvca = new LibvcaWrapper() };
            overlay.ResetParameters();
            return overlay;
        }

        [Fact]
        public void PacketsBecomeRuleObjectAndCellMotionShapes()
        {
            var overlay = NewOverlay();
            overlay.ParseVCARuleXML(Xml(Rules));
            // The project record is parsed before the frame, and the Human's 3D box depends on it.
            Assert.True(overlay.ParseMetadataXML(Xml(ProjectRecord)));
            Assert.True(overlay.ParseMetadataXML(Xml(Frame)));

            var line = Assert.Single(overlay.LineDetectionShapes);
            Assert.Equal("Door", line.Name);
            Assert.Equal(new PointF(500, 120), line.Points[1]);
            // Intrusion fields and motion polygons share FieldDetectionShapes, in the order Yard
            // then Motion1.
            Assert.Equal(new[] { "Yard", "Motion1" }, overlay.FieldDetectionShapes.Select(f => f.Name));
            Assert.Equal(3, Assert.Single(overlay.ExclusiveAreaShapes).Points.Count);

            var person = Assert.Single(overlay.BoundingBox3DShapes);
            Assert.Equal(8, person.Points.Count);
            // The peak is the centroid raised by the height, so Y = 6000 - 1700 = 4300. The Yard
            // value 3 becomes the only duration and SpeedLevel 2 becomes the speed.
            Assert.Equal(new PointF(5000, 6000 - 1700), person.Peak);
            Assert.Equal(new PointF(4000, 6000), person.Origin);
            Assert.Equal(new[] { 3 }, person.Durations);
            Assert.Equal(2, person.Speed);
            var face = Assert.Single(overlay.FaceShapes);
            Assert.Equal(new[] { 10f, 20f, 30f, 40f }, new[] { face.X, face.Y, face.Width, face.Height });
            var vehicle = Assert.Single(overlay.VehicleShapes);
            // The four Pos2Ds become a box spanning 100,200 to 300,400.
            Assert.Equal(new[] { 100f, 200f, 300f, 400f }, new[] { vehicle.Left, vehicle.Top, vehicle.Right, vehicle.Bottom });
            Assert.Equal("00ff00", overlay.CellMotionShapes.ActiveCells);
            Assert.Equal(new Size(16, 12), overlay.CellMotionShapes.Layout);

            overlay.ClearMetadataShapes();
            Assert.Empty(overlay.VehicleShapes);
        }

        [Fact]
        public void PersonGetsNoBoxWithoutProject()
        {
            var overlay = NewOverlay();
            // Without a project record the Human gets no box, yet the Face in the same frame is
            // still drawn.
            Assert.True(overlay.ParseMetadataXML(Xml(Frame)));
            Assert.Empty(overlay.BoundingBox3DShapes);
            Assert.Single(overlay.FaceShapes);
        }

        [Fact]
        public void EventsTriggerTheRuleOfTheSameName()
        {
            var overlay = NewOverlay();
            overlay.ParseVCARuleXML(Xml(Rules));
            // The alarm's RuleName Door matches only the line rule, so both fields stay
            // untriggered.
            Assert.True(overlay.ParseMetadataXML(Xml(Alarm)));
            Assert.True(overlay.LineDetectionShapes[0].Triggered);
            Assert.All(overlay.FieldDetectionShapes, f => Assert.False(f.Triggered));

            // Cell-motion events name the rule with Name. Status 1 triggers Motion1 and leaves
            // Yard alone.
            overlay.ParseMetadataXML(Xml("{'Tag':'Event','Data':{'CellMotionInfo':[{'Name':'Motion1','Status':1,'IsScheduled':false}]}}"));
            Assert.True(overlay.FieldDetectionShapes.Single(f => f.Name == "Motion1").Triggered);
            Assert.False(overlay.FieldDetectionShapes.Single(f => f.Name == "Yard").Triggered);
        }

        [Fact]
        public void HighlightsAndObjectOutlinesEndAfterTheLastTrigger()
        {
            // Clearing Triggered takes effect at once, while object outlines last for a time after
            // the latest ObjectDetected call.
            var line = new Shapes.LineDetection { Triggered = true };
            line.Triggered = false;
            var field = new Shapes.FieldDetection();
            field.ObjectDetected(new List<Shapes.Polygon> { new Shapes.Polygon() });
            System.Threading.Thread.Sleep(1000);
            field.ObjectDetected(new List<Shapes.Polygon> { new Shapes.Polygon() });
            System.Threading.Thread.Sleep(800);
            // 800 ms after the second call there is one entry, so that call replaced the first
            // list rather than adding to it. 2 s after it the list is empty, so outlines end
            // between 0.8 s and 2 s after the last call.
            Assert.Single(field.ObjectPoints);
            Assert.False(line.Triggered);
            System.Threading.Thread.Sleep(1200);
            Assert.Empty(field.ObjectPoints);
        }

        [Fact]
        public void ConvertedPointsStayInPlaceForTheRenderer()
        {
            // Polygon i (1 to 50) holds (i, 2i) and (3i, 4i). The field's own points are those of
            // polygon 1.
            var polygons = Enumerable.Range(1, 50).Select(i => new Shapes.Polygon { Points = { new PointF(i, 2 * i), new PointF(3 * i, 4 * i) } }).ToList();
            var field = new Shapes.FieldDetection { Points = polygons[0].Points };
            field.ObjectDetected(polygons);
            var converted = new[] {
                ShapesConverter.ConvertFieldDetection(new List<Shapes.FieldDetection> { field }).Select(f => f.Points),
                ShapesConverter.ConvertFieldDetectionObjects(field).Select(p => p.Points),
                ShapesConverter.ConvertExclusiveArea(polygons).Select(p => p.Points),
                ShapesConverter.ConvertMotionDetectionAlert(polygons).Select(p => p.Points),
                ShapesConverter.ConvertMissingObject(polygons).Select(p => p.Points) }.Select(c => c.ToList()).ToList();
            // Points holds a pointer, which is read below with Marshal.Copy. A full collection
            // with finalizers, followed by 100000 filler arrays of -1 kept alive to the end, would
            // show up as wrong floats if that memory had moved or been freed.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
            var garbage = Enumerable.Range(0, 100000).Select(i => new float[] { -1, -1, -1, -1 }).ToList();
            foreach (var list in converted)
            {
                for (int i = 0; i < list.Count; i++)
                {
                    var read = new float[4];
                    System.Runtime.InteropServices.Marshal.Copy(list[i], read, 0, 4);
                    // Entry i of each list must be polygon i + 1; for i = 2 the floats are 3, 6,
                    // 9, 12.
                    Assert.Equal(new float[] { i + 1, 2 * (i + 1), 3 * (i + 1), 4 * (i + 1) }, read);
                }
            }
            GC.KeepAlive(garbage);
        }

        [Fact]
        public void OnlyAChangedRulePacketReplacesTheRules()
        {
            var overlay = NewOverlay();
            // An identical second rule packet returns false and leaves RuleChanged false.
            Assert.True(overlay.ParseMetadataXML(Xml(Rules)));
            overlay.RuleChanged = false;
            Assert.False(overlay.ParseMetadataXML(Xml(Rules)));
            Assert.False(overlay.RuleChanged);

            // Renaming one rule counts as a change: the shapes are rebuilt with Gate, and
            // VCARuleXml keeps the whole new envelope.
            Assert.True(overlay.ParseMetadataXML(Xml(Rules.Replace("'Door'", "'Gate'"))));
            Assert.Equal("Gate", Assert.Single(overlay.LineDetectionShapes).Name);
            Assert.Equal(Xml(Rules.Replace("'Door'", "'Gate'")), overlay.VCARuleXml);

            // The same rules again while the change is still unread replace, not add to, the shapes.
            overlay = NewOverlay();
            overlay.ParseVCARuleXML(Xml(Rules));
            Assert.True(overlay.ParseMetadataXML(Xml(Rules)));
            Assert.Equal("Door", Assert.Single(overlay.LineDetectionShapes).Name);
        }

        [Fact]
        public void ScheduledRulesAreReadFromScheduledRoiAndDrawNoMotionField()
        {
            var packet = Xml("{'Tag':'Rule','Data':{'IsScheduled':true,'Roi':{},'ScheduledRoi':{"
                + "'MotionDetection':[{'RuleName':'Night','PolygonStd':[{'X':0,'Y':0},{'X':50,'Y':0},{'X':50,'Y':50}]}]}}}");
            // With IsScheduled true, the empty Roi is passed over and the motion rule comes from
            // ScheduledRoi, flagged as scheduled. The overlay draws no field for it.
            var rule = (RuleMotionDetection)Assert.Single(new VcaPacket(packet).Events);
            Assert.True(rule.isScheduled);
            Assert.Equal("Night", rule.ruleName);

            var overlay = NewOverlay();
            overlay.ParseVCARuleXML(packet);
            Assert.Empty(overlay.FieldDetectionShapes);
        }

        [Fact]
        public void DisplayOptionsConvertBothWays()
        {
            var overlay = NewOverlay();
            // A new overlay starts from 1111001111, and a ten-character string is read back
            // exactly as given.
            Assert.Equal("1111001111", overlay.ConvertVCAOptionToString());
            overlay.ConvertStringToVCAOption("1010101010");
            Assert.Equal("1010101010", overlay.ConvertVCAOptionToString());
            Assert.False(overlay.ConvertVCAOptionToDict()["ShowRule"]);
            Assert.True(overlay.ConvertVCAOptionToDict()["ShowObjectSpeed"]);

            overlay.ConvertDictToVCAOption(new Dictionary<string, bool> { { "ShowRule", true }, { "ShowCellMotion", true }, { "Enable", false } });
            Assert.Equal("1110101011", overlay.ConvertVCAOptionToString());

            overlay.ConvertStringToVCAOption("101");
            // A three-character string does not keep the previous options; the test expects the
            // default string back.
            Assert.Equal("1111001111", overlay.ConvertVCAOptionToString());
        }

        [Theory]
        [InlineData("<tt:Frame")]
        [InlineData("<tt:Frame xmlns:tt=\"x\" UtcTime=\"2026-12-13T10:00:00Z\"><MetaData>not base64!</MetaData></tt:Frame>")]
        [InlineData("<tt:Frame xmlns:tt=\"x\"><MetaData>eyJUYWciOiJNZXRhRGF0YSJ9</MetaData></tt:Frame>")]
        public void MalformedRecordsGiveNoRecords(string xml)
        {
            // The cases are cut-off XML, a MetaData body that is not base64, and a frame with no
            // UtcTime attribute. A record with an unknown Tag is invalid too.
            Assert.False(new VcaPacket(xml).IsValid());
            Assert.False(new VcaPacket(Xml("{'Tag':'Unknown'}")).IsValid());
        }
    }
}

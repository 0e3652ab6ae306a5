/*
 * Drives the client plugin end to end against a fake site. Site's static constructor registers one
 * hardware item with the Entrance and Lobby cameras, a metadata device related to Entrance, and a
 * view with one view item. It also loads the camera and metadata feeds with the MetadataTests
 * records and records every settings, driver-command and playback-command message into Posted.
 * Open builds a view item control from a manager, WaitUntil polls while pumping WinForms messages,
 * and Field reads the control's private fields by reflection. The tests cover plugin registration,
 * live and playback display, the toolbar dialog, saved properties, camera changes, the NTP command
 * and the background plugin.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using EnhancerLib;
using EVNORO.Utility.Drawing;
using MELTALIX.Enhancer.Config;
using OverlayRuleAndMetadata.Background;
using OverlayRuleAndMetadata.Client;
using VideoOS.Platform;
using VideoOS.Platform.Client;
using VideoOS.Platform.Data;
using VideoOS.Platform.Live;
using VideoOS.Platform.Messaging;
using Xunit;
using static OverlayRuleAndMetadata.Tests.MetadataTests;
using Message = VideoOS.Platform.Messaging.Message;

namespace OverlayRuleAndMetadata.Tests
{
    /// <summary>
    /// The client's part, as the example host does it: one MELTALIX camera with its metadata
    /// device and recording server on this machine, and one view with one view item.
    /// </summary>
    internal static class Site
    {
        /// <summary>
        /// All feed times are offsets from this UTC instant, so tests compare against Start plus
        /// some milliseconds.
        /// </summary>
        public static readonly DateTime Start = new DateTime(2026, 12, 13, 10, 0, 0, DateTimeKind.Utc);
        /// <summary>
        /// The server id names this machine, and every item made by NewItem belongs to it.
        /// </summary>
        public static readonly ServerId Server = new ServerId("XPCORS", Dns.GetHostName(), 7563, Guid.NewGuid());
        public static readonly Item Hardware = NewItem(Kind.Hardware, Guid.Empty, "Hardware");
        public static readonly Item Camera = NewItem(Kind.Camera, Hardware.FQID.ObjectId, "Entrance");
        public static readonly Item Metadata = NewItem(Kind.Metadata, Hardware.FQID.ObjectId, "Entrance metadata");
        public static readonly Item Lobby = NewItem(Kind.Camera, Hardware.FQID.ObjectId, "Lobby");
        public static readonly Item View = NewItem(Kind.View, Guid.Empty, "View");
        public static readonly Item Window = NewItem(Kind.Window, Guid.Empty, "Main window");
        /// <summary>
        /// Shared by all tests and filled by the receivers registered below. Tests therefore read
        /// it through PostedData and take the newest entry with Last.
        /// </summary>
        public static readonly List<Message> Posted = new List<Message>();

        static Site()
        {
            var site = NewItem(Kind.Server, Guid.Empty, "Site", FolderType.SystemDefined);
            site.AddChild(NewItem(Kind.Server, Guid.Empty, "Recording server"));
            Hardware.Properties["Model"] = "MELTALIX FD9391";
            var cameras = NewItem(Kind.Camera, Guid.Empty, "Cameras", FolderType.SystemDefined);
            cameras.AddChild(Camera);
            cameras.AddChild(Lobby);
            Camera.AddRelated(Metadata);
            // The single view item uses the View's ObjectId as its FQID object id and "0" as its
            // ObjectIdString. Open and the toolbar tests reach it as View.GetChildren()[0].
            View.AddChild(new Item(new FQID(Server, View.FQID.ObjectId, "0", FolderType.No, Kind.View), "View item"));
            // Only these root items are added. Camera, Lobby and the recording server are reached
            // as children, and Metadata as Camera's related item.
            foreach (var item in new[] { site, Hardware, cameras, View, Window }) Configuration.Instance.AddItem(item);
            EnvironmentManager.Instance.CurrentSite = site.FQID;

            // Both feeds start at Start, so video and metadata times compare directly. The
            // metadata records are the rules at Start, the project at Start + 40 ms and the frame
            // at Start + 80 ms.
            DeviceFeeds.SetCamera(Camera.FQID, 64, 48, 10, Start, Start.AddSeconds(10), StatusFlags.LiveFeed | StatusFlags.Recording);
            DeviceFeeds.SetMetadata(Metadata.FQID, new[] { Rules, ProjectRecord, Frame }.Select((json, i) =>
                new KeyValuePair<DateTime, string>(Start.AddMilliseconds(40 * i), Xml(json))));
            foreach (var id in new[] { OverlayRuleAndMetadataDefinition.SetVCADisplaySettings, MessageId.Control.DriverCommand, MessageId.SmartClient.PlaybackCommand })
            {
                // Each receiver takes the same lock on Posted that PostedData uses, so reading and
                // adding never overlap.
                EnvironmentManager.Instance.RegisterReceiver((m, d, s) => { lock (Posted) Posted.Add(m); return null; }, new MessageIdFilter(id));
            }
        }

        private static Item NewItem(Guid kind, Guid parent, string name, FolderType folder = FolderType.No)
        {
            // Every item gets a new random object id, so items with equal names stay distinct.
            return new Item(new FQID(Server, parent, Guid.NewGuid(), folder, kind), name);
        }

        public static List<T> PostedData<T>() where T : class
        {
            // Keeps only messages whose Data is of type T, in posting order, as a list copied
            // under the lock.
            lock (Posted) return Posted.Select(m => m.Data as T).Where(d => d != null).ToList();
        }

        public static void WaitUntil(Func<bool> condition)
        {
            // Polls every 20 ms for up to 10 s, pumping the WinForms queue on each pass so timers
            // and UI work can run. The final Assert fails the test if the condition never became
            // true.
            for (var end = DateTime.UtcNow.AddSeconds(10); !condition() && DateTime.UtcNow < end; Thread.Sleep(20))
            {
                Application.DoEvents();
            }
            Assert.True(condition());
        }

        public static T Field<T>(object control, string name)
        {
            // Reads a private instance field by name; with a wrong name GetField returns null and
            // the call throws.
            return (T)control.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(control);
        }

        /// <summary>
        /// Places a view item on the camera, as the client does, and opens it in the given mode.
        /// </summary>
        public static OverlayRuleAndMetadataViewItemUserControl Open(OverlayRuleAndMetadataViewItemManager manager, Mode mode = Mode.ClientLive)
        {
            EnvironmentManager.Instance.Mode = mode;
            // Binds the manager to the site's only view item, the same FQID that settings messages
            // and the toolbar use.
            manager.FQID = View.GetChildren()[0].FQID;
            manager.PropertiesLoaded();
            var control = (OverlayRuleAndMetadataViewItemUserControl)manager.GenerateViewItemUserControl();
            control.WindowInformation = new WindowInformation { ViewAndLayoutItem = View, Window = Window, Mode = mode };
            control.Size = new System.Drawing.Size(320, 240);
            // CreateControl makes the window handle exist before Init runs.
            control.CreateControl();
            control.Init();
            return control;
        }

        public static OverlayRuleAndMetadataViewItemManager NewManager(bool withCamera = true)
        {
            var manager = (OverlayRuleAndMetadataViewItemManager)new OverlayRuleAndMetadata.Client.OverlayRuleAndMetadataViewItemPlugin().GenerateViewItemManager();
            // Without a camera the manager has no embedded camera property, which lets a test copy
            // saved properties in instead.
            if (withCamera) manager.SetProperty(ClientControl.EmbeddedCameraFQIDProperty, Camera.FQID.ToXmlNode().OuterXml);
            return manager;
        }
    }

    public class PluginTests
    {
        [Fact]
        public void DefinitionGivesItsPluginsAndExportManager()
        {
            var definition = new OverlayRuleAndMetadataDefinition();
            // Init fills one view item plugin, one toolbar plugin and one background plugin, and
            // Close empties the background list.
            definition.Init();
            Assert.Single(definition.ViewItemPlugins);
            Assert.Single(definition.ViewItemToolbarPlugins);
            Assert.IsType<OverlayRuleAndMetadataBackgroundPlugin>(Assert.Single(definition.BackgroundPlugins));
            Assert.NotNull(definition.Icon);
            Assert.NotNull(definition.ViewItemPlugins[0].Icon);
            Assert.NotNull(definition.ViewItemToolbarPlugins[0].GenerateViewItemToolbarPluginInstance());
            definition.Close();
            Assert.Empty(definition.BackgroundPlugins);

            // The export manager reports progress 100 once ExportComplete has run.
            var export = definition.GenerateExportManager(new ExportParameters());
            export.ExportStarting();
            export.ExportComplete();
            Assert.True(export.IncludePluginFilesInExport);
            Assert.Equal(100, export.Progress);
        }

        [Fact]
        public void ViewItemOpensOnItsCameraAndShowsLiveVideoAndMetadata()
        {
            var control = Site.Open(Site.NewManager());
            // 64 is the width given to the camera feed, so this waits until a live frame has
            // reached the renderer.
            Site.WaitUntil(() => Site.Field<RendererOption>(control, "m_rrOption").InVPicture.Width == 64);
            var overlay = Site.Field<VCAOverlay>(control, "m_vcaOverlay");
            // The vehicle comes from the frame record. By then the rule and project records have
            // been read too, so the Door line and the person's 3D box are present.
            Site.WaitUntil(() => overlay.VehicleShapes.Count == 1);
            Assert.Equal("Door", overlay.LineDetectionShapes.Single().Name);
            Assert.Single(overlay.BoundingBox3DShapes);
            Assert.Equal("Entrance", Site.Field<string>(control, "m_Info"));

            // Opening posts display settings for this view item with tracking position off, and a
            // driver command choosing the protocol.
            var settings = Site.PostedData<OverlayRuleAndMetadataDefinition.VCASettingsMessageData>().Last();
            Assert.False(settings.Settings["ShowTrackingPosition"]);
            Assert.Equal(Site.View.GetChildren()[0].FQID, settings.ViewItemInstanceFQID);
            var protocol = Site.PostedData<DriverCommandData>().Last(c => c.Command.StartsWith("POST:VCA"));
            Assert.Equal("POST:VCA/Config/Protocol/milestone", protocol.Command);
            control.Close();
        }

        [Fact]
        public void ToolbarCheckBoxReachesTheViewItemAndCloseSavesWhatANewViewItemRestores()
        {
            var toolbar = new OverlayRuleAndMetadata.Client.OverlayRuleAndMetadataViewItemToolbarPlugin().GenerateViewItemToolbarPluginInstance();
            toolbar.Init(Site.View.GetChildren()[0], Site.Window);
            var manager = Site.NewManager();
            var control = Site.Open(manager);
            var overlay = Site.Field<VCAOverlay>(control, "m_vcaOverlay");
            // Waits for the project record, so the properties saved on Close include project XML.
            Site.WaitUntil(() => overlay.ProjectChanged || overlay.VCAProjectXml != null);

            // The person's clicks, while the dialog is up: a box, then Enable off and on again.
            var seen = new List<string>();
            // Checks every 100 ms for the settings dialog by its title, because the clicks must
            // happen while it is up, and stops once it is found.
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                var form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "VCA display settings");
                if (form == null) return;
                timer.Stop();
                var boxes = form.Controls.OfType<CheckBox>().ToList();
                var enable = boxes.Single(c => c.Text == "Enable");
                boxes.Single(c => c.Text == "Show Tracking Position").Checked = true;
                // Checking Show Tracking Position turns the default 1111001111 into 1111101111,
                // the first value in seen.
                seen.Add(overlay.ConvertVCAOptionToString());
                enable.Checked = false;
                // With Enable off, the option string is followed by the count of other boxes still
                // checked or enabled. The expected 0 means all of them are cleared and disabled.
                seen.Add(overlay.ConvertVCAOptionToString() + boxes.Count(c => c != enable && (c.Checked || c.Enabled)));
                enable.Checked = true;
                form.Hide();
            };
            timer.Start();
            toolbar.Activate();
            Site.WaitUntil(() => seen.Count == 2);
            Assert.Equal(new[] { "1111101111", "10000000000" }, seen);

            control.Close();
            toolbar.Close();
            // After Close the manager holds the camera, the option string, the rule XML still
            // wrapped in MetaData, and the project XML.
            Assert.Equal(Site.Camera.FQID.ToXmlNode().OuterXml, manager.GetProperty(ClientControl.EmbeddedCameraFQIDProperty));
            // The saved option string differs from both values seen in the dialog; the restored
            // view item must show it.
            Assert.Equal("1111000011", manager.VCADisplayOption);
            Assert.Contains("MetaData", manager.VCARuleXml);
            Assert.NotNull(manager.VCAProjectXml);

            // A manager with no camera takes all saved properties, so the camera comes back only
            // through them.
            var restored = Site.NewManager(false);
            foreach (var property in manager.Properties) restored.SetProperty(property.Key, property.Value);
            // The fake live feed's interval is lengthened to an hour while the reopened item is
            // checked, and set back to 200 ms in finally so later tests get the usual feed.
            DeviceFeeds.LiveInterval = TimeSpan.FromHours(1);
            try
            {
                var reopened = Site.Open(restored, Mode.ClientSetup);
                Assert.Equal(Site.Camera, restored.SelectedCamera);
                var restoredOverlay = Site.Field<VCAOverlay>(reopened, "m_vcaOverlay");
                Assert.Equal("Door", restoredOverlay.LineDetectionShapes.Single().Name);
                Assert.Equal("1111000011", restoredOverlay.ConvertVCAOptionToString());
                reopened.Close();
            }
            finally
            {
                DeviceFeeds.LiveInterval = TimeSpan.FromMilliseconds(200);
            }
        }

        [Fact]
        public void PlaybackModeFollowsTheTimelineAndItsCommands()
        {
            var control = Site.Open(Site.NewManager());
            control.Selected = true;
            EnvironmentManager.Instance.Mode = Mode.ClientPlayback;
            EnvironmentManager.Instance.PostMessage(new Message(MessageId.System.ModeChangedIndication, Mode.ClientPlayback));
            Site.WaitUntil(() =>
            {
                // The current time is posted again on each poll until both fields are set. At 90
                // ms after Start the video is expected at Start and the metadata at the frame
                // record at Start + 80 ms, the latest record not after 90 ms.
                EnvironmentManager.Instance.PostMessage(new Message(MessageId.SmartClient.PlaybackCurrentTimeIndication, Site.Start.AddMilliseconds(90)));
                var video = Site.Field<PlaybackTimeInformationData>(control, "_videoPlaybackCurrentTimeInformation");
                var metadata = Site.Field<PlaybackTimeInformationData>(control, "_metadataPlaybackCurrentTimeInformation");
                return video?.CurrentTime == Site.Start && metadata?.CurrentTime == Site.Start.AddMilliseconds(80);
            });
            Assert.Single(Site.Field<VCAOverlay>(control, "m_vcaOverlay").VehicleShapes);

            // Begin then Next must answer with a Goto for Start + 100 ms, read as the newest
            // posted playback command.
            EnvironmentManager.Instance.PostMessage(new Message(MessageId.SmartClient.PlaybackIndication, new PlaybackCommandData { Command = "Begin" }));
            EnvironmentManager.Instance.PostMessage(new Message(MessageId.SmartClient.PlaybackIndication, new PlaybackCommandData { Command = "Next" }));
            var goTo = Site.PostedData<PlaybackCommandData>().Last();
            Assert.Equal("Goto", goTo.Command);
            Assert.Equal(Site.Start.AddMilliseconds(100), goTo.DateTime);
            control.Close();
        }

        [Fact]
        public void ChoosingAnotherCameraReopensTheViewItemOnIt()
        {
            var manager = Site.NewManager();
            var control = Site.Open(manager);
            int commands = Site.PostedData<DriverCommandData>().Count;
            manager.SelectedCamera = Site.Lobby;
            Site.WaitUntil(() => Site.Field<string>(control, "m_Info") == "Lobby");
            // Lobby has no related metadata device, so RelatedMetadata is null, and the switch
            // posts exactly one more driver command.
            Assert.Null(manager.RelatedMetadata);
            Assert.Equal(commands + 1, Site.PostedData<DriverCommandData>().Count);
            control.Close();
        }

        [Fact]
        public void SetupModeNtpSettingPostsTheServersAddress()
        {
            var manager = Site.NewManager();
            var control = Site.Open(manager, Mode.ClientSetup);
            // In setup mode, setting the flag posts a setparam request at once. Its parameter
            // starts with system_ntp and ends with a 3600 update interval, and the changed flag is
            // cleared.
            manager.SetRecordingServerAsNTPServer = true;
            var command = Site.PostedData<DriverCommandData>().Last();
            Assert.Equal("POST:cgi-bin/admin/setparam.cgi", command.Command);
            Assert.StartsWith("system_ntp=", command.Parameter);
            Assert.EndsWith("&&system_updateinterval=3600", command.Parameter);
            Assert.False(manager.IsSetRecordingServerAsNTPServerChanged);

            var restored = Site.NewManager(false);
            foreach (var property in manager.Properties) restored.SetProperty(property.Key, property.Value);
            // The flag comes back through the saved properties without being marked as changed.
            restored.PropertiesLoaded();
            Assert.True(restored.SetRecordingServerAsNTPServer);
            Assert.False(restored.IsSetRecordingServerAsNTPServerChanged);

            // A camera that is gone from the configuration is still taken as the new camera.
            var removed = new Item(new FQID(Site.Server, Guid.Empty, Guid.NewGuid(), FolderType.No, Kind.Camera), "Removed");
            manager.SelectedCamera = removed;
            Site.WaitUntil(() => Site.Field<Item>(control, "m_targetCamera") == removed);
            control.Close();
        }

        [Fact]
        public void SettingsDialogAlreadyShownStaysUpWhenAPanelArrives()
        {
            var toolbar = new OverlayRuleAndMetadata.Client.OverlayRuleAndMetadataViewItemToolbarPlugin().GenerateViewItemToolbarPluginInstance();
            toolbar.Init(Site.View.GetChildren()[0], Site.Window);
            toolbar.Activate();
            // The last open form with this title is the one the toolbar has just shown.
            var form = Application.OpenForms.Cast<Form>().Last(f => f.Text == "VCA display settings");
            try
            {
                Assert.True(form.Visible);
                // A settings message carrying a panel for this view item and window arrives while
                // the dialog is up. The second Activate must leave the dialog visible.
                EnvironmentManager.Instance.PostMessage(new Message(OverlayRuleAndMetadataDefinition.SetVCADisplaySettings)
                {
                    Data = new OverlayRuleAndMetadataDefinition.VCASettingsMessageData
                    {
                        UserControlPanel = new Panel(),
                        Settings = new Dictionary<string, bool>(),
                        ViewItemInstanceFQID = Site.View.GetChildren()[0].FQID,
                        WindowFQID = Site.Window.FQID
                    }
                });
                toolbar.Activate();
                Assert.True(form.Visible);
            }
            finally
            {
                toolbar.Close();
            }
        }

        [Fact]
        public void BackgroundPluginTakesOverSupportedViewersAndFindsFrameRecords()
        {
            // The flag is set before Init and cleared in finally, so other tests see it false.
            OverlayConfig.SmartSearchFilterSelected = true;
            var plugin = new OverlayRuleAndMetadataBackgroundPlugin();
            plugin.Init();
            try
            {
                // A fixed single-camera viewer on the Entrance camera gets its metadata overlay
                // turned off, while a viewer of type Other keeps it on.
                var viewer = new ImageViewerAddOn { CameraFQID = Site.Camera.FQID, ImageViewerType = ImageViewerType.FixedViewSingleCamera };
                ClientControl.Instance.FireNewImageViewerControlEvent(viewer);
                Assert.False(viewer.ShowMetadataOverlay);
                var other = new ImageViewerAddOn { CameraFQID = Site.Camera.FQID, ImageViewerType = ImageViewerType.Other };
                ClientControl.Instance.FireNewImageViewerControlEvent(other);
                Assert.True(other.ShowMetadataOverlay);
                // A recorded image and a close are fired on the handled viewer while the plugin is
                // still running.
                viewer.FireRecordedImageReceivedEvent(Site.Start);
                viewer.FireCloseEvent();
            }
            finally
            {
                plugin.Close();
                OverlayConfig.SmartSearchFilterSelected = false;
            }

            var source = new MetadataPlaybackSource(Site.Metadata);
            source.Init();
            // From Start the search returns the frame record at Start + 80 ms, passing over the
            // rule and project records at 0 and 40 ms. 100 ms before the first record it returns
            // null.
            Assert.Equal(Site.Start.AddMilliseconds(80), MetadataPlaybackSourceUtils.GetFrameBaseMetadata(source, Site.Start).DateTime);
            Assert.Null(MetadataPlaybackSourceUtils.GetFrameBaseMetadata(source, Site.Start.AddMilliseconds(-100)));
        }
    }
}

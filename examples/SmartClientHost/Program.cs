/*
 * Reads one metadata XML record per non-blank line of the file named by the first argument and
 * keys each record by its UtcTime attribute. It then registers a site, a camera and a metadata
 * device in the platform configuration, loads the plug-in definition and builds a window with Live
 * and Playback tabs, a toolbar of the plug-in's toolbar buttons, and a panel holding the first
 * view item plug-in's control. The view item manager reads its saved properties before
 * PropertiesLoaded and writes them back on every change and on closing. Tab changes set the
 * environment mode, and the timeline posts playback times and answers time requests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml.Linq;
using OverlayRuleAndMetadata;
using VideoOS.Platform;
using VideoOS.Platform.Client;
using VideoOS.Platform.Live;
using VideoOS.Platform.Messaging;
using Message = VideoOS.Platform.Messaging.Message;

namespace SmartClientHost
{
    /// <summary>
    /// The client's part, and no more: loads the plug-in, registers one camera, places one view
    /// item with its toolbar button in a window, switches live and playback, and keeps the view
    /// item's properties in a file between runs.
    /// Usage: SmartClientHost.exe METADATA_FILE (one metadata XML record a line).
    /// </summary>
    static class Program
    {
        /// <summary>
        /// Every FQID made by NewItem, and the view item's, sits on this server id, which uses the
        /// local host name.
        /// </summary>
        static readonly ServerId Server = new ServerId("XPCORS", Dns.GetHostName(), 7563, new Guid("0c1d5a53-5d3f-4a4e-9d4b-2a0e8a3c7b10"));
        /// <summary>
        /// The file sits beside the executable, so every run from that folder shares the same saved
        /// view item properties.
        /// </summary>
        static readonly string PropertiesFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "viewitem.properties.xml");

        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            // A line without a UtcTime attribute gives an empty match, and DateTime.Parse throws
            // on it. The list keeps file order, and later code uses the first and last records as
            // the time span, so the lines must be in time order and there must be at least one.
            var records = File.ReadAllLines(args[0]).Where(line => line.Trim().Length > 0)
                .Select(line => new KeyValuePair<DateTime, string>(DateTime.Parse(Regex.Match(line, "UtcTime=\"([^\"]+)\"").Groups[1].Value,
                    null, System.Globalization.DateTimeStyles.AdjustToUniversal), line)).ToList();
            var camera = RegisterCamera(records);
            var view = NewItem(Kind.View, "66f1a6c3-7a8e-4a4f-9a55-3b0e1f7e2c01", "View", FolderType.No);
            // The view item has no Guid of its own: it is named by the string id "0" under the
            // view's ObjectId.
            var viewItem = new Item(new FQID(Server, view.FQID.ObjectId, "0", FolderType.No, Kind.View), "View item");
            view.AddChild(viewItem);
            var window = NewItem(Kind.Window, "8d0e5c2b-1f6a-4c3e-b7d9-4e2a6f1c3b02", "Main window", FolderType.No);
            // Only the view and the window are added; the view item is reached as the view's
            // child.
            Configuration.Instance.AddItem(view);
            Configuration.Instance.AddItem(window);

            var definition = new OverlayRuleAndMetadataDefinition();
            definition.Init();
            Console.WriteLine(definition.Name + " " + definition.VersionString);
            // The background plug-ins start after the definition's Init and are closed before the
            // definition on closing.
            definition.BackgroundPlugins.ForEach(p => p.Init());

            var form = new Form { Text = definition.Name, Width = 800, Height = 600 };
            var tabs = new TabControl { Dock = DockStyle.Top, Height = 70 };
            tabs.TabPages.Add(new TabPage("Live"));
            tabs.TabPages.Add(new TabPage("Playback"));
            var toolbar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 30 };
            var host = new Panel { Dock = DockStyle.Fill };
            // Docking lays out the last control in the collection first, so the tabs take the top,
            // the toolbar goes below them and the host fills what is left.
            form.Controls.AddRange(new Control[] { host, toolbar, tabs });
            // The span runs from the first record's time to the last record's time.
            AddTimeline(tabs.TabPages[1], records.First().Key, records.Last().Key);

            // Only the definition's first view item plug-in is hosted.
            var plugin = definition.ViewItemPlugins[0];
            // A toolbar plug-in is used only if its place definition lists this plug-in's Id, and
            // each one gets a single instance bound to the view item and the window.
            var toolbarInstances = definition.ViewItemToolbarPlugins
                .Where(p => p.ViewItemToolbarPlaceDefinition.ViewItemIds.Contains(plugin.Id))
                .Select(p => p.GenerateViewItemToolbarPluginInstance()).ToList();
            foreach (var instance in toolbarInstances)
            {
                instance.Init(viewItem, window);
                var button = new Button { Image = instance.Icon, Text = instance.Title, AutoSize = true, TextImageRelation = TextImageRelation.ImageBeforeText };
                new ToolTip().SetToolTip(button, instance.Tooltip);
                // The foreach variable is fresh on each pass, so each button activates its own
                // instance.
                button.Click += (s, e) => instance.Activate();
                toolbar.Controls.Add(button);
            }

            var manager = plugin.GenerateViewItemManager();
            manager.FQID = viewItem.FQID;
            // Saved properties are read before the default camera is set, so a saved camera wins.
            // The default is applied only when none was saved, and PropertiesLoaded runs after
            // both.
            LoadProperties(manager);
            if (manager.GetProperty(ClientControl.EmbeddedCameraFQIDProperty) == null)
            {
                manager.SetProperty(ClientControl.EmbeddedCameraFQIDProperty, camera.FQID.ToXmlNode().OuterXml);
            }
            manager.PropertiesLoaded();
            // Every property change rewrites the whole file.
            manager.PropertyChangedEvent += (s, e) => SaveProperties(manager);
            var control = manager.GenerateViewItemUserControl();
            // The control starts in ClientLive, which matches the Live tab selected at start.
            control.WindowInformation = new WindowInformation { ViewAndLayoutItem = view, Window = window, Mode = Mode.ClientLive };
            control.Dock = DockStyle.Fill;
            control.ClickEvent += (s, e) => control.Selected = true;
            host.Controls.Add(control);

            tabs.SelectedIndexChanged += (s, e) =>
            {
                var mode = tabs.SelectedIndex == 0 ? Mode.ClientLive : Mode.ClientPlayback;
                // Both the environment and the control take the new mode before the message is
                // posted, so receivers read the mode that was just chosen.
                EnvironmentManager.Instance.Mode = control.WindowInformation.Mode = mode;
                EnvironmentManager.Instance.PostMessage(new Message(MessageId.System.ModeChangedIndication, mode));
            };
            // Mono leaves the other windows disabled when a modal dialog is hidden, not closed, as
            // the settings dialog is: enable the window again once no modal dialog is shown.
            Application.Idle += (s, e) =>
            {
                if (!form.Enabled && !Application.OpenForms.Cast<Form>().Any(f => f.Modal && f.Visible)) form.Enabled = true;
            };
            // The control is initialised only once the form is first shown, after it has been
            // placed in the host panel.
            form.Shown += (s, e) => control.Init();
            form.FormClosing += (s, e) =>
            {
                // Shutdown runs in reverse of setup: first the control and the toolbar instances,
                // then the properties are saved, then the background plug-ins and last the
                // definition.
                control.Close();
                toolbarInstances.ForEach(instance => instance.Close());
                SaveProperties(manager);
                definition.BackgroundPlugins.ForEach(p => p.Close());
                definition.Close();
            };
            Application.Run(form);
        }

        /// <summary>
        /// The id string is parsed as a Guid, and the parent defaults to Guid.Empty.
        /// </summary>
        static Item NewItem(Guid kind, string id, string name, FolderType folder, Guid parent = default(Guid))
        {
            return new Item(new FQID(Server, parent, new Guid(id), folder, kind), name);
        }

        /// <summary>
        /// The site with its recording server, and the camera (on MELTALIX hardware) with its
        /// metadata device; both record the file's span.
        /// </summary>
        static Item RegisterCamera(List<KeyValuePair<DateTime, string>> records)
        {
            var site = NewItem(Kind.Server, "1b6f0e4c-2d7a-4f3b-8c5e-9a1d3e5f7a03", "Site", FolderType.SystemDefined);
            site.AddChild(NewItem(Kind.Server, "2c7a1f5d-3e8b-4a4c-9d6f-0b2e4f6a8b04", "Recording server", FolderType.No));
            var hardware = NewItem(Kind.Hardware, "3d8b2a6e-4f9c-4b5d-8e7a-1c3f5a7b9c05", "MELTALIX FD9391", FolderType.No);
            hardware.Properties["Model"] = "MELTALIX FD9391";
            var cameras = NewItem(Kind.Camera, "4e9c3b7f-5a0d-4c6e-9f8b-2d4a6b8c0d06", "Cameras", FolderType.SystemDefined);
            // The camera and its metadata device both take the hardware's ObjectId as their
            // parent.
            var camera = NewItem(Kind.Camera, "5f0d4c8a-6b1e-4d7f-8a9c-3e5b7c9d1e07", "Entrance", FolderType.No, hardware.FQID.ObjectId);
            var metadata = NewItem(Kind.Metadata, "6a1e5d9b-7c2f-4e8a-9b0d-4f6c8d0e2f08", "Entrance metadata", FolderType.No, hardware.FQID.ObjectId);
            cameras.AddChild(camera);
            // The metadata device is linked only as a related item of the camera, which is how
            // MetadataItemFinder finds it.
            camera.AddRelated(metadata);
            // Only the site, the hardware and the cameras folder are added directly; the recording
            // server and the camera come in as children.
            foreach (var item in new[] { site, hardware, cameras }) Configuration.Instance.AddItem(item);
            EnvironmentManager.Instance.CurrentSite = site.FQID;

            DeviceFeeds.SetMetadata(metadata.FQID, records);
            // The camera's feed covers the same first-to-last span as the metadata, and is flagged
            // both live and recording.
            DeviceFeeds.SetCamera(camera.FQID, 320, 240, 5, records.First().Key, records.Last().Key, StatusFlags.LiveFeed | StatusFlags.Recording);
            return camera;
        }

        /// <summary>
        /// The client's playback controls: a timeline in 100 ms steps that posts the time as it
        /// moves (also while playing), and the playback commands.
        /// </summary>
        static void AddTimeline(TabPage page, DateTime begin, DateTime end)
        {
            // One tick is 100 ms, and a partial last step is dropped: a span of 12.35 s gives
            // 12350 / 100 = 123.5, truncated to 123.
            var timeline = new TrackBar { Dock = DockStyle.Fill, Minimum = 0, Maximum = (int)((end - begin).TotalMilliseconds / 100), TickStyle = TickStyle.None };
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Right, AutoSize = true };
            page.Controls.AddRange(new Control[] { timeline, buttons });
            // Turns the slider value back into a time, so value 123 is begin plus 12.3 s.
            Func<DateTime> now = () => begin.AddMilliseconds(timeline.Value * 100);
            // Dragging, timer steps and Goto all change the value, so each of them posts the
            // current time.
            timeline.ValueChanged += (s, e) => EnvironmentManager.Instance.PostMessage(new Message(MessageId.SmartClient.PlaybackCurrentTimeIndication, now()));

            // The timer and the buttons share this step: 1 plays forward, -1 plays in reverse, 0
            // holds.
            int step = 0;
            var player = new Timer { Interval = 100 };
            // The value is clamped because TrackBar throws when set outside its range; playing
            // past either end holds at that end.
            player.Tick += (s, e) => timeline.Value = Math.Max(timeline.Minimum, Math.Min(timeline.Maximum, timeline.Value + step));
            player.Start();
            foreach (var command in new[] { "Begin", "Previous", "PlayReverse", "PlayStop", "PlayForward", "Next", "End" })
            {
                var button = new Button { Text = command, AutoSize = true };
                button.Click += (s, e) =>
                {
                    // Only the three play commands change the step. Begin, Previous, Next and End
                    // leave it as it is and are only posted.
                    step = command == "PlayForward" ? 1 : command == "PlayReverse" ? -1 : command == "PlayStop" ? 0 : step;
                    EnvironmentManager.Instance.PostMessage(new Message(MessageId.SmartClient.PlaybackIndication, new PlaybackCommandData { Command = command }));
                };
                buttons.Controls.Add(button);
            }

            // The view item's Goto moves the timeline; it asks for the timeline's time.
            EnvironmentManager.Instance.RegisterReceiver((message, destination, sender) =>
            {
                // The message data must be a PlaybackCommandData, otherwise the cast throws.
                var time = ((PlaybackCommandData)message.Data).DateTime;
                // BeginInvoke runs the move on the thread that owns the timeline, whichever thread
                // delivers the message. Times outside the span are clamped, so a time 5 s before
                // begin gives 0.
                timeline.BeginInvoke((Action)(() => timeline.Value = Math.Max(0, Math.Min(timeline.Maximum, (int)((time - begin).TotalMilliseconds / 100)))));
                // The Goto command sends no reply.
                return null;
            }, new MessageIdFilter(MessageId.SmartClient.PlaybackCommand));
            // The reply is the time at the timeline's current position.
            EnvironmentManager.Instance.RegisterReceiver((message, destination, sender) => now(), new MessageIdFilter(MessageId.SmartClient.GetCurrentPlaybackTimeRequest));
        }

        static void LoadProperties(ViewItemManager manager)
        {
            // Without a file the manager keeps its properties, and the code after this sets the
            // default camera.
            if (!File.Exists(PropertiesFile)) return;
            foreach (var property in XElement.Load(PropertiesFile).Elements("Property"))
            {
                // A missing Key or Value attribute casts to null.
                manager.SetProperty((string)property.Attribute("Key"), (string)property.Attribute("Value"));
            }
        }

        static void SaveProperties(ViewItemManager manager)
        {
            // A null value is written as an empty string, so it comes back as "" on the next load.
            new XElement("Properties", manager.Properties.Select(p => new XElement("Property", new XAttribute("Key", p.Key), new XAttribute("Value", p.Value ?? ""))))
                .Save(PropertiesFile);
        }
    }
}

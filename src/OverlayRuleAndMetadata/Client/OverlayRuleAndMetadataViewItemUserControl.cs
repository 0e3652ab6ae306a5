/*
 * Shows one camera's video in a panel through a native Renderer and draws a VCA overlay of rule
 * shapes and metadata shapes on top of it. Init registers message receivers, creates the renderer
 * and the overlay, loads the saved rule, project and display settings, then opens and starts the
 * video and metadata sources for the current mode. Live frames arrive through BitmapLiveSource
 * events. Recorded frames and metadata come from two background loops that poll fetch times set by
 * the timeline's current-time message. Most renderer and native-buffer access goes through
 * wrappers that take m_lock, because frames, metadata, timers and panel paints arrive on different
 * threads.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Forms;
using VideoOS.Platform;
using VideoOS.Platform.Client;
using VideoOS.Platform.Data;
using VideoOS.Platform.Live;
using VideoOS.Platform.Messaging;
using VideoOS.Platform.Metadata;
using EnhancerLib;
using EVNORO.Utility.Drawing;
using MELTALIX.MIP.Utils.Metadata;
using Message = VideoOS.Platform.Messaging.Message;

namespace OverlayRuleAndMetadata.Client
{
    public partial class OverlayRuleAndMetadataViewItemUserControl : ViewItemUserControl
    {
        private System.ComponentModel.IContainer components;
        /// <summary>
        /// The only child control, docked to fill the view item. The renderer draws into it, its
        /// size drives the output picture, and it receives the paint and mouse events wired in
        /// InitializeComponent.
        /// </summary>
        private Panel panel;
        #region Private Fields

        /// <summary>
        /// Tokens returned by RegisterReceiver, kept so RemoveApplicationEventListeners can
        /// unregister each one it added.
        /// </summary>
        private List<Object> _messageReceivers = new List<Object>();
        private OverlayRuleAndMetadataViewItemManager _viewItemManager;
        /// <summary>
        /// Camera currently shown. UpdateTargetCam compares it with the manager's selection to
        /// detect a change, and Close writes it back to the manager.
        /// </summary>
        private Item m_targetCamera = null;
        /// <summary>
        /// Set and cleared by window state messages. While true, paint and frame handlers still
        /// copy pixels but skip Renderer_OneFrame.
        /// </summary>
        private Boolean _isWindowMinimized = false;
        /// <summary>
        /// Set to the selected camera's name in OpenVideo and passed to every m_renderer.OneFrame
        /// call.
        /// </summary>
        private string m_Info = string.Empty;
        #endregion

        #region VCAOverlay
        /// <summary>
        /// ActiveCells string seen at the previous check. The live timer handler and
        /// ClearMetadataOnPlaybackMode both compare against it to find cell motion that has not
        /// changed.
        /// </summary>
        private string m_previousActiveCell = "";

        #region Metadata

        /// <summary>
        /// Both metadata sources stay null until OpenMetadata resolves a related metadata item, and
        /// become null again after close, so the start, stop and command methods check for null
        /// first.
        /// </summary>
        private MetadataLiveReader _metadataLiveReader = null;
        private MetadataPlaybackSource _metadataPlaybackSource = null;
        /// <summary>
        /// A new token source is made on each playback start. Cancelling it ends
        /// OnMetadataPlaybackContent at its next loop check.
        /// </summary>
        private CancellationTokenSource _onMetadataPlaybackDataCancellationTokenSource;
        private Task _fetchMetadataPlaybackContent;
        /// <summary>
        /// Previous, current and next times of the last metadata shown. The polling loop skips
        /// fetching while the fetch time lies strictly inside this window.
        /// </summary>
        private PlaybackTimeInformationData _metadataPlaybackCurrentTimeInformation = null;
        /// <summary>
        /// DateTime.MinValue means no playback time is known yet, and the polling loop idles until
        /// another value arrives.
        /// </summary>
        private DateTime _metadataPlaybackFetchTime = DateTime.MinValue;
        /// <summary>
        /// Holds "Stop", "Forward" or "Reverse". Playback commands set it, and the polling loop
        /// reads it to choose how to look up metadata.
        /// </summary>
        private string _metadataPlaybackMode = "Stop";

        #endregion Metadata

        #region Renderer

        /// <summary>
        /// Holds the parsed rules, project and metadata shapes, plus the RuleChanged,
        /// MetaDataChanged and VCAOptionChanged flags that the VCAOverlay_ methods read and then
        /// clear.
        /// </summary>
        private VCAOverlay m_vcaOverlay = new VCAOverlay();
        /// <summary>
        /// Allocates, fills, copies and frees the native input and output picture buffers.
        /// </summary>
        private MManager m_mmanager = null;
        private Renderer m_renderer = null;
        /// <summary>
        /// Describes the input and output pictures and their buffers. Flags is set before each
        /// SetOption call to name which parts of it that call applies.
        /// </summary>
        private RendererOption m_rrOption;

        #endregion Renderer

        #region YUV Picture

        /// <summary>
        /// Native copy of the current frame in YV12 layout, stride*height*3/2 bytes long,
        /// registered with the renderer as the input picture buffer.
        /// </summary>
        private IntPtr m_yuvBuffer = IntPtr.Zero;
        /// <summary>
        /// Guards m_renderer, m_rrOption and both native buffers. C# locks are re-entrant, so the
        /// nested locks taken in AllocateInternalBuffers and ReloadYV12 do not deadlock.
        /// </summary>
        private readonly object m_lock = new object();
        #endregion YUV Picture

        #region Live
        private BitmapLiveSource _bitmapLiveSource = null;
        /// <summary>
        /// One bool per StatusFlags bit of the last live status event. CheckLiveStatusFlags fills
        /// it and RendererSetLiveStatusTextSafe reads it.
        /// </summary>
        private struct TLiveStatusFlags
        {
            public bool bLiveStatusNone;	// Flag for live status
            public bool bLiveStatusMotion;	// Flag for live status
            public bool bLiveStatusNotification;	// Flag for live status
            public bool bLiveStatusOffline;	// Flag for live status
            public bool bLiveStatusRec;		// Flag for live status
            public bool bLiveStatusLiveFeed;	// Flag for live status
            public bool bLiveStatusClientLive;  // Flag for live status
            public bool bLiveStatusDBFail;		// Flag for live status
            public bool bLiveStatusDiskFull;	// Flag for live status
        }
        /// <summary>
        /// Starts with only None set, so in live mode the status text reads "Live" before any
        /// status event arrives.
        /// </summary>
        private TLiveStatusFlags m_tLiveStatus = new TLiveStatusFlags() { bLiveStatusNone = true };
        #endregion Live

        #region Playback
        private BitmapVideoSource _bitmapVideoSource = null;
        /// <summary>
        /// Mirrors the metadata playback fields: the loop task and its token source, the time
        /// window of the last frame shown, the fetch time, where MinValue means idle, and the mode
        /// string.
        /// </summary>
        private Task _fetchPlaybackContent;
        private CancellationTokenSource _onVideoPlaybackDataCancellationTokenSource;
        private PlaybackTimeInformationData _videoPlaybackCurrentTimeInformation = null;
        private DateTime _videoPlaybackFetchTime = DateTime.MinValue;
        private string _videoPlaybackMode = "Stop";
        #endregion Playback

        private delegate void FnRendererOneFrame();
        /// <summary>
        /// Fires every 1500 ms while live video is started. AutoReset is set to true on start, and
        /// its Elapsed handler runs on a thread-pool thread.
        /// </summary>
        private System.Timers.Timer m_metadataClearTimer = new System.Timers.Timer(1500);
        /// <summary>
        /// Playback time at which ActiveCells last changed. The default DateTime value means no
        /// time has been recorded yet.
        /// </summary>
        private DateTime m_previousActiveCellDataTime = new DateTime();
        #endregion VCAOverlay

        /// <summary>
        /// Only stores the manager and builds the controls. Listeners, renderer and sources are
        /// created later, in Init.
        /// </summary>
        public OverlayRuleAndMetadataViewItemUserControl(OverlayRuleAndMetadataViewItemManager viewItemManager)
        {
            _viewItemManager = viewItemManager;
            InitializeComponent();
        }

        #region Private Methods

        /// <summary>
		/// This method shall add all application event subscriptions that view item plugin is depending upon.
		/// Typically this includes messages subscriptions and item subscriptions. 
		/// </summary>
		/// <remarks>
		/// The complement method RemoveApplicationEventListeners() shall remove all subscriptions. Additional
		/// subscriptions can be added whenever else needed.
		/// </remarks>
		private void SetUpApplicationEventListeners()
        {
            // Having an item selected and configuration items changed is a common reason to update video, metadata etc. from new item
            _viewItemManager.PropertyChangedEvent += new EventHandler(ViewItemManagerPropertyChangedEvent);

            // Listen to theme changes
            _messageReceivers.Add(EnvironmentManager.Instance.RegisterReceiver(ThemeChangedIndicationHandler, new MessageIdFilter(MessageId.SmartClient.ThemeChangedIndication)));

            // Current mode indication
            _messageReceivers.Add(EnvironmentManager.Instance.RegisterReceiver(OnModeChangedIndication, new MessageIdFilter(MessageId.System.ModeChangedIndication)));
            // Playback commands go to both the video handler and the metadata handler, but only
            // while this item is selected.
            _messageReceivers.Add(EnvironmentManager.Instance.RegisterReceiver(OnPlaybackIndication, new MessageIdFilter(MessageId.SmartClient.PlaybackIndication)));
            // The timeline's current time becomes the fetch time of both polling loops.
            _messageReceivers.Add(EnvironmentManager.Instance.RegisterReceiver(OnPlaybackCurrentTimeIndication, new MessageIdFilter(MessageId.SmartClient.PlaybackCurrentTimeIndication)));

            // Display settings sent by the toolbar plugin. The handler filters them by view item
            // and window.
            _messageReceivers.Add(EnvironmentManager.Instance.RegisterReceiver(OnVCADisplaySettingsChanged, new MessageIdFilter(OverlayRuleAndMetadataDefinition.VCADisplaySettingsChanged)));

            // Tracks minimize and restore so that drawing can be skipped while minimized.
            _messageReceivers.Add(EnvironmentManager.Instance.RegisterReceiver(OnWindowStateChangedIndication, new MessageIdFilter(MessageId.SmartClient.WindowStateChangedIndication)));
        }

        /// <summary>
        /// This method shall remove all application event subscriptions that view item plugin is depending upon.
        /// Typically this includes messages subscriptions and item subscriptions.
        /// </summary>
        /// <remarks>
        /// The complement method SetUpApplicationEventListeners() shall add all subscriptions like this:
        /// EnvironmentManager.Instance.RegisterReceiver(<instance method sink that receives the message>, Message filter (typically new MessageIdFilter(<some MessageId.x> )));
        /// </remarks>
        private void RemoveApplicationEventListeners()
        {
            // Remove all your own subscriptions
            foreach (Object obj in _messageReceivers)
            {
                // Each token from SetUpApplicationEventListeners is unregistered.
                EnvironmentManager.Instance.UnRegisterReceiver(obj);
            }

            // Remove event/message subscription
            _viewItemManager.PropertyChangedEvent -= new EventHandler(ViewItemManagerPropertyChangedEvent);
        }

        /// <summary>
        /// This method shall build the client user interface of the view item plugin
        /// </summary>
        /// <remarks>
        /// Typically this method shall just be a combination of calls to item types, you
        /// can design your own user interface if you like too.
        /// </remarks>
        public override async void Init()
        {
            // Listeners are set up first. The renderer is created before the overlay state and
            // saved properties are loaded, because loading pushes shapes to the renderer. Video is
            // opened before metadata.
            SetUpApplicationEventListeners();

            // rendering
            Renderer_Initial(panel);

            // VCA processing
            VCAOverlay_Initial();
            LoadViewItemMgrParameters();

            // Init is async void, so the caller regains control at the first await that does not
            // complete at once, and the sources may still be opening after Init returns.
            await OpenVideo(EnvironmentManager.Instance.Mode);
            await OpenMetadata(EnvironmentManager.Instance.Mode);
        }

        /// <summary>
		/// Close is called when the plugin is to be closed, stopped playback,
		/// closed connections, disposed resources etc.
		/// </summary>
		public override void Close()
        {
            // Sources are stopped and closed before the overlay and the renderer are released,
            // because their callbacks draw through the renderer. Saved properties are written
            // before the overlay is reset.
            CloseMetadata();
            CloseVideo();
            SaveViewItemMgrParameters();
            VCAOverlay_Release();
            Renderer_Release();
            RemoveApplicationEventListeners();
        }

        /// <summary>
        /// Retrieve some initial data
        /// </summary>
        private void LoadViewItemMgrParameters()
        {
            // Load the default camera id when component is created.
            m_targetCamera = _viewItemManager.SelectedCamera;

            // Parses the stored XML and option string into the overlay and pushes the result into
            // the renderer.
            LoadViewItemManagerVCAProperties();

            // Posts this item's current display settings so the toolbar plugin can show them.
            SendMessageToToolbarPlugin();
            // Sends a driver command to the selected camera, or does nothing if none is selected.
            EnableMilestoneProtocol();
        }

        /// <summary>
        /// Save some initial data
        /// </summary>
        private void SaveViewItemMgrParameters()
        {
            // Save the current camera id when component is close.
            _viewItemManager.SelectedCamera = m_targetCamera;

            // Stores the overlay's rule XML, project XML and option string, so
            // LoadViewItemManagerVCAProperties can restore them on the next Init.
            SaveViewItemManagerVCAProperties();
        }

        /// <summary>
        /// Posts ShowVCADisplaySettings with Enable true. This view item is found among the view's
        /// children by parsing the manager's ObjectIdString as an index; for example "2" picks the
        /// third child. A non-numeric id makes Int32.Parse throw.
        /// </summary>
        private void SendMessageToShowToolbarPlugin()
        {
            // this view item in its view
            Item viewItemInstance = ((Item)WindowInformation.ViewAndLayoutItem).GetChildren()[Int32.Parse(_viewItemManager.FQID.ObjectIdString)];

            Message message = new Message(OverlayRuleAndMetadataDefinition.ShowVCADisplaySettings);
            message.Data = new OverlayRuleAndMetadataDefinition.ShowVCASettingsMessageData()
            {
                Enable = true,
                ViewItemInstanceFQID = viewItemInstance.FQID,
                WindowFQID = WindowInformation.Window.FQID
            };

            EnvironmentManager.Instance.PostMessage(message);
        }

        /// <summary>
        /// A left click fires the click event. A right click first asks the toolbar plugin to show
        /// its settings, then raises RightClickEvent. Other buttons are ignored.
        /// </summary>
        private void ViewItemUserControlMouseClick(object sender, MouseEventArgs e)
        {
            if (e.Button == System.Windows.Forms.MouseButtons.Left)
            {
                FireClickEvent();
                return;
            }
            if (e.Button == System.Windows.Forms.MouseButtons.Right)
            {
                SendMessageToShowToolbarPlugin();
                FireRightClickEvent(e);
                return;
            }
        }

        /// <summary>
        /// Only a left double click is forwarded. Other buttons are ignored.
        /// </summary>
        private void ViewItemUserControlMouseDoubleClick(object sender, MouseEventArgs e)
        {
            if (e.Button == System.Windows.Forms.MouseButtons.Left)
            {
                FireDoubleClickEvent();
                return;
            }
        }
        public event EventHandler RightClickEvent;
        /// <summary>
        /// Raises RightClickEvent with the MouseEventArgs of the click as its EventArgs.
        /// </summary>
        protected virtual void FireRightClickEvent(EventArgs e)
        {
            if (RightClickEvent != null)
            {
                RightClickEvent(this, e);
            }
        }

        /// <summary>
        /// This method runs asynchronously.
        /// </summary>
        private async void ViewItemManagerPropertyChangedEvent(object sender, EventArgs e)
        {
            // Time synchronisation is sent only in ClientSetup, and only when the selected camera
            // resolves in the configuration to an item with the same guids.
            if ((EnvironmentManager.Instance.Mode == Mode.ClientSetup) && (_viewItemManager.SelectedCamera != null) && (VideoOS.Platform.Configuration.Instance.GetItem(_viewItemManager.SelectedCamera.FQID)?.FQID.EqualGuids(_viewItemManager.SelectedCamera.FQID) == true))
            {
                if (_viewItemManager.IsSetRecordingServerAsNTPServerChanged)
                {
                    // Enabling sends an update interval of 3600 and disabling sends 0. The changed
                    // flag is then cleared, so later property changes do not send the command
                    // again.
                    EnableTimeSynchronization(_viewItemManager.SetRecordingServerAsNTPServer ? 3600 : 0);
                    _viewItemManager.IsSetRecordingServerAsNTPServerChanged = false;
                }
            }

            // The overlay state is reset and the sources are reopened only when a different camera
            // has been selected.
            Boolean bUpdateCamRet = UpdateTargetCam();
            // True only when a selection exists and differs from the camera already shown.
            // Otherwise the sources keep running untouched.
            if (bUpdateCamRet)
            {
                // The two update calls that follow push to the renderer only what the overlay's
                // change flags report as changed after the reset.
                VCAOverlay_ResetParameters();

                VCAOverlay_UpdateShapesToRenderer();
                VCAOverlay_UpdateVCAOptionToRenderer();

                SendMessageToToolbarPlugin();
                EnableMilestoneProtocol();
                // Closes both sources, then opens video and metadata on the new camera in the
                // current mode.
                await ReopenVideoAndMetadataSources(EnvironmentManager.Instance.Mode);
            }
        }

        /// <summary>
        /// Returns true and adopts the selection only when one exists and it differs from
        /// m_targetCamera under Item's != operator. A null selection keeps the current camera and
        /// returns false.
        /// </summary>
        private bool UpdateTargetCam()
        {
            bool bRetVal = false;
            if (_viewItemManager.SelectedCamera == null)
            {
                return bRetVal;
            }

            if ((m_targetCamera == null) || (m_targetCamera != _viewItemManager.SelectedCamera))
            {
                m_targetCamera = _viewItemManager.SelectedCamera;
                bRetVal = true;
            }
            return bRetVal;
        }

        /// <summary>
        /// Posts SetVCADisplaySettings with the panel, the overlay's display dictionary and the
        /// view item and window FQIDs, so the receiver can tell which item the settings belong to.
        /// </summary>
        private void SendMessageToToolbarPlugin()
        {
            // this view item in its view
            Item viewItemInstance = ((Item)WindowInformation.ViewAndLayoutItem).GetChildren()[Int32.Parse(_viewItemManager.FQID.ObjectIdString)];

            Dictionary<string, bool> settings = VCAOverlay_GetVCADisplayDict();
            Message message = new Message(OverlayRuleAndMetadataDefinition.SetVCADisplaySettings);
            message.Data = new OverlayRuleAndMetadataDefinition.VCASettingsMessageData()
            {
                UserControlPanel = panel,
                Settings = settings,
                ViewItemInstanceFQID = viewItemInstance.FQID,
                WindowFQID = WindowInformation.Window.FQID
            };

            EnvironmentManager.Instance.PostMessage(message);
        }

        /// <summary>
        /// Applies settings only when they are addressed to this view item and this window. A null
        /// FQID in either field matches any item or window. The dictionary becomes the overlay
        /// option, the option is pushed, and a frame is redrawn.
        /// </summary>
        private object OnVCADisplaySettingsChanged(Message message, FQID destination, FQID source)
        {
            Item viewItemInstance = ((Item)WindowInformation.ViewAndLayoutItem).GetChildren()[Int32.Parse(_viewItemManager.FQID.ObjectIdString)];

            OverlayRuleAndMetadataDefinition.VCASettingsMessageData messageData = message.Data as OverlayRuleAndMetadataDefinition.VCASettingsMessageData;
            if (messageData != null)
            {
                if (messageData.ViewItemInstanceFQID == null || messageData.ViewItemInstanceFQID.Equals(viewItemInstance.FQID))
                {
                    if (messageData.WindowFQID == null || messageData.WindowFQID.Equals(WindowInformation.Window.FQID))
                    {
                        VCAOverlay_SetVCADisplayDict(messageData.Settings);
                        VCAOverlay_UpdateVCAOptionToRenderer();
                        Renderer_OneFrame();
                    }
                }
            }

            return null;
        }

        private object ThemeChangedIndicationHandler(Message message, FQID destination, FQID source)
        {
            // Assigns Selected its own value, so the base setter runs again after a theme change.
            Selected = Selected;
            return null;
        }

        /// <summary>
        /// Stops both sources, then restarts video and metadata in the new mode. Metadata shapes
        /// are cleared when entering playback or setup, so live shapes are not left on screen.
        /// </summary>
        private async Task<object> OnModeChangedIndication(Message message, FQID destination, FQID source)
        {
            Mode mode = (Mode)message.Data;

            StopMetadata();
            StopVideo();

            if (mode == Mode.ClientPlayback || mode == Mode.ClientSetup)
            {
                VCAOverlay_ClearMetadataShapes();
                VCAOverlay_UpdateShapesToRenderer();
            }

            // StartVideo starts live video in every mode except ClientPlayback, while
            // StartMetadata starts nothing in ClientSetup.
            await StartVideo(mode);
            await StartMetadata(mode);

            return null;
        }

        /// <summary>
        /// Closes video before metadata, then opens video before metadata, each in the given mode.
        /// </summary>
        private async Task ReopenVideoAndMetadataSources(Mode mode)
        {
            CloseVideo();
            CloseMetadata();

            await OpenVideo(mode);
            await OpenMetadata(mode);
        }

        /// <summary>
        /// Only the selected view item reacts to playback commands. Each command goes to video
        /// first, then to metadata.
        /// </summary>
        private object OnPlaybackIndication(Message message, FQID dest, FQID sender)
        {
            if (Selected == true)
            {
                PlaybackCommandData playbackCommandData = message.Data as PlaybackCommandData;
                if (playbackCommandData != null)
                {
                    OnVideoPlaybackContent(playbackCommandData);
                    OnMetadataPlaybackContent(playbackCommandData);
                }
            }
            return null;
        }

        private object OnPlaybackCurrentTimeIndication(Message message, FQID dest, FQID sender)
        {
            // Both loops poll these fields, so the next iteration of each fetches at the new time
            // unless it falls inside the window of the data already shown.
            _videoPlaybackFetchTime = (DateTime)message.Data;
            _metadataPlaybackFetchTime = (DateTime)message.Data;
            return null;
        }

        private object OnWindowStateChangedIndication(Message message, FQID destination, FQID source)
        {
            // Only the three known state strings change the flag. Any other data leaves it as it
            // is.
            string senderData = message.Data as string;
            if (senderData != null)
            {
                switch (senderData)
                {
                    case "MinimizeWindow":
                        _isWindowMinimized = true;
                        break;
                    case "MaximizeWindow":
                    case "RestoreWindow":
                        _isWindowMinimized = false;
                        break;
                    default:
                        break;
                }
            }

            return null;
        }
        #endregion Private Methods

        #region Public Properties

        /// <summary>
        /// It is called to determine if Maximize button is going to appear in the title bar
        /// </summary>
        /// 
        public override bool Maximizable
        {
            // Always true, so the Maximize button is offered.
            get
            {
                return true;
            }
        }

        /// <summary>
        /// It is called to determine if this view item allows content to come in
        /// </summary>
        /// 
        public override bool Selectable
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Only forwards to the base property. ThemeChangedIndicationHandler relies on the setter
        /// running again.
        /// </summary>
        public override bool Selected
        {
            get
            {
                return base.Selected;
            }
            set
            {
                base.Selected = value;
            }
        }

        #endregion Public Properties

        #region VCAOverlay

        #region Window

        private void OnPanelSizeChanged(object sender, EventArgs e)
        {
            // Recomputes the output picture for the new panel size, then invalidates the panel so
            // that OnPanelPaint draws at that size.
            Renderer_SetOutputOptions(panel);

            panel.Invalidate();
        }

        private void OnPanelPaint(object sender, PaintEventArgs e)
        {
            // Repaints from the buffers already held, unless the window is minimized.
            if (_isWindowMinimized == false)
            {
                Renderer_OneFrame();
            }
        }
        #endregion Window

        protected override void Dispose(bool disposing)
        {
            // Releases only the designer container. The renderer, the overlay library and the
            // sources are released in Close.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.panel = new System.Windows.Forms.Panel();
            this.SuspendLayout();
            // 
            // panel
            // 
            this.panel.BackColor = System.Drawing.Color.Black;
            this.panel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panel.Location = new System.Drawing.Point(0, 0);
            this.panel.Name = "panel";
            this.panel.Size = new System.Drawing.Size(150, 150);
            this.panel.TabIndex = 0;
            this.panel.SizeChanged += new System.EventHandler(OnPanelSizeChanged);
            this.panel.Paint += new System.Windows.Forms.PaintEventHandler(OnPanelPaint);
            // 
            // Handle the mouse click event.
            //
            this.panel.MouseClick += new MouseEventHandler(ViewItemUserControlMouseClick);
            //
            // Handle the mouse double click event.
            //
            this.panel.MouseDoubleClick += new MouseEventHandler(ViewItemUserControlMouseDoubleClick);
            // 
            // OverlayRuleAndMetadataViewItemUserControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.panel);
            this.Name = "OverlayRuleAndMetadataViewItemUserControl";
            this.ResumeLayout(false);
        }
        #endregion
        #endregion VCAOverlay

        // IP Camera-Follow Milestone Protocol
        private void EnableMilestoneProtocol()
        {
            // Posts a driver command with parameter "true" to the selected camera. With no
            // selection nothing is sent, and an exception from posting is caught and dropped.
            if (_viewItemManager.SelectedCamera != null)
            {
                try
                {
                    var data = new VideoOS.Platform.Messaging.DriverCommandData
                    {
                        Command = "POST:VCA/Config/Protocol/milestone",
                        Parameter = "true",
                    };

                    VideoOS.Platform.EnvironmentManager.Instance.PostMessage(
                        new VideoOS.Platform.Messaging.Message("Control.DriverCommand", data),
                        _viewItemManager.SelectedCamera.FQID);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Resolves the hostname and returns the first address that is neither the IPv4 nor the
        /// IPv6 loopback. If resolution throws, or only loopback addresses come back, the hostname
        /// itself is returned.
        /// </summary>
        private string GetIPAddress(string hostname)
        {
            string ipaddress = hostname;
            try
            {
                foreach (var item in Dns.GetHostEntry(hostname).AddressList)
                {
                    if (item.ToString() != "127.0.0.1" && item.ToString() != "::1")
                    {
                        ipaddress = item.ToString();
                        break;
                    }
                }
            }
            catch (Exception)
            {
            }
            return ipaddress;
        }

        // Synchronize recording server clock with camera clock
        private void EnableTimeSynchronization(int updatingInterval)
        {
            // Uses the hostname of the recording server the camera's FQID points to. It returns
            // early when the name is empty or is a loopback name or address, so no command is sent
            // in those cases.
            if (_viewItemManager.SelectedCamera != null)
            {
                var hostname = _viewItemManager.SelectedCamera.FQID.ServerId.ServerHostname;
                if (string.IsNullOrEmpty(hostname))
                    return;
                if (hostname.Equals("localhost", StringComparison.OrdinalIgnoreCase) || hostname == "127.0.0.1" || hostname == "::1")
                    return;

                
                string ipAddress = GetIPAddress(hostname);
                // With an interval of 3600 the parameter becomes "system_ntp=<resolved
                // address>&&system_updateinterval=3600"; an interval of 0 ends it with "=0".
                string parameter = $"system_ntp={ipAddress}&&system_updateinterval={updatingInterval}";

                try
                {
                    var data = new VideoOS.Platform.Messaging.DriverCommandData
                    {
                        Command = "POST:cgi-bin/admin/setparam.cgi",
                        Parameter = parameter,
                    };

                    VideoOS.Platform.EnvironmentManager.Instance.PostMessage(
                        new VideoOS.Platform.Messaging.Message("Control.DriverCommand", data),
                        _viewItemManager.SelectedCamera.FQID);
                }
                catch (Exception)
                {
                }
            }
        }

        #region VCA
        // save VCA properties in plugin
        private void SaveProperty_VCADisplayOption()
        {
            // Writes only the display option string back to the manager.
            _viewItemManager.VCADisplayOption = m_vcaOverlay.ConvertVCAOptionToString();
        }

        private void SaveViewItemManagerVCAProperties()
        {
            _viewItemManager.VCARuleXml = m_vcaOverlay.VCARuleXml;
            _viewItemManager.VCAProjectXml = m_vcaOverlay.VCAProjectXml;
            _viewItemManager.VCADisplayOption = m_vcaOverlay.ConvertVCAOptionToString();
        }

        private void LoadViewItemManagerVCAProperties()
        {
            // Loads rules, then project, then the option string, and only after all three pushes
            // shapes and options, so the renderer receives a consistent set.
            m_vcaOverlay.ParseVCARuleXML(_viewItemManager.VCARuleXml);
            m_vcaOverlay.ParseVCAProjectXML(_viewItemManager.VCAProjectXml);
            m_vcaOverlay.ConvertStringToVCAOption(_viewItemManager.VCADisplayOption);

            VCAOverlay_UpdateShapesToRenderer();
            VCAOverlay_UpdateVCAOptionToRenderer();
        }
        #endregion VCA

        #region Metadata
        /// <summary>
        /// Nothing is opened unless the manager's related metadata resolves in the configuration.
        /// The playback source is then opened before the live reader, each on a thread-pool thread,
        /// and the one that fits the mode is started.
        /// </summary>
        private async Task OpenMetadata(Mode mode)
        {
            if (_viewItemManager.RelatedMetadata != null)
            {
                Item metadata = VideoOS.Platform.Configuration.Instance.GetItem(_viewItemManager.RelatedMetadata.FQID);
                if (metadata != null)
                {
                    await Task.Run(() => {
                        OpenMetadataPlayback(metadata);
                    });

                    await Task.Run(() => {
                        OpenMetadataLive(metadata);
                    });

                    await StartMetadata(mode);
                }
            }
        }

        /// <summary>
        /// On failure the field is set to null, so later start calls and command handlers skip
        /// playback metadata.
        /// </summary>
        private void OpenMetadataPlayback(Item metadata)
        {
            try
            {
                _metadataPlaybackSource = new MetadataPlaybackSource(metadata);
                _metadataPlaybackSource.Init();
            }
            catch (Exception)
            {
                _metadataPlaybackSource = null;
            }
        }

        private void OpenMetadataLive(Item metadata)
        {
            try
            {
                _metadataLiveReader = new MetadataLiveReader();
                _metadataLiveReader.Open(metadata);
                // The handler is attached after Open succeeds, and CloseMetadataLive removes it.
                _metadataLiveReader.PluginFrameMetadataEvent += MetadataLiveReader_PluginFrameMetadataEvent;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Starts the playback loop in ClientPlayback and the live reader in ClientLive; in any
        /// other mode it starts nothing. It returns false only if starting threw.
        /// ConfigureAwait(false) lets the caller continue off the UI thread.
        /// </summary>
        private async Task<bool> StartMetadata(Mode mode)
        {
            bool isStarted = true;
            await Task.Run(() => {
                try
                {
                    if (mode == Mode.ClientPlayback)
                    {
                        StartMetadataPlayback();
                    }
                    else if (mode == Mode.ClientLive)
                    {
                        StartMetadataLive();
                    }
                }
                catch (Exception)
                {
                    isStarted = false;
                }
            }).ConfigureAwait(false);
            return isStarted;
        }

        private void StartMetadataPlayback()
        {
            if (_metadataPlaybackSource != null)
            {
                // The loop starts before the fetch time is set. Until
                // UpdateMetadataPlaybackTimeLine or the timeline message sets a time, it idles at
                // MinValue.
                _onMetadataPlaybackDataCancellationTokenSource = new CancellationTokenSource();
                _fetchMetadataPlaybackContent = Task.Run(() =>
                {
                    OnMetadataPlaybackContent(_onMetadataPlaybackDataCancellationTokenSource.Token);
                });
                UpdateMetadataPlaybackTimeLine();
            }
        }

        private void StartMetadataLive()
        {
            if (_metadataLiveReader != null)
            {
                // Live metadata then arrives through MetadataLiveReader_PluginFrameMetadataEvent.
                _metadataLiveReader.Start();
            }
        }

        // Update timeline to playback mode
        private void UpdateMetadataPlaybackTimeLine()
        {
            // Set fetch time by timeline current time.
            if (_metadataPlaybackFetchTime == DateTime.MinValue)
            {
                // Runs only if no timeline time has arrived yet. It uses the time of the last
                // recorded metadata, or the current UTC time when there is none.
                MetadataPlaybackData end = _metadataPlaybackSource.GetEnd();
                if (end != null)
                {
                    _metadataPlaybackFetchTime = end.DateTime;
                }
                else
                {
                    _metadataPlaybackFetchTime = DateTime.UtcNow;
                }
            }
        }

        private void StopMetadata()
        {
            try
            {
                // Both playback and live are stopped, because the caller may be leaving either
                // mode.
                StopMetadataPlayback();
                StopMetadataLive();
            }
            catch (Exception)
            {
            }
        }

        private void StopMetadataPlayback()
        {
            // Stop fetch playback metadata content
            _metadataPlaybackFetchTime = DateTime.MinValue;
            // Resetting the fetch time, the time window and the mode makes a later start begin
            // idle and fetch fresh data instead of reusing the old window.
            _metadataPlaybackCurrentTimeInformation = null;
            _metadataPlaybackMode = "Stop";

            if (_onMetadataPlaybackDataCancellationTokenSource != null)
            {
                // Cancel only sets the token. The loop exits at its next check, after finishing
                // any fetch in progress, and the task is not awaited.
                _onMetadataPlaybackDataCancellationTokenSource.Cancel();
            }
        }

        private void StopMetadataLive()
        {
            if (_metadataLiveReader != null)
            {
                _metadataLiveReader.Stop();
            }
        }

        private void CloseMetadata()
        {
            // Stopping first cancels the loop and stops the live reader before their sources are
            // closed and set to null.
            StopMetadata();
            CloseMetadataPlayback();
            CloseMetadataLive();
        }

        private void CloseMetadataPlayback()
        {
            if (_metadataPlaybackSource != null)
            {
                _metadataPlaybackSource.Close();
                _metadataPlaybackSource = null;
            }
        }

        private void CloseMetadataLive()
        {
            if (_metadataLiveReader != null)
            {
                _metadataLiveReader.Close();
                // The handler is removed after Close, and the field is then set to null so that
                // start and stop skip the reader.
                _metadataLiveReader.PluginFrameMetadataEvent -= MetadataLiveReader_PluginFrameMetadataEvent;
                _metadataLiveReader = null;
            }
        }

        /// <summary>
        /// Extracts the XML text of a recorded metadata packet and passes it to the overlay. A null
        /// content is ignored, and exceptions during parsing or drawing are caught here.
        /// </summary>
        private void OnMetadata(MetadataContent content)
        {
            try
            {
                if (content != null)
                {
                    string xml = content.GetMetadataString();
                    VCAOverlay_ProcessMetadataString(xml);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Runs on the reader's thread for every live packet. Packets with a null item or null XML
        /// are dropped.
        /// </summary>
        private void MetadataLiveReader_PluginFrameMetadataEvent(Item item, string xml)
        {
            if ((item != null) && (xml != null))
            {
                VCAOverlay_ProcessMetadataString(xml);
            }
        }

        private void OnMetadataPlaybackData(MetadataPlaybackData metadataPlaybackData)
        {
            Item metadata = VideoOS.Platform.Configuration.Instance.GetItem(_viewItemManager.RelatedMetadata.FQID);
            // When the packet has no previous or next time, the window becomes T-1 ms to T+1 ms
            // around its time T, so any fetch time more than a millisecond away fetches again.
            _metadataPlaybackCurrentTimeInformation = new PlaybackTimeInformationData()
            {
                Item = metadata.FQID,
                PreviousTime = metadataPlaybackData.PreviousDateTime ?? metadataPlaybackData.DateTime.AddMilliseconds(-1),
                CurrentTime = metadataPlaybackData.DateTime,
                NextTime = metadataPlaybackData.NextDateTime ?? metadataPlaybackData.DateTime.AddMilliseconds(1),
            };

            OnMetadata(metadataPlaybackData.Content);
        }

        /// <summary>
        /// Runs on a thread-pool thread until cancelled. It reads the shared fetch time, mode and
        /// source without m_lock, and draws through the locked renderer wrappers.
        /// </summary>
        private void OnMetadataPlaybackContent(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                // A local fetch time is converted to UTC. UTC and unspecified kinds are used as
                // they are.
                DateTime fetchTime = _metadataPlaybackFetchTime.Kind == DateTimeKind.Local ? _metadataPlaybackFetchTime.ToUniversalTime() : _metadataPlaybackFetchTime;
                if (fetchTime != DateTime.MinValue && _metadataPlaybackSource != null)
                {
                    // Fetch new data only when outside the window of the previous data
                    if (!(_metadataPlaybackCurrentTimeInformation != null && (fetchTime < _metadataPlaybackCurrentTimeInformation.NextTime && fetchTime > _metadataPlaybackCurrentTimeInformation.PreviousTime)))
                    {
                        try
                        {
                            // While stopped, the source is repositioned at the fetch time with
                            // direction "Reverse" before each lookup.
                            if (_metadataPlaybackMode == "Stop")
                            {
                                _metadataPlaybackSource.GoTo(fetchTime, "Reverse");
                            }
                            MetadataPlaybackData metadataPlaybackData = _metadataPlaybackSource.GetAtOrBefore(fetchTime);
                            // Going forward, a packet earlier than the fetch time is replaced by
                            // Get(fetchTime). For example, with a fetch time T and a packet at
                            // T-200 ms, Get(T) is asked for instead.
                            if (_metadataPlaybackMode == "Forward")
                            {
                                if (metadataPlaybackData != null && metadataPlaybackData.DateTime < fetchTime)
                                {
                                    metadataPlaybackData = _metadataPlaybackSource.Get(fetchTime);
                                }
                            }
                            else if (_metadataPlaybackMode == "Reverse")
                            {
                                // Going in reverse, GetPrevious is called until the packet is no
                                // later than the fetch time, or until none is left.
                                while (metadataPlaybackData != null && metadataPlaybackData.DateTime > fetchTime)
                                {
                                    metadataPlaybackData = _metadataPlaybackSource.GetPrevious();
                                }
                            }
                            if (metadataPlaybackData != null)
                            {
                                OnMetadataPlaybackData(metadataPlaybackData);
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
                // Polls every 5 ms; the video loop uses 10 ms.
                System.Threading.Thread.Sleep(5);
            }
        }

        /// <summary>
        /// Navigation commands only move the metadata source and discard what it returns. Play
        /// commands only set the mode, and the polling loop does the fetching. Unknown commands are
        /// ignored.
        /// </summary>
        private void OnMetadataPlaybackContent(PlaybackCommandData command)
        {
            if (_metadataPlaybackSource == null)
            {
                return;
            }

            try
            {
                switch (command.Command)
                {
                    case "Begin":
                        _metadataPlaybackSource.GetBegin();
                        break;
                    case "End":
                        _metadataPlaybackSource.GetEnd();
                        break;
                    case "Previous":
                        _metadataPlaybackSource.GetPrevious();
                        break;
                    case "Next":
                        _metadataPlaybackSource.GetNext();
                        break;
                    case "PreviousSequence":
                        _metadataPlaybackSource.GetPreviousSequence();
                        break;
                    case "NextSequence":
                        _metadataPlaybackSource.GetNextSequence();
                        break;
                    case "PlayForward":
                    case "Play":
                        _metadataPlaybackMode = "Forward";
                        break;
                    case "PlayReverse":
                        _metadataPlaybackMode = "Reverse";
                        break;
                    case "PlayStop":
                        _metadataPlaybackMode = "Stop";
                        // On stop the source is moved to the time of the video frame last shown,
                        // so metadata lines up with the picture. If no frame has been shown, no
                        // GoTo happens.
                        DateTime playbackTime = _videoPlaybackCurrentTimeInformation != null ? _videoPlaybackCurrentTimeInformation.CurrentTime : DateTime.MinValue;
                        if (playbackTime != DateTime.MinValue)
                        {
                            DateTime fetchTime = playbackTime.Kind == DateTimeKind.Local ? playbackTime.ToUniversalTime() : playbackTime;
                            _metadataPlaybackSource.GoTo(fetchTime, "Reverse");
                        }
                        break;
                }
            }
            catch (Exception)
            {
            }
        }
        #endregion Metadata

        #region Renderer
        private void VCAOverlay_Initial()
        {
            // Installs the overlay's repaint callback and a new LibvcaWrapper before any XML is
            // parsed into the overlay.
            m_vcaOverlay.RepaintFunction = new EventHandler(VCAOverlay_RepaintVCADataOnTimeout);
            m_vcaOverlay.Libvca = new LibvcaWrapper();
        }

        private void VCAOverlay_Release()
        {
            // Resets the overlay, detaches the callback, then disposes the wrapper and sets it to
            // null.
            m_vcaOverlay.ResetParameters();
            m_vcaOverlay.RepaintFunction = null;
            m_vcaOverlay.Libvca.Dispose();
            m_vcaOverlay.Libvca = null;
        }

        private void VCAOverlay_ResetParameters()
        {
            m_vcaOverlay.ResetParameters();
        }

        private void VCAOverlay_ClearMetadataShapes()
        {
            m_vcaOverlay.ClearMetadataShapes();
        }

        private void VCAOverlay_SetVCADisplayDict(Dictionary<string, Boolean> settings)
        {
            // Turns the toolbar's name-to-bool dictionary into the overlay's option.
            // VCAOverlay_UpdateVCAOptionToRenderer pushes it only if VCAOptionChanged is then set.
            m_vcaOverlay.ConvertDictToVCAOption(settings);
        }

        private Dictionary<string, Boolean> VCAOverlay_GetVCADisplayDict()
        {
            return m_vcaOverlay.ConvertVCAOptionToDict();
        }

        private void VCAOverlay_ProcessMetadataString(string xml)
        {
            // Called from the live reader's thread and from the playback loop. A frame is drawn
            // only when the XML parsed and the update pushed new shapes.
            if (m_vcaOverlay.ParseMetadataXML(xml))
            {
                if (VCAOverlay_UpdateShapesToRenderer())
                {
                    Renderer_OneFrame();
                }
            }
        }

        private void VCAOverlay_UpdateVCAOptionToRenderer()
        {
            // When the option changed, all seven shape kinds are sent again after it, so the
            // renderer redraws every shape under the new option. The flag is then cleared and the
            // bitmap rebuilt.
            if (m_vcaOverlay.VCAOptionChanged == true)
            {
                // Setup VCA Option at first.
                RendererSetVCAOptionSafe(m_vcaOverlay.VCAOption);

                RendererSetVCALineDetectionSafe(m_vcaOverlay.LineDetectionShapes);
                RendererSetVCAFieldDetectionSafe(m_vcaOverlay.FieldDetectionShapes);
                RendererSetVCAExclusiveAreaSafe(m_vcaOverlay.ExclusiveAreaShapes);

                RendererSetVCABoundingBox3DSafe(m_vcaOverlay.BoundingBox3DShapes);
                RendererSetVCAFaceSafe(m_vcaOverlay.FaceShapes);
                RendererSetVCAVehicleSafe(m_vcaOverlay.VehicleShapes);
                RendererSetVCACellMotionSafe(m_vcaOverlay.CellMotionShapes);

                m_vcaOverlay.VCAOptionChanged = false;

                RendererVCAUpdateBitmapSafe();
            }
        }

        /// <summary>
        /// Rule shapes are pushed whenever RuleChanged is set. Metadata shapes are pushed only when
        /// MetaDataChanged is set and the metadata is complete. The return value reflects both
        /// flags at entry, so with incomplete metadata it is still true, and MetaDataChanged stays
        /// set for the next call.
        /// </summary>
        private Boolean VCAOverlay_UpdateShapesToRenderer()
        {
            bool bRetVal = m_vcaOverlay.RuleChanged || m_vcaOverlay.MetaDataChanged;

            if (m_vcaOverlay.RuleChanged == true)
            {
                RendererSetVCALineDetectionSafe(m_vcaOverlay.LineDetectionShapes);
                RendererSetVCAFieldDetectionSafe(m_vcaOverlay.FieldDetectionShapes);
                RendererSetVCAExclusiveAreaSafe(m_vcaOverlay.ExclusiveAreaShapes);

                m_vcaOverlay.RuleChanged = false;
            }

            if (m_vcaOverlay.MetaDataChanged == true && m_vcaOverlay.IsMetaDataCompleted)
            {
                RendererSetVCABoundingBox3DSafe(m_vcaOverlay.BoundingBox3DShapes);
                RendererSetVCAFaceSafe(m_vcaOverlay.FaceShapes);
                RendererSetVCAVehicleSafe(m_vcaOverlay.VehicleShapes);
                RendererSetVCACellMotionSafe(m_vcaOverlay.CellMotionShapes);

                m_vcaOverlay.MetaDataChanged = false;
            }

            if (bRetVal == true)
            {
                // The VCA bitmap is rebuilt once after all shape lists are set, not after each
                // one.
                RendererVCAUpdateBitmapSafe();
            }
            return bRetVal;
        }

        /// <summary>
        /// This runs as the overlay's RepaintFunction. It resends only the line and field
        /// detection rules before redrawing.
        /// </summary>
        private void VCAOverlay_RepaintVCADataOnTimeout(System.Object sender, EventArgs e)
        {
            RendererSetVCALineDetectionSafe(m_vcaOverlay.LineDetectionShapes);
            RendererSetVCAFieldDetectionSafe(m_vcaOverlay.FieldDetectionShapes);

            RendererVCAUpdateBitmapSafe();

            Renderer_OneFrame();
        }

        // Rendering
        private void Renderer_Initial(Control ctrl)
        {
            // MManager must exist before SetOutputOptions, which allocates the output buffer
            // through it. The renderer must exist too, because SetOutVPicture does nothing while
            // m_renderer is null.
            m_mmanager = new MManager();

            // Initiate the class Renderer with parent form
            m_renderer = new Renderer(ctrl);

            Renderer_SetOutputOptions(ctrl);
        }

        private void Renderer_Release()
        {
            // Both native buffers are freed under the lock, so no frame copy or draw overlaps. The
            // renderer and the manager are disposed after it.
            lock (m_lock)
            {
                ReleaseInternalYUVBuffer();
                ReleaseOutputBuffer();
            }

            m_renderer.Dispose();
            m_mmanager.Dispose();
        }

        private void Renderer_SetOption()
        {
            m_renderer.SetOption(m_rrOption);
        }

        private void Renderer_SetOutputOptions(Control ctrl)
        {
            try
            {
                // A null control throws ArgumentNullException, which the catch block rethrows to
                // the caller.
                if (ctrl == null)
                {
                    throw new System.ArgumentNullException("Control cannot be null.");
                }

                lock (m_lock)
                {
                    int width = ctrl.Width, height = ctrl.Height;

                    // A zero width or height, for example before the panel is laid out, leaves the
                    // output picture unchanged. Odd sizes are rounded up to even, so 641x481
                    // becomes 642x482, because YV12 chroma planes are half size in each direction.
                    if (width != 0 && height != 0)
                    {
                        width += (width % 2);
                        height += (height % 2);
                        SetOutVPicture(width, height);
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        private void Renderer_SetInputOptions(int inputWidth, int inputHeight, int inputStride)
        {
            // The input is reconfigured only when width or height differs from the current input
            // picture. A change of stride alone does not trigger it.
            if (inputWidth != m_rrOption.InVPicture.Width
                || inputHeight != m_rrOption.InVPicture.Height)
            {
                // The header goes first, because AllocateInternalBuffers sizes the new buffer from
                // the stride and height it sets. The buffer is registered after that.
                SetInVPictureHeader(inputWidth, inputHeight, inputStride);

                AllocateInternalBuffers();
                SetInVPictureBuffer(m_yuvBuffer);
            }
        }

        private unsafe void Renderer_CopyContentBuffer(IntPtr ptrY, IntPtr ptrU, IntPtr ptrV
            , int strideY, int strideU, int strideV)
        {
            try
            {
                // Format becomes YV12 only in SetInVPictureHeader, so frames are copied only after
                // an input header has been set from a non-zero frame size.
                if (m_rrOption.InVPicture.Format == (uint)RendererVPixelFormat.VPIXELFORMAT_YV12)
                {
                    lock (m_lock)
                    {
                        ReloadYV12(ptrY, ptrU, ptrV, strideY, strideU, strideV);
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Called from panel paints, the live frame thread, the playback loop, the metadata threads
        /// and the clear timer. The lock makes these draws run one at a time.
        /// </summary>
        private void Renderer_OneFrame()
        {
            lock (m_lock)
            {
                if (m_renderer != null)
                {
                    m_renderer.OneFrame(m_Info);
                }
            }
        }

        private unsafe void ReleaseInternalYUVBuffer()
        {
            if (IntPtr.Zero != m_yuvBuffer)
            {
                m_mmanager.FreeMemory((void*)m_yuvBuffer);
                // Both m_yuvBuffer and the option's input buffer are zeroed, so the next
                // SetInVPictureBuffer call sees a new buffer and registers it.
                m_rrOption.InVPicture.Buffer = m_yuvBuffer = IntPtr.Zero;
            }
        }

        private unsafe void ReallocInternalYUVBuffer()
        {
            if (IntPtr.Zero != m_yuvBuffer)
            {
                m_mmanager.FreeMemory((void*)m_yuvBuffer);
            }
            // Sized for YV12 as stride*height*3/2. For example, 1920x1080 gives 2,073,600*3/2 =
            // 3,110,400 bytes. The option's buffer pointer is updated only later, by
            // SetInVPictureBuffer.
            m_yuvBuffer = (IntPtr)m_mmanager.AllocMemory((int)(((m_rrOption.InVPicture.Stride * m_rrOption.InVPicture.Height) * 3) >> 1));
        }

        private void AllocateInternalBuffers()
        {
            // Only the YV12 format gets an internal buffer. Any other format leaves m_yuvBuffer
            // unchanged.
            if (m_rrOption.InVPicture.Format == (uint)RendererVPixelFormat.VPIXELFORMAT_YV12)
            {
                lock (m_lock)
                {
                    ReallocInternalYUVBuffer();
                }
            }
        }

        private void SetInVPictureHeader(int inputWidth, int inputHeight, int inputStride)
        {
            // Sets width, height, stride and the YV12 format, marks only the input header in
            // Flags, and pushes it under the lock.
            m_rrOption.InVPicture.Width = (uint)inputWidth;
            m_rrOption.InVPicture.Height = (uint)inputHeight;
            m_rrOption.InVPicture.Stride = (uint)inputStride;
            m_rrOption.InVPicture.Format = (uint)RendererVPixelFormat.VPIXELFORMAT_YV12;
            m_rrOption.Flags = (uint)RendererOptionFlag.OPTION_INPICTUREHEADER;

            RendererSetOptionSafe();
        }

        private void SetInVPictureBuffer(IntPtr buffer)
        {
            // A zero buffer throws ArgumentNullException. A buffer the renderer already holds is
            // not sent again.
            if (IntPtr.Zero != buffer)
            {
                if (buffer != m_rrOption.InVPicture.Buffer)
                {
                    m_rrOption.InVPicture.Buffer = buffer;
                    m_rrOption.Flags = (uint)RendererOptionFlag.OPTION_INPICTUREBUFFER;

                    RendererSetOptionSafe();
                }
            }
            else
            {
                throw new System.ArgumentNullException("The input buffer can not be null.");
            }
        }

        private unsafe void ReloadYV12(IntPtr ptrY, IntPtr ptrU, IntPtr ptrV
            , int strideY, int strideU, int strideV)
        {
            try
            {
                // If any plane pointer or the internal buffer is zero, nothing is copied and the
                // previous picture stays.
                if (IntPtr.Zero != ptrY && IntPtr.Zero != ptrU && IntPtr.Zero != ptrV
                    && IntPtr.Zero != m_yuvBuffer)
                {
                    byte*[] pSrc = new byte*[3];
                    byte*[] pDst = new byte*[3];

                    pSrc[(int)EnumYV12PictureID.YV12PictureIDY] = (byte*)ptrY;
                    pSrc[(int)EnumYV12PictureID.YV12PictureIDU] = (byte*)ptrU;
                    pSrc[(int)EnumYV12PictureID.YV12PictureIDV] = (byte*)ptrV;

                    byte* pData = (byte*)m_yuvBuffer;
                    // Planes are packed as Y, then U, then V. For stride 640 and height 480, Y
                    // uses 307,200 bytes, U starts at 307,200, and V starts at 384,000, which is
                    // ySize*5/4, and ends at the buffer size of 460,800.
                    int ySize = (int)(m_rrOption.InVPicture.Stride * m_rrOption.InVPicture.Height);
                    int uvSize = (ySize * 5) >> 2;

                    pDst[(int)EnumYV12PictureID.YV12PictureIDY] = pData;
                    pDst[(int)EnumYV12PictureID.YV12PictureIDU] = pData + ySize;
                    pDst[(int)EnumYV12PictureID.YV12PictureIDV] = (pData + uvSize);

                    int ySrcStride = (int)m_rrOption.InVPicture.Stride;
                    Size yRegion = new Size((int)m_rrOption.InVPicture.Width, (int)m_rrOption.InVPicture.Height);
                    uint nInterlaced = (uint)EnumRendererInterlacedOption.RendererInterlacedOptionEvenOdd;

                    // Y is copied at full width and height, from the source's own stride into the
                    // internal stride.
                    m_mmanager.CopyMemoryManagedByte(pDst[(int)EnumYV12PictureID.YV12PictureIDY], ySrcStride, (void*)pSrc[(int)EnumYV12PictureID.YV12PictureIDY], strideY, yRegion.Width, yRegion.Height, nInterlaced);

                    // Chroma planes are half the stride, width and height, so 640x480 becomes
                    // 320x240. For odd sizes the shift rounds down.
                    ySrcStride >>= 1;
                    yRegion.Width >>= 1;
                    yRegion.Height >>= 1;
                    m_mmanager.CopyMemoryManagedByte(pDst[(int)EnumYV12PictureID.YV12PictureIDU], ySrcStride, (void*)pSrc[(int)EnumYV12PictureID.YV12PictureIDU], strideU, yRegion.Width, yRegion.Height, nInterlaced);
                    m_mmanager.CopyMemoryManagedByte(pDst[(int)EnumYV12PictureID.YV12PictureIDV], ySrcStride, (void*)pSrc[(int)EnumYV12PictureID.YV12PictureIDV], strideV, yRegion.Width, yRegion.Height, nInterlaced);
                }

            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        private unsafe void ReleaseOutputBuffer()
        {
            // Frees the output buffer and zeroes its pointer, so a later release does not free it
            // twice.
            if (IntPtr.Zero != m_rrOption.OutVPicture.Buffer)
            {
                m_mmanager.FreeMemory((void*)m_rrOption.OutVPicture.Buffer);
                m_rrOption.OutVPicture.Buffer = IntPtr.Zero;
            }
        }

        private unsafe void ReallocOutputBuffer()
        {
            // Output uses the same YV12 size rule, stride*height*3/2, with the stride equal to the
            // width.
            uint ySizeOut = m_rrOption.OutVPicture.Stride * m_rrOption.OutVPicture.Height;
            uint bufferSize = (ySizeOut * 3) >> 1;

            if (IntPtr.Zero != m_rrOption.OutVPicture.Buffer)
            {
                m_mmanager.FreeMemory((void*)m_rrOption.OutVPicture.Buffer);
            }

            m_rrOption.OutVPicture.Buffer = (IntPtr)m_mmanager.AllocMemory((int)bufferSize);

            byte* pData = (byte*)m_rrOption.OutVPicture.Buffer;

            // The whole buffer is first filled with 128, then only the Y area is set to 0. This
            // leaves a black picture, with Y 0 and neutral chroma, until a frame is drawn.
            m_mmanager.SetMemoryByte(128, pData, (int)bufferSize);
            m_mmanager.SetMemoryByte(0, pData, (int)ySizeOut);
        }

        private void SetOutVPicture(int width, int height)
        {
            // Does nothing unless the size changed and a renderer exists.
            if (width != m_rrOption.OutVPicture.Width
                || height != m_rrOption.OutVPicture.Height)
            {
                if (m_renderer != null)
                {
                    m_rrOption.OutVPicture.Width = (uint)width;
                    m_rrOption.OutVPicture.Height = (uint)height;
                    m_rrOption.OutVPicture.Stride = (uint)width;
                    m_rrOption.OutVPicture.Format = (uint)RendererVPixelFormat.VPIXELFORMAT_YV12;

                    ReallocOutputBuffer();

                    // The display region is taken from the panel's client rectangle, whatever
                    // control the caller passed. Header, buffer and region are applied together in
                    // one SetOption call.
                    m_rrOption.OutRoi = panel.ClientRectangle;
                    m_rrOption.Flags = (uint)(RendererOptionFlag.OPTION_OUTPICTUREHEADER
                        | RendererOptionFlag.OPTION_OUTPICTUREBUFFER
                        | RendererOptionFlag.OPTION_OUTDISPLAYREGION);

                    m_renderer.SetOption(m_rrOption);

                    // The overlay is told the new output size, so shapes are drawn at the new
                    // scale.
                    m_renderer.VcaSetOutputSize(new Size(width, height));
                }
            }
        }

        private void RendererSetOptionSafe()
        {
            lock (m_lock)
            {
                if (m_renderer != null)
                {
                    m_renderer.SetOption(m_rrOption);
                }
            }
        }

        /// <summary>
        /// Text is shown only in ClientLive, with priority Recording in red, then Live in green
        /// when the feed flag or no flag is set, then Stopped in yellow on lost connection or
        /// stopped client live. Otherwise the text is null. For example, Recording|LiveFeed shows
        /// "Recording".
        /// </summary>
        private void RendererSetLiveStatusTextSafe()
        {
            lock (m_lock)
            {
                if (m_renderer != null)
                {
                    string text = null;
                    RendererVTextColor color = RendererVTextColor.VOUTTEXTCOLOR_ANTIQUEWHITE;
                    if (Mode.ClientLive == EnvironmentManager.Instance.Mode)
                    {
                        if (m_tLiveStatus.bLiveStatusRec)
                        {
                            text = "Recording";
                            color = RendererVTextColor.VOUTTEXTCOLOR_RED;
                        }
                        else if (m_tLiveStatus.bLiveStatusLiveFeed || m_tLiveStatus.bLiveStatusNone)
                        {
                            text = "Live";
                            color = RendererVTextColor.VOUTTEXTCOLOR_GREEN;
                        }
                        else if (m_tLiveStatus.bLiveStatusOffline || m_tLiveStatus.bLiveStatusClientLive)
                        {
                            text = "Stopped";
                            color = RendererVTextColor.VOUTTEXTCOLOR_YELLOW;
                        }
                    }

                    m_renderer.SetLiveStatusText(text, color);
                }
            }
        }

        private void RendererClearSafe()
        {
            lock (m_lock)
            {
                if (m_renderer != null)
                {
                    m_renderer.Clear();
                }
            }
        }

        private void RendererSetVCAOptionSafe(RendererVCAOption option)
        {
            lock (m_lock)
            {
                if (m_renderer != null)
                {
                    m_renderer.SetVCAOption(option);
                }
            }
        }

        private void RendererSetVCALineDetectionSafe(List<Shapes.LineDetection> shapes)
        {
            lock (m_lock)
            {
                if (m_renderer != null)
                {
                    // Converts the overlay's line shapes into renderer types and sets them in one
                    // call, while holding the lock.
                    List<RendererVCALineDetection> lines = ShapesConverter.ConvertLineDetection(shapes);
                    m_renderer.SetVCALineDetection(lines);
                }
            }
        }

        private void RendererSetVCAFieldDetectionSafe(List<Shapes.FieldDetection> shapes)
        {
            lock (m_lock)
            {
                if (m_renderer != null)
                {
                    // The converter is handed the renderer by reference instead of returning a
                    // list. The exclusive area and 3D box wrappers below follow the same pattern.
                    ShapesConverter.ConvertFieldDetection(shapes, ref m_renderer);
                }
            }
        }

        private void RendererSetVCAExclusiveAreaSafe(List<Shapes.Polygon> shapes)
        {
            lock (m_lock)
            {
                if (m_renderer != null)
                {
                    ShapesConverter.ConvertExclusiveArea(shapes, ref m_renderer);
                }
            }
        }

        private void RendererSetVCABoundingBox3DSafe(List<Shapes.BoundingBox3D> shapes)
        {
            lock (m_lock)
            {
                if (m_renderer != null)
                {
                    ShapesConverter.ConvertBoundingBox3D(shapes, ref m_renderer);
                }
            }
        }

        private void RendererSetVCAFaceSafe(List<Shapes.Face> shapes)
        {
            lock (m_lock)
            {
                if (m_renderer != null)
                {
                    List<RendererVCAFace> rects = ShapesConverter.ConvertFace(shapes);
                    m_renderer.SetVCAFace(rects);
                }
            }
        }

        private void RendererSetVCAVehicleSafe(List<Shapes.BoundingBox> shapes)
        {
            lock (m_lock)
            {
                if (m_renderer != null)
                {
                    m_renderer.SetVCABoundingBox(ShapesConverter.ConvertBoundingBox(shapes));
                }
            }
        }

        private void RendererSetVCACellMotionSafe(Shapes.CellMotion shapes)
        {
            lock (m_lock)
            {
                if (m_renderer != null)
                {
                    // Cell motion is a single shape object rather than a list, and it is converted
                    // and set as one value.
                    RendererVCACellMotion vcaCellMotion = ShapesConverter.ConvertCellMotion(shapes);
                    m_renderer.SetVCACellMotion(vcaCellMotion);
                }
            }
        }

        private void RendererVCAUpdateBitmapSafe()
        {
            lock (m_lock)
            {
                if (m_renderer != null)
                {
                    // Rebuilds the VCA bitmap from the shapes and options last set. The next
                    // OneFrame shows the result.
                    m_renderer.VcaUpdateBitmap();
                }
            }
        }
        #endregion Renderer

        #region Video
        private async Task OpenVideo(Mode mode)
        {
            // Nothing is opened unless the selected camera resolves in the configuration. The
            // camera name goes into m_Info, the playback source is opened before the live source
            // on thread-pool threads, and then the one that fits the mode is started.
            if (_viewItemManager.SelectedCamera != null)
            {
                Item camera = VideoOS.Platform.Configuration.Instance.GetItem(_viewItemManager.SelectedCamera.FQID);
                if (camera != null)
                {
                    m_Info = _viewItemManager.SelectedCamera.Name;

                    await Task.Run(() => {
                        OpenVideoPlayback(camera);
                    });

                    await Task.Run(() => {
                        OpenVideoLive(camera);
                    });

                    await StartVideo(mode);
                }
            }
        }

        private void OpenVideoPlayback(Item camera)
        {
            try
            {
                // On failure the field is set to null, so playback start and command handling skip
                // video.
                _bitmapVideoSource = new BitmapVideoSource(camera);
                _bitmapVideoSource.Init(0, 0, BitmapFormat.YUV420);
            }
            catch (Exception)
            {
                _bitmapVideoSource = null;
            }
        }

        private void OpenVideoLive(Item camera)
        {
            try
            {
                // Width, height and FPS are set to 0 and both handlers are attached before Init.
                // SingleFrameQueue is set after Init.
                _bitmapLiveSource = new BitmapLiveSource(camera, BitmapFormat.YUV420);
                _bitmapLiveSource.Width = 0;
                _bitmapLiveSource.Height = 0;
                _bitmapLiveSource.FPS = 0;
                _bitmapLiveSource.LiveContentEvent += new EventHandler(OnLiveContentEvent);
                _bitmapLiveSource.LiveStatusEvent += new EventHandler(OnLiveStatusEvent);
                _bitmapLiveSource.Init();
                _bitmapLiveSource.SingleFrameQueue = true;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// ClientPlayback starts the playback loop. Every other mode, ClientSetup included, starts
        /// live video. It returns false only if starting threw.
        /// </summary>
        private async Task<bool> StartVideo(Mode mode)
        {
            bool isStarted = true;
            await Task.Run(() => {
                try
                {
                    if (mode == Mode.ClientPlayback)
                    {
                        StartVideoPlayback();
                    }
                    else
                    {
                        StartVideoLive();
                    }

                }
                catch (Exception)
                {
                    isStarted = false;
                }
            }).ConfigureAwait(false);
            return isStarted;
        }

        private void StartVideoPlayback()
        {
            if (_bitmapVideoSource != null)
            {
                // Same pattern as the metadata loop: the loop starts idle, and
                // UpdateVideoPlaybackTimeLine then supplies a fetch time.
                _onVideoPlaybackDataCancellationTokenSource = new CancellationTokenSource();
                _fetchPlaybackContent = Task.Run(() =>
                {
                    OnVideoPlaybackContent(_onVideoPlaybackDataCancellationTokenSource.Token);
                });
                UpdateVideoPlaybackTimeLine();
            }
        }

        private void StartVideoLive()
        {
            if (_bitmapLiveSource != null)
            {
                // Setting LiveModeStart starts frames flowing to OnLiveContentEvent. The clear
                // timer is started even when no live source exists.
                _bitmapLiveSource.LiveModeStart = true;
            }
            StartMetadataClearTimer();
        }

        // Update timeline to playback mode
        private void UpdateVideoPlaybackTimeLine()
        {
            // Builds a time range for the timeline from the first recording, the frame nearest to
            // now and the last recording, each converted to UTC, with now as the fallback. Each
            // BitmapData is disposed after its time is read.
            Item camera = VideoOS.Platform.Configuration.Instance.GetItem(_viewItemManager.SelectedCamera.FQID);
            if (camera != null && _bitmapVideoSource != null)
            {
                PlaybackTimeInformationData timeInformationData = new PlaybackTimeInformationData()
                {
                    Item = camera.FQID,
                    PreviousTime = DateTime.UtcNow,
                    CurrentTime = DateTime.UtcNow,
                    NextTime = DateTime.UtcNow,
                };
                BitmapData first = _bitmapVideoSource.GetBegin();
                if (first != null)
                {
                    timeInformationData.PreviousTime = (DateTimeKind.Local == first.DateTime.Kind) ? first.DateTime.ToUniversalTime() : first.DateTime;
                    first.Dispose();
                }
                BitmapData nearest = _bitmapVideoSource.GetNearest(DateTime.UtcNow) as BitmapData;
                if (nearest != null)
                {
                    timeInformationData.CurrentTime = (DateTimeKind.Local == nearest.DateTime.Kind) ? nearest.DateTime.ToUniversalTime() : nearest.DateTime;
                    nearest.Dispose();
                }
                BitmapData last = _bitmapVideoSource.GetEnd();
                if (last != null)
                {
                    timeInformationData.NextTime = (DateTimeKind.Local == last.DateTime.Kind) ? last.DateTime.ToUniversalTime() : last.DateTime;
                    last.Dispose();
                }

                // The range is posted first. The timeline's current time is then asked for
                // synchronously; without a reply, the fetch time becomes the last recording's
                // time.
                EnvironmentManager.Instance.PostMessage(new Message(MessageId.SmartClient.PlaybackDeviceInformation, null, timeInformationData));

                // Set fetch time by timeline current time.
                var response = EnvironmentManager.Instance.SendMessage(new Message(MessageId.SmartClient.GetCurrentPlaybackTimeRequest));
                if (response != null && response.Count > 0)
                {
                    _videoPlaybackFetchTime = (DateTime)response[0];
                }
                else
                {
                    _videoPlaybackFetchTime = timeInformationData.NextTime;
                }
            }
        }

        private void StopVideo()
        {
            try
            {
                // Both playback and live video are stopped, because the caller may be leaving
                // either mode.
                StopVideoPlayback();
                StopVideoLive();
            }
            catch (Exception)
            {
            }
        }

        private void StopVideoPlayback()
        {
            // Stop fetch playback video content
            _videoPlaybackFetchTime = DateTime.MinValue;
            // Resetting the fetch time, the window and the mode makes a restarted loop idle until
            // a new time arrives.
            _videoPlaybackCurrentTimeInformation = null;
            _videoPlaybackMode = "Stop";

            if (_onVideoPlaybackDataCancellationTokenSource != null)
            {
                _onVideoPlaybackDataCancellationTokenSource.Cancel();
            }
        }

        private void StopVideoLive()
        {
            if (_bitmapLiveSource != null)
            {
                _bitmapLiveSource.LiveModeStart = false;
            }
            // Live status returns to its initial state, and the clear timer is stopped together
            // with live video.
            ClearLiveStatusFlags();

            StopMetadataClearTimer();
        }

        private void CloseVideo()
        {
            // Stopping first cancels the loop and live mode before their sources are closed and
            // set to null.
            StopVideo();
            CloseVideoPlayback();
            CloseVideoLive();
        }

        private void CloseVideoPlayback()
        {
            if (_bitmapVideoSource != null)
            {
                _bitmapVideoSource.Close();
                _bitmapVideoSource = null;
            }
        }

        private void CloseVideoLive()
        {
            if (_bitmapLiveSource != null)
            {
                // Removal with new delegate instances works because delegates compare equal when
                // they share target and method.
                _bitmapLiveSource.LiveStatusEvent -= new EventHandler(OnLiveStatusEvent);
                _bitmapLiveSource.LiveContentEvent -= new EventHandler(OnLiveContentEvent);
                _bitmapLiveSource.Close();
                _bitmapLiveSource = null;
            }
        }

        private void ClearLiveStatusFlags()
        {
            // Same state as the field's initial value: only None is set.
            m_tLiveStatus.bLiveStatusNone = true;
            m_tLiveStatus.bLiveStatusMotion = false;
            m_tLiveStatus.bLiveStatusNotification = false;
            m_tLiveStatus.bLiveStatusOffline = false;
            m_tLiveStatus.bLiveStatusRec = false;
            m_tLiveStatus.bLiveStatusLiveFeed = false;
            m_tLiveStatus.bLiveStatusClientLive = false;
            m_tLiveStatus.bLiveStatusDBFail = false;
            m_tLiveStatus.bLiveStatusDiskFull = false;
        }

        private void CheckLiveStatusFlags(EventArgs e)
        {
            LiveStatusEventArgs statusArgs = e as LiveStatusEventArgs;
            if (statusArgs != null)
            {
                // The whole struct is replaced at once. None is set only when the flags are
                // exactly None, and every other field is a bit test. For example, Motion|LiveFeed
                // sets Motion and LiveFeed and leaves None false. Events of another type are
                // ignored.
                TLiveStatusFlags status = new TLiveStatusFlags()
                {
                    bLiveStatusNone = (statusArgs.CurrentStatusFlags == StatusFlags.None),
                    bLiveStatusMotion = ((statusArgs.CurrentStatusFlags & StatusFlags.Motion) == StatusFlags.Motion),
                    bLiveStatusNotification = ((statusArgs.CurrentStatusFlags & StatusFlags.Notification) == StatusFlags.Notification),
                    bLiveStatusOffline = ((statusArgs.CurrentStatusFlags & StatusFlags.CameraConnectionLost) == StatusFlags.CameraConnectionLost),
                    bLiveStatusRec = ((statusArgs.CurrentStatusFlags & StatusFlags.Recording) == StatusFlags.Recording),
                    bLiveStatusLiveFeed = ((statusArgs.CurrentStatusFlags & StatusFlags.LiveFeed) == StatusFlags.LiveFeed),
                    bLiveStatusClientLive = ((statusArgs.CurrentStatusFlags & StatusFlags.ClientLiveStopped) == StatusFlags.ClientLiveStopped),
                    bLiveStatusDBFail = ((statusArgs.CurrentStatusFlags & StatusFlags.DatabaseFail) == StatusFlags.DatabaseFail),
                    bLiveStatusDiskFull = ((statusArgs.CurrentStatusFlags & StatusFlags.DiskFull) == StatusFlags.DiskFull),
                };
                m_tLiveStatus = status;
            }
        }

        private void OnLiveStatusEvent(Object sender, EventArgs e)
        {
            try
            {
                // Flags are updated before the text is chosen, because the text is derived from
                // them.
                CheckLiveStatusFlags(e);
                RendererSetLiveStatusTextSafe();
            }
            catch (Exception)
            {
            }
        }

        private void OnLiveContentEvent(Object sender, EventArgs e)
        {
            try
            {
                LiveContentEventArgs args = e as LiveContentEventArgs;
                if (args != null && args.LiveContent != null)
                {
                    // A live frame is drawn as OnVideoPlaybackData draws a recorded one. The
                    // content is this handler's to dispose.
                    using (LiveSourceBitmapContent content = args.LiveContent)
                    {
                        // Plane 0 is the luma plane, and its size drives the input header. A zero
                        // size skips reconfiguring, and the copy is then attempted with the header
                        // already held.
                        int nWidth = content.GetPlaneWidth(0);
                        int nHeight = content.GetPlaneHeight(0);
                        int nStride = content.GetPlaneStride(0);
                        if (nWidth != 0 && nHeight != 0 && nStride != 0)
                        {
                            Renderer_SetInputOptions(nWidth, nHeight, nStride);
                        }

                        Renderer_CopyContentBuffer(content.GetPlanePointer(0), content.GetPlanePointer(1), content.GetPlanePointer(2)
                            , content.GetPlaneStride(0), content.GetPlaneStride(1), content.GetPlaneStride(2));

                        // The frame is copied even while minimized, so a later paint shows the
                        // newest picture.
                        if (_isWindowMinimized == false)
                        {
                            Renderer_OneFrame();
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        private void OnVideoPlaybackData(BitmapData bitmapData)
        {
            Item camera = VideoOS.Platform.Configuration.Instance.GetItem(_viewItemManager.SelectedCamera.FQID);
            // Records the frame's time window, which the polling loop uses to skip fetches. When
            // this item is selected, the window is also sent as PlaybackDeviceInformation together
            // with the manager's FQID.
            _videoPlaybackCurrentTimeInformation = new PlaybackTimeInformationData()
            {
                Item = camera.FQID,
                PreviousTime = bitmapData.PreviousDateTime,
                CurrentTime = bitmapData.DateTime,
                NextTime = bitmapData.NextDateTime
            };

            if (Selected == true)
                EnvironmentManager.Instance.SendMessage(new Message(MessageId.SmartClient.PlaybackDeviceInformation, _videoPlaybackCurrentTimeInformation), null, _viewItemManager.FQID);

            // Only YUV420 frames are drawn. Other formats update the time window and nothing else.
            if (bitmapData.Format == BitmapFormat.YUV420)
            {
                int nWidth = bitmapData.GetPlaneWidth(0);
                int nHeight = bitmapData.GetPlaneHeight(0);
                int nStride = bitmapData.GetPlaneStride(0);

                if (nWidth != 0 && nHeight != 0 && nStride != 0)
                {
                    Renderer_SetInputOptions(nWidth, nHeight, nStride);
                }

                Renderer_CopyContentBuffer(bitmapData.GetPlanePointer(0), bitmapData.GetPlanePointer(1), bitmapData.GetPlanePointer(2)
                    , bitmapData.GetPlaneStride(0), bitmapData.GetPlaneStride(1), bitmapData.GetPlaneStride(2));

                // Runs after the copy and before the draw, so stale cell motion is removed in the
                // same frame.
                ClearMetadataOnPlaybackMode();

                if (_isWindowMinimized == false)
                {
                    Renderer_OneFrame();
                }
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread until cancelled, and follows the same window rule and
        /// Stop-mode repositioning as the metadata loop.
        /// </summary>
        private void OnVideoPlaybackContent(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                if (_videoPlaybackFetchTime != DateTime.MinValue && _bitmapVideoSource != null)
                {
                    DateTime fetchTime = _videoPlaybackFetchTime.Kind == DateTimeKind.Local ? _videoPlaybackFetchTime.ToUniversalTime() : _videoPlaybackFetchTime;

                    // Fetch new data only when outside the window of the previous data
                    if (!(_videoPlaybackCurrentTimeInformation != null && (fetchTime < _videoPlaybackCurrentTimeInformation.NextTime && fetchTime > _videoPlaybackCurrentTimeInformation.PreviousTime)))
                    {
                        try
                        {
                            if (_videoPlaybackMode == "Stop")
                            {
                                _bitmapVideoSource.GoTo(fetchTime, "Reverse");
                            }
                            BitmapData playbackBitmapData = _bitmapVideoSource.GetAtOrBefore(fetchTime) as BitmapData;
                            if (playbackBitmapData != null)
                            {
                                // With no previous frame, the window's lower bound is the earlier
                                // of the fetch time minus 10 ms and the frame time. For example,
                                // with a fetch time T and a frame at T-500 ms, the bound becomes
                                // T-500 ms.
                                if (playbackBitmapData.IsPreviousAvailable == false)
                                {
                                    DateTime previousTime = fetchTime - TimeSpan.FromMilliseconds(10);
                                    playbackBitmapData.PreviousDateTime = (previousTime < playbackBitmapData.DateTime ? previousTime : playbackBitmapData.DateTime);
                                }
                                OnVideoPlaybackData(playbackBitmapData);
                                // The pixels are already in m_yuvBuffer, so the frame is disposed
                                // right after drawing.
                                playbackBitmapData.Dispose();
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
                // Polls every 10 ms.
                System.Threading.Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Navigation commands and PlayStop fetch a frame and send a PlaybackCommand "Goto" to its
        /// time. Play commands only set the mode. Unknown commands and missing frames send nothing.
        /// </summary>
        private void OnVideoPlaybackContent(PlaybackCommandData command)
        {
            if (_bitmapVideoSource == null)
            {
                return;
            }

            try
            {
                BitmapData playbackBitmapData = null;
                switch (command.Command)
                {
                    case "Begin":
                        playbackBitmapData = _bitmapVideoSource.GetBegin();
                        break;
                    case "End":
                        playbackBitmapData = _bitmapVideoSource.GetEnd();
                        break;
                    case "Previous":
                        playbackBitmapData = _bitmapVideoSource.GetPrevious();
                        break;
                    case "Next":
                        playbackBitmapData = _bitmapVideoSource.GetNext() as BitmapData;
                        break;
                    case "PreviousSequence":
                        playbackBitmapData = _bitmapVideoSource.GetPreviousSequence();
                        break;
                    case "NextSequence":
                        playbackBitmapData = _bitmapVideoSource.GetNextSequence();
                        break;
                    case "PlayForward":
                    case "Play":
                        _videoPlaybackMode = "Forward";
                        break;
                    case "PlayReverse":
                        _videoPlaybackMode = "Reverse";
                        break;
                    case "PlayStop":
                        _videoPlaybackMode = "Stop";
                        DateTime fetchTime = _videoPlaybackFetchTime.Kind == DateTimeKind.Local ? _videoPlaybackFetchTime.ToUniversalTime() : _videoPlaybackFetchTime;
                        // On stop the source is repositioned at the current fetch time, and the
                        // frame at or before it becomes the Goto target.
                        _bitmapVideoSource.GoTo(fetchTime, "Reverse");
                        playbackBitmapData = _bitmapVideoSource.GetAtOrBefore(fetchTime) as BitmapData;
                        break;
                }
                if (playbackBitmapData != null)
                {
                    EnvironmentManager.Instance.SendMessage(new Message(MessageId.SmartClient.PlaybackCommand, new PlaybackCommandData() { Command = "Goto", DateTime = playbackBitmapData.DateTime }));
                    playbackBitmapData.Dispose();
                }
            }
            catch (Exception)
            {
            }
        }
        #endregion Video

        #region MetadataTimer
        /// <summary>
        /// Each call adds the Elapsed handler once more, so calls must alternate with
        /// StopMetadataClearTimer, which removes it again.
        /// </summary>
        private void StartMetadataClearTimer()
        {
            //Assume the timer is disabled
            m_metadataClearTimer.Enabled = true;
            m_metadataClearTimer.AutoReset = true;
            m_metadataClearTimer.Elapsed += OnMetadataClearTimeout;
            m_metadataClearTimer.Start();
        }

        private void StopMetadataClearTimer()
        {
            // Stops the timer before detaching its handler.
            m_metadataClearTimer.Stop();
            //Assume the timer is disabled
            m_metadataClearTimer.Enabled = false;
            m_metadataClearTimer.Elapsed -= OnMetadataClearTimeout;
        }

        /// <summary>
        /// Runs every 1.5 s, in live mode only. If ActiveCells is non-empty and the same as at the
        /// last tick, the metadata shapes are cleared and redrawn. For example, cells set at 0.2 s
        /// and not updated are stored at the 1.5 s tick and cleared at 3 s.
        /// </summary>
        private void OnMetadataClearTimeout(object source, ElapsedEventArgs e){

            if (EnvironmentManager.Instance.Mode == Mode.ClientLive)
            {
                if (m_vcaOverlay.CellMotionShapes.ActiveCells != "" && m_vcaOverlay.CellMotionShapes.ActiveCells == m_previousActiveCell)
                {
                    VCAOverlay_ClearMetadataShapes();
                    VCAOverlay_UpdateShapesToRenderer();

                    Renderer_OneFrame();
                }
                // Recorded on every live tick, including ticks that clear the shapes.
                m_previousActiveCell = m_vcaOverlay.CellMotionShapes.ActiveCells;
            }
        }

        /// <summary>
        /// In playback the stale check uses frame times, not the wall clock, so paused or seeking
        /// playback ages shapes by playback time.
        /// </summary>
        private void ClearMetadataOnPlaybackMode()
        {
            if (EnvironmentManager.Instance.Mode == Mode.ClientPlayback && _videoPlaybackCurrentTimeInformation != null)
            {
                // On the first call the reference time starts at the current frame time.
                if (m_previousActiveCellDataTime == new DateTime())
                {
                    m_previousActiveCellDataTime = _videoPlaybackCurrentTimeInformation.CurrentTime;
                }
                // A change in ActiveCells restarts the one-second period from this frame's time.
                if (m_vcaOverlay.CellMotionShapes.ActiveCells != m_previousActiveCell)
                {
                    m_previousActiveCellDataTime = _videoPlaybackCurrentTimeInformation.CurrentTime;
                }
                else
                {
                    TimeSpan compareTimeSpan = new TimeSpan(0, 0, 0, 1, 0); //1 seconds
                    TimeSpan difference = _videoPlaybackCurrentTimeInformation.CurrentTime - m_previousActiveCellDataTime;
                    // The check works in both directions, for reverse playback. For example,
                    // unchanged cells from time T are cleared at the frame at T+1 s, or at T-1 s.
                    if(difference >= compareTimeSpan || difference <= -compareTimeSpan)
                    {
                        if(m_vcaOverlay.CellMotionShapes.ActiveCells != "")
                        {
                            VCAOverlay_ClearMetadataShapes();
                            VCAOverlay_UpdateShapesToRenderer();
                        }
                    }
                }
                // Stored after every playback frame, so the next frame compares against this one.
                m_previousActiveCell = m_vcaOverlay.CellMotionShapes.ActiveCells;
            }
        }
        #endregion MetadataTimer
    }
}

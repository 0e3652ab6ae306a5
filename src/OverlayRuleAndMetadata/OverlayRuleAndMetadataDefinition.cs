using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using VideoOS.Platform;
using VideoOS.Platform.Client;
using VideoOS.Platform.Background;
using OverlayRuleAndMetadata.Properties;

namespace OverlayRuleAndMetadata
{
    /// <summary>
    /// Entry point the client loads; it creates the view item, toolbar and background plug-ins and
    /// builds the export manager for this plug-in.
    /// </summary>
    public class OverlayRuleAndMetadataDefinition : PluginDefinition
    {
        internal static string PluginProductName = "MELTALIX VCA Plug-in";

        private static Image _treeNodeImage;
        private static Image _topTreeNodeImage;

        /// <summary>
        /// These Guids identify the plug-in and its parts to the client, so changing one makes
        /// saved views and registrations no longer match.
        /// </summary>
        internal static Guid OverlayRuleAndMetadataPluginId = new Guid("29a6b12a-cb8b-4647-9e6e-845df66c0630");
        internal static Guid OverlayRuleAndMetadataKind = new Guid("33aa1b69-a595-49de-be0d-3108887813b9");
        internal static Guid OverlayRuleAndMetadataViewItemPlugin = new Guid("b5b0fdc0-91bb-48e2-ab2a-01c49b1a46d6");
        internal static Guid OverlayRuleAndMetadataViewItemToolbarPluginId = new Guid("6EE0E1C1-6E6C-490E-B948-3500C87BB1AF");
        internal static Guid OverlayRuleAndMetadataBackgroundPlugin = new Guid("414dd2d5-8a17-4283-82a5-db3f6199af06");

        /// <summary>
        /// Message ids shared by sender and receiver; both sides compare the exact string, so a
        /// rename must be made everywhere at once.
        /// </summary>
        internal static string ShowVCADisplaySettings = "OverlayRuleAndMetadata.ShowVCADisplaySettings";
        internal static string SetVCADisplaySettings = "OverlayRuleAndMetadata.SetVCADisplaySettings";
        internal static string VCADisplaySettingsChanged = "OverlayRuleAndMetadata.VCADisplaySettingsChanged";

        #region Initialization

        /// <summary>
        /// Images are loaded once per process, before any instance or the static TreeNodeImage
        /// getter is used.
        /// </summary>
        static OverlayRuleAndMetadataDefinition()
        {
            _treeNodeImage = Resources.VCA;
            _topTreeNodeImage = Resources.Server;
        }

        internal static Image TreeNodeImage
        {
            get { return _treeNodeImage; }
        }

        private List<ViewItemPlugin> _viewItemPlugins = new List<ViewItemPlugin>();
        private List<ViewItemToolbarPlugin> _viewItemToolbarPlugins = new List<ViewItemToolbarPlugin>();
        private List<BackgroundPlugin> _backgroundPlugins = new List<BackgroundPlugin>();
        /// <summary>
        /// Called by the system to allow initialization for all Milestone Plug-ins (Background plugins as well as view item plugins)
        /// </summary>
        public override void Init()
        {
            // View item and toolbar plug-ins exist only in the Smart Client; the background
            // plug-in is added in every environment.
            if (EnvironmentManager.Instance.EnvironmentType == EnvironmentType.SmartClient)
            {
                _viewItemPlugins.Add(new OverlayRuleAndMetadata.Client.OverlayRuleAndMetadataViewItemPlugin());
                _viewItemToolbarPlugins.Add(new OverlayRuleAndMetadata.Client.OverlayRuleAndMetadataViewItemToolbarPlugin());
            }
            _backgroundPlugins.Add(new OverlayRuleAndMetadata.Background.OverlayRuleAndMetadataBackgroundPlugin());
        }

        /// <summary>
        /// Called by the system when the plug-in should close (program termination)
        /// </summary>
        public override void Close()
        {
            // Lists are emptied so the client holds no plug-in instances after termination; Init
            // would add a second set if called again without this.
            _viewItemPlugins.Clear();
            _viewItemToolbarPlugins.Clear();
            _backgroundPlugins.Clear();
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Return the unique Guid for this plug-in
        /// </summary>
        public override Guid Id
        {
            get { return OverlayRuleAndMetadataPluginId; }
        }

        /// <summary>
        /// This plug-in has no shared node
        /// </summary>
        public override Guid SharedNodeId
        {
            // Guid.Empty tells the client this plug-in has no shared node.
            get { return Guid.Empty; }
        }

        /// <summary>
        /// Return the user readable name for this plug-in
        /// </summary>
        public override string Name
        {
            get { return PluginProductName; }
        }

        /// <summary>
        /// Return the user readable manufacturer name for this plug-in
        /// </summary>
        public override string Manufacturer
        {
            get { return @"MELTALIX Inc."; }
        }

        /// <summary>
        /// Return a string that describes the version number for this plug-in
        /// </summary>
        public override string VersionString
        {
            get { return "1.1.2.1";}
        }

        /// <summary>
        /// Return an Image (bitmap) to reflect this plug-in in the system settings dialog
        /// </summary>
        public override Image Icon
        {
            get { return _topTreeNodeImage; }
        }

        /// <summary>
        /// The plug-in know if it should be part of exported rich client data
        /// </summary>
        public override bool IncludeInExport
        {
            // Returning true makes the client call GenerateExportManager when an export includes
            // this plug-in.
            get { return true; }
        }

        /// <summary>
        /// The plug-ins provided by this Plug-in
        /// </summary>
        public override List<ViewItemPlugin> ViewItemPlugins
        {
            get { return _viewItemPlugins; }
        }

        /// <summary>
        /// The toolbar plug-ins provided by this Plug-in
        /// </summary>
        public override List<ViewItemToolbarPlugin> ViewItemToolbarPlugins
        {
            get { return _viewItemToolbarPlugins; }
        }

        /// <summary>
        /// The background plug-ins provided by this Plug-in
        /// </summary>
        public override List<BackgroundPlugin> BackgroundPlugins
        {
            get { return _backgroundPlugins; }
        }

        public override ExportManager GenerateExportManager(ExportParameters exportParameters)
        {
            return new OverlayRuleAndMetadata.Client.OverlayRuleAndMetadataExportManager(exportParameters);
        }

        /// <summary>
        /// Data for setting VCA properties
        /// </summary>
        public class VCASettingsMessageData
        {
            /// <summary>
            /// Parent used when the settings dialog is shown modally; when null the dialog is shown
            /// modeless.
            /// </summary>
            public Panel UserControlPanel { get; set; }
            public Dictionary<string, bool> Settings { get; set; }
            public FQID ViewItemInstanceFQID { get; set; }
            public FQID WindowFQID { get; set; }
        }

        /// <summary>
        /// Data for showing VCA properties
        /// </summary>
        public class ShowVCASettingsMessageData
        {
            public bool Enable { get; set; }
            public FQID ViewItemInstanceFQID { get; set; }
            public FQID WindowFQID { get; set; }
        }
        #endregion

    }
}

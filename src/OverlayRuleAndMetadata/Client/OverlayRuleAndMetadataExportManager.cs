using System;
using VideoOS.Platform;
using VideoOS.Platform.Client;
using System.Windows.Forms;
using OverlayRuleAndMetadata;

namespace OverlayRuleAndMetadata.Client
{
    /// <summary>
    /// Export manager with no work of its own: every lifecycle callback is empty and it reports
    /// itself as finished.
    /// </summary>
    public class OverlayRuleAndMetadataExportManager : VideoOS.Platform.Client.ExportManager
    {
        public OverlayRuleAndMetadataExportManager(ExportParameters exportParameters)
            : base(exportParameters)
        {
        }

        /// <summary>
        /// Handle any files that the plug-in have on the local machine
        /// this should be true (or directory based) if Plug-in has special files
        /// The default is true.
        /// </summary>
        public override bool IncludePluginFilesInExport
        {
            // True asks the client to copy the plug-in's local files into the export.
            get { return true; }
        }

        /// <summary>
        /// The export was cancelled externally
        /// </summary>
        public override void ExportCancelled()
        {
        }

        /// <summary>
        /// The export has completed
        /// </summary>
        public override void ExportComplete()
        {
        }

        /// <summary>
        /// The export Failed
        /// </summary>
        public override void ExportFailed()
        {
        }

        /// <summary>
        /// The export has been requested to start
        /// </summary>
        public override void ExportStarting()
        {
        }

        /// <summary>
        /// last error string
        /// </summary>
        public override string LastErrorMessage
        {
            // Always empty, since no step here can fail.
            get { return ""; }
        }

        /// <summary>
        /// Progress value 0 - 100
        /// </summary>
        public override int Progress
        {
            // Always reports 100 because there is no work to track.
            get { return 100; }
        }
    }
}

using System;
using System.Drawing;
using VideoOS.Platform;
using VideoOS.Platform.Client;

namespace OverlayRuleAndMetadata.Client
{
    /// <summary>
    /// Describes the view item type shown in the client's tree and creates one manager per placed
    /// view item.
    /// </summary>
    public class OverlayRuleAndMetadataViewItemPlugin : ViewItemPlugin
    {
        public OverlayRuleAndMetadataViewItemPlugin()
        {
        }

        public override void Init()
        {
        }

        public override void Close()
        {
        }

        /// <summary>
        /// Return the overall guid for the plugins of this type
        /// </summary>
        public override System.Guid Id
        {
            // Must match the view item Guid in the definition so stored views find this plug-in.
            get { return OverlayRuleAndMetadataDefinition.OverlayRuleAndMetadataViewItemPlugin; }
        }

        /// <summary>
        /// return a background image to paint in the config tree
        /// </summary>
        public override System.Drawing.Image Icon
        {
            get { return OverlayRuleAndMetadataDefinition.TreeNodeImage; }
        }

        /// <summary>
        /// return a user readable name for the view item (used in tree)
        /// </summary>
        public override string Name
        {
            get { return OverlayRuleAndMetadataDefinition.PluginProductName; }
        }

        /// <summary>
        /// Printing is not supported for this view item
        /// </summary>
        public override bool IsPrintEnabled
        {
            get { return false; }
        }

        /// <summary>
        /// Create a ViewItemManager for an instance of this ViewItemPlugin
        /// </summary>
        /// <returns></returns>
        public override ViewItemManager GenerateViewItemManager()
        {
            // Each call returns a fresh manager, so every view item keeps its own camera and VCA
            // settings.
            return new OverlayRuleAndMetadataViewItemManager();
        }
    }
}

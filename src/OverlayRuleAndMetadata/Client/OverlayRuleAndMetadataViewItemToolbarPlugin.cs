/*
 * Plugs a toolbar button into the client for view items of this plug-in's own view item plug-in,
 * the only id placed in ViewItemIds. Init and Close keep no state. Each call to
 * GenerateViewItemToolbarPluginInstance builds a new instance and passes it the button image from
 * the project resources.
 */
using System;
using VideoOS.Platform.Client;
using OverlayRuleAndMetadata.Properties;

namespace OverlayRuleAndMetadata.Client
{
    /// <summary>
    /// Gives each view item of this plug-in a toolbar button that opens the VCA display settings.
    /// </summary>
    class OverlayRuleAndMetadataViewItemToolbarPlugin : ViewItemToolbarPlugin
    {
        public override Guid Id
        {
            get { return OverlayRuleAndMetadataDefinition.OverlayRuleAndMetadataViewItemToolbarPluginId; }
        }

        public override string Name
        {
            get { return "VCA display settings"; }
        }

        public override ViewItemToolbarPlaceDefinition ViewItemToolbarPlaceDefinition { get; } = new ViewItemToolbarPlaceDefinition
        {
            ViewItemIds = { OverlayRuleAndMetadataDefinition.OverlayRuleAndMetadataViewItemPlugin }
        };

        public override void Init()
        {
        }

        public override void Close()
        {
        }

        public override ViewItemToolbarPluginInstance GenerateViewItemToolbarPluginInstance()
        {
            return new OverlayRuleAndMetadataViewItemToolbarPluginInstance(Resources.btn_custom_properties);
        }
    }
}

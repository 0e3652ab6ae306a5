/*
 * Keeps one view item's configuration as its saved properties: the camera FQID, the VCA rule and
 * project XML, a display option, and whether the recording server is used as NTP server.
 * PropertiesLoaded restores these on load, and each setter writes its property and saves
 * immediately. Choosing a camera also resolves its related metadata item by walking the
 * configuration tree, and its recording server by matching ServerId. The view and properties
 * controls both receive this manager, so they read and change the same state.
 */
using System;
using VideoOS.Platform;
using VideoOS.Platform.Client;
using VideoOS.Platform.ConfigurationItems;

namespace OverlayRuleAndMetadata.Client
{
    public class OverlayRuleAndMetadataViewItemManager : VideoOS.Platform.Client.ViewItemManager
    {
        /// <summary>
        /// Names under which the settings are stored in the view item's properties. Renaming one
        /// leaves values saved under the old name unread.
        /// </summary>
        public static class PropertyKey
        {
            public const string VCA_RULE_XML = "VCARuleXml";
            public const string VCA_PROJECT_XML = "VCAProjectXml";
            public const string VCA_DISPLAY_OPTION = "VCADisplayOption";
            public const string SET_RECORDING_SERVER_AS_NTP_SERVER = "SetRecordingServerAsNTPServer";
        }
        private Item _selectedCamera;
        private Item _relatedMetadata;
        private Item _recordingServer;
        private string _vcaRuleXml;
        private string _vcaProjectXml;
        private string _vcaDisplayOption;
        private bool _setRecordingServerAsNTPServer;
        /// <summary>
        /// Sticky flag. Any real change of the NTP choice sets it, and only the
        /// IsSetRecordingServerAsNTPServerChanged setter clears it.
        /// </summary>
        private bool _setRecordingServerAsNTPServerIsChanged;

        public OverlayRuleAndMetadataViewItemManager() : base("OverlayRuleAndMetadataViewItemManager") { }

        /// <summary>
        /// Restoring the camera goes through the SelectedCamera setter, so it also resolves the
        /// metadata and recording server and writes the camera property back. An empty or missing
        /// entry leaves its field at the previous value.
        /// </summary>
        public override void PropertiesLoaded()
        {
            string embeddedCameraFQID = GetProperty(ClientControl.EmbeddedCameraFQIDProperty);
            if (!string.IsNullOrEmpty(embeddedCameraFQID))
            {
                FQID cameraFQID = new FQID(embeddedCameraFQID);
                SelectedCamera = Configuration.Instance.GetItem(cameraFQID);
            }

            var vcaRuleXml = GetProperty(PropertyKey.VCA_RULE_XML);
            if (!string.IsNullOrEmpty(vcaRuleXml))
            {
                _vcaRuleXml = vcaRuleXml;
            }
            var vcaProjectXml = GetProperty(PropertyKey.VCA_PROJECT_XML);
            if (!string.IsNullOrEmpty(vcaProjectXml))
            {
                _vcaProjectXml = vcaProjectXml;
            }
            var vcaDisplayOption = GetProperty(PropertyKey.VCA_DISPLAY_OPTION);
            if (!string.IsNullOrEmpty(vcaDisplayOption))
            {
                _vcaDisplayOption = vcaDisplayOption;
            }
            var setRecordingServerAsNTPServer = GetProperty(PropertyKey.SET_RECORDING_SERVER_AS_NTP_SERVER);
            // bool.Parse accepts only true or false text, in any case; any other stored text
            // throws a FormatException.
            if (!string.IsNullOrEmpty(setRecordingServerAsNTPServer))
            {
                // Loading the saved choice is no change to act upon.
                _setRecordingServerAsNTPServer = bool.Parse(setRecordingServerAsNTPServer);
            }
        }

        public override ViewItemUserControl GenerateViewItemUserControl()
        {
            return new OverlayRuleAndMetadataViewItemUserControl(this);
        }

        public override PropertiesWpfUserControl GeneratePropertiesWpfUserControl()
        {
            return new OverlayRuleAndMetadataPropertiesWpfUserControl(this);
        }

        public Item SelectedCamera
        {
            get { return _selectedCamera; }
            // A null value only clears the camera. The metadata, the recording server and the
            // stored camera property keep their earlier values.
            set
            {
                _selectedCamera = value;
                if (_selectedCamera != null)
                {
                    _relatedMetadata = FindRelatedMetadata(_selectedCamera);
                    _recordingServer = FindRecordingServer(_selectedCamera);
                    SetProperty(ClientControl.EmbeddedCameraFQIDProperty, _selectedCamera.FQID.ToXmlNode().OuterXml);
                    SaveProperties();
                }
            }
        }

        public Item RelatedMetadata
        {
            get { return _relatedMetadata; }
            set { _relatedMetadata = value; }
        }

        public Item RecordingServer
        {
            get { return _recordingServer; }
        }

        /// <summary>
        /// This setter and the next two store the value and save at once, even when the value is
        /// unchanged.
        /// </summary>
        public string VCARuleXml
        {
            get { return _vcaRuleXml; }
            set
            {
                _vcaRuleXml = value;
                SetProperty(PropertyKey.VCA_RULE_XML, _vcaRuleXml);
                SaveProperties();
            }
        }

        public string VCAProjectXml
        {
            get { return _vcaProjectXml; }
            set
            {
                _vcaProjectXml = value;
                SetProperty(PropertyKey.VCA_PROJECT_XML, _vcaProjectXml);
                SaveProperties();
            }
        }

        public string VCADisplayOption
        {
            get { return _vcaDisplayOption; }
            set
            {
                _vcaDisplayOption = value;
                SetProperty(PropertyKey.VCA_DISPLAY_OPTION, _vcaDisplayOption);
                SaveProperties();
            }
        }

        public bool SetRecordingServerAsNTPServer
        {
            get { return _setRecordingServerAsNTPServer; }
            set
            {
                // Only a real change is saved. Example: false to true saves and sets the changed
                // flag; true back to false saves again, and the flag stays true until it is
                // cleared.
                bool changed = _setRecordingServerAsNTPServer != value;
                _setRecordingServerAsNTPServerIsChanged |= changed;
                _setRecordingServerAsNTPServer = value;
                if (changed)
                {
                    SetProperty(PropertyKey.SET_RECORDING_SERVER_AS_NTP_SERVER, value.ToString());
                    SaveProperties();
                }
            }
        }

        public bool IsSetRecordingServerAsNTPServerChanged
        {
            get { return _setRecordingServerAsNTPServerIsChanged; }
            set { _setRecordingServerAsNTPServerIsChanged = value; }
        }

        /// <summary>
        /// Searches under each item of Kind.Camera that the configuration returns and stops at the
        /// first subtree that yields metadata. Returns null if none does.
        /// </summary>
        private Item FindRelatedMetadata(Item selectedItem)
        {
            Item metadataItem = null;
            foreach (Item cameraItem in Configuration.Instance.GetItemsByKind(Kind.Camera))
            {
                metadataItem = FindRelatedMetadata(cameraItem, selectedItem.FQID);
                if (metadataItem != null)
                {
                    break;
                }
            }
            return metadataItem;
        }

        /// <summary>
        /// Depth-first walk. A non-folder camera whose GUIDs match the target gives its first
        /// related Metadata item, and other items with children are searched recursively. A
        /// non-folder camera that does not match is not descended. Once a result is set, the check
        /// at the top of the loop ends the scan on the next child.
        /// </summary>
        private Item FindRelatedMetadata(Item parent, FQID cameraFQID)
        {
            Item metadataItem = null;
            foreach (Item item in parent.GetChildren())
            {
                if (metadataItem != null)
                    break;

                if (item.FQID.Kind == Kind.Camera && item.FQID.FolderType == FolderType.No)
                {
                    if (item.FQID.EqualGuids(cameraFQID))
                    {
                        foreach (Item relatedItem in item.GetRelated())
                        {
                            if (relatedItem.FQID.Kind == Kind.Metadata)
                            {
                                metadataItem = relatedItem;
                                break;
                            }
                        }
                    }
                }
                else if (item.HasChildren != HasChildren.No)
                {
                    metadataItem = FindRelatedMetadata(item, cameraFQID);
                }
            }
            return metadataItem;
        }

        /// <summary>
        /// Picks the Server item among the current site's children that shares the camera's
        /// ServerId. The loop does not break, so with several matches the last one is kept; null
        /// means none matched.
        /// </summary>
        private Item FindRecordingServer(Item selectedItem)
        {
            Item recordingServerItem = null;
            foreach (Item item in Configuration.Instance.GetItem(EnvironmentManager.Instance.CurrentSite).GetChildren())
            {
                if (item.FQID.Kind == Kind.Server && selectedItem.FQID.ServerId.Equals(item.FQID.ServerId))
                {
                    recordingServerItem = item;
                }
            }
            return recordingServerItem;
        }
    }
}

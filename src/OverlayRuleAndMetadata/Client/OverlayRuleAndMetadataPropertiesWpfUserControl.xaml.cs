/*
 * Properties panel for the view item: it shows the chosen camera's name and the NTP check box from
 * the shared view item manager, and writes each user change straight back through the manager's
 * setters, which persist it. Init reads whatever the manager holds when it is called, so the panel
 * reflects the manager's loaded state.
 */
using OverlayRuleAndMetadata.Properties;
using VideoOS.Platform;
using VideoOS.Platform.Client;
using VideoOS.Platform.UI;
using System.Collections.Generic;
using System.Windows.Controls;

namespace OverlayRuleAndMetadata.Client
{
    /// <summary>
    /// Interaction logic for OverlayRuleAndMetadataPropertiesWpfUserControl.xaml
    /// </summary>
    public partial class OverlayRuleAndMetadataPropertiesWpfUserControl : PropertiesWpfUserControl
    {
        private OverlayRuleAndMetadataViewItemManager _viewItemManager;

        public OverlayRuleAndMetadataPropertiesWpfUserControl(OverlayRuleAndMetadataViewItemManager viewItemManager)
        {
            _viewItemManager = viewItemManager;
            this.InitializeComponent();
        }

        public override void Init()
        {
            //Initialize the property window with information loaded
            if (_viewItemManager.SelectedCamera != null)
            {
                // With no camera chosen, the button keeps the content given in the XAML.
                cameraButton.Content = _viewItemManager.SelectedCamera.Name;
            }

            // Assigning true here raises the Checked handler below, but the manager's setter then
            // sees the same value, records no change and saves nothing.
            ntpServerCheckBox.IsChecked = _viewItemManager.SetRecordingServerAsNTPServer;
        }
        public override void Close()
        {
        }

        private void cameraButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            ItemPickerForm itemPicker = new ItemPickerForm();
            itemPicker.KindFilter = Kind.Camera;
            itemPicker.AutoAccept = true;
            itemPicker.Init();
            // Only an OK result with a picked item changes the camera. Setting SelectedCamera also
            // looks up the camera's metadata and recording server and saves the camera FQID.
            if (itemPicker.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                Item selectedItem = itemPicker.SelectedItem;
                if (selectedItem != null)
                {
                    _viewItemManager.SelectedCamera = selectedItem;
                    cameraButton.Content = _viewItemManager.SelectedCamera.Name;
                }
            }
        }

        private void ntpServerCheckBox_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            // Checked and Unchecked share this body. GetValueOrDefault maps a null IsChecked to
            // false.
            _viewItemManager.SetRecordingServerAsNTPServer = ntpServerCheckBox.IsChecked.GetValueOrDefault();
        }

        private void ntpServerCheckBox_Unchecked(object sender, System.Windows.RoutedEventArgs e)
        {
            _viewItemManager.SetRecordingServerAsNTPServer = ntpServerCheckBox.IsChecked.GetValueOrDefault();
        }
    }
    /// <summary>
    /// Wraps an Item so that a control showing objects through ToString displays the item's name.
    /// </summary>
    internal class ComboBoxNode
    {
        internal Item Item { get; private set; }
        internal ComboBoxNode(Item item)
        {
            Item = item;
        }

        public override string ToString()
        {
            return Item.Name;
        }
    }
}

/*
 * Toolbar button and floating settings window for the VCA overlay options of one view item in one
 * window. Init subscribes to two messages: SetVCADisplaySettings feeds settings into a cache and
 * the check boxes, and ShowVCADisplaySettings shows or hides the window. Toggling a box posts
 * VCADisplaySettingsChanged tagged with this instance's view item and window FQIDs. Display texts
 * map to setting keys both ways, and one box stands for two keys. Init must run before any box is
 * toggled, because the posted message reads the FQIDs it stores.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace OverlayRuleAndMetadata.Client
{
    class OverlayRuleAndMetadataViewItemToolbarPluginInstance : VideoOS.Platform.Client.ViewItemToolbarPluginInstance
    {
        private VideoOS.Platform.Item _viewItemInstance;
        private VideoOS.Platform.Item _window;
        private Panel _userctrlPanel;
        private Label _label;
        private CheckBox _checkBoxEnable;
        private Form _vcaDisplaySettingsForm;
        private Image _icon;
        /// <summary>
        /// Tokens returned by RegisterReceiver, kept so that Close can unregister exactly these
        /// receivers.
        /// </summary>
        private List<object> _messageRegistrationObjects = new List<object>();
        private Font _font = new Font("Microsoft JhengHei UI", Control.DefaultFont.Size, Control.DefaultFont.Style);
        private List<CheckBox> _checkBoxes = new List<CheckBox>();
        /// <summary>
        /// Maps setting key to box text. CreateVCASettingsForm enumerates it to build the boxes,
        /// and its keys are the ones the cache and incoming settings use.
        /// </summary>
        private Dictionary<string, string> _checkBoxesNameTextMap = new Dictionary<string, string>() {
            { "ShowRule", "Show Rule" },
            { "ShowRuleName", "Show Rule Name" },
            { "ShowTrackingBlock", "Show Tracking Block" },
            { "ShowTrackingPosition", "Show Tracking Position" },
            { "ShowObjectID", "Show Object ID" },
            { "ShowObjectDetailInfo", "Show Object Detail Infomation" },
            { "ShowExclusiveArea", "Show Exclusive Area" },
            { "ShowCellMotion", "Show Cell Motion" }
        };
        /// <summary>
        /// Reverse of the map above, from text to key, filled as each box is added. Every lookup by
        /// checkBox.Text depends on it.
        /// </summary>
        private Dictionary<string, string> _checkBoxesTextNameMap = new Dictionary<string, string>();
        /// <summary>
        /// Last known value for each key. Messages can fill it before the form exists, and it seeds
        /// each box when the box is built.
        /// </summary>
        private Dictionary<string, bool> _checkBoxesSettings = new Dictionary<string, bool>();

        public OverlayRuleAndMetadataViewItemToolbarPluginInstance(Image icon) {
            _icon = icon;
        }

        public override void Init(VideoOS.Platform.Item viewItemInstance, VideoOS.Platform.Item window)
        {
            _viewItemInstance = viewItemInstance;
            _window = window;

            Title = "Set VCA display settings";
            Tooltip = "Click to set VCA display settings";
            Icon = _icon;

            _messageRegistrationObjects.Add(
                VideoOS.Platform.EnvironmentManager.Instance.RegisterReceiver(
                SetVCADisplaySettingsReceiver,
                    new VideoOS.Platform.Messaging.MessageIdFilter(OverlayRuleAndMetadataDefinition.SetVCADisplaySettings)
                )
            );
            _messageRegistrationObjects.Add(
                VideoOS.Platform.EnvironmentManager.Instance.RegisterReceiver(
                    ShowVCADisplaySettingsReceiver,
                    new VideoOS.Platform.Messaging.MessageIdFilter(OverlayRuleAndMetadataDefinition.ShowVCADisplaySettings)
                )
            );
        }

        /// <summary>
        /// A null view item or window FQID in the message matches every instance. A set FQID must
        /// equal the one Init stored.
        /// </summary>
        private object ShowVCADisplaySettingsReceiver(VideoOS.Platform.Messaging.Message message, VideoOS.Platform.FQID sender, VideoOS.Platform.FQID related)
        {
            var vCASettingsMessage = message.Data as OverlayRuleAndMetadataDefinition.ShowVCASettingsMessageData;
            if (vCASettingsMessage != null)
            {
                if (vCASettingsMessage.ViewItemInstanceFQID == null || (_viewItemInstance != null && vCASettingsMessage.ViewItemInstanceFQID.Equals(_viewItemInstance.FQID)))
                {
                    if (vCASettingsMessage.WindowFQID == null || (_window != null && vCASettingsMessage.WindowFQID.Equals(_window.FQID)))
                    {
                        ShowVcaDisplaySettings(vCASettingsMessage.Enable);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Four cases: with no form, enable creates it, and creation shows it; disable hides any
        /// existing form; disable with no form does nothing; enable with an existing form shows it
        /// modeless when there is no owner panel or it is already visible, and otherwise modally
        /// with the panel as owner, in which case ShowDialog does not return until the dialog ends.
        /// </summary>
        private void ShowVcaDisplaySettings(bool enable)
        {
            if (_vcaDisplaySettingsForm == null && enable)
            {
                CreateVCASettingsForm();
            }
            else if (!enable)
            {
                if (_vcaDisplaySettingsForm != null)
                {
                    _vcaDisplaySettingsForm.Hide();
                }
            }
            else
            {
                // A form already shown modeless stays so, as it cannot become modal while visible.
                if (_userctrlPanel == null || _vcaDisplaySettingsForm.Visible)
                {
                    _vcaDisplaySettingsForm.Show();
                }
                else
                {
                    _vcaDisplaySettingsForm.ShowDialog(_userctrlPanel);
                }
            }
        }

        private void UpdateCheckBoxesSettingsMap(string key, bool value)
        {
            if (_checkBoxesSettings.ContainsKey(key))
            {
                _checkBoxesSettings[key] = value;
            }
            else
            {
                _checkBoxesSettings.Add(key, value);
            }
        }

        /// <summary>
        /// Copies known keys into the cache, folds ShowObjectSpeed and ShowObjectDuration into
        /// ShowObjectDetailInfo, and drops every other key. Example: {ShowRule: true,
        /// ShowObjectSpeed: false} gives ShowRule true and ShowObjectDetailInfo false. If both
        /// folded keys arrive, whichever is enumerated last decides.
        /// </summary>
        private void VCASettingsToCheckBoxesFilter(Dictionary<string, bool> settings)
        {
            foreach (var setting in settings)
            {
                string key = setting.Key;
                bool value = setting.Value;
                if (_checkBoxesNameTextMap.ContainsKey(key))
                {
                    UpdateCheckBoxesSettingsMap(key, value);
                }
                else
                {
                    if ("ShowObjectSpeed" == key || "ShowObjectDuration" == key)
                    {
                        UpdateCheckBoxesSettingsMap("ShowObjectDetailInfo", value);
                    }
                }
            }
        }

        /// <summary>
        /// Before the form exists the list is empty, so only the cache changes. Setting Checked to
        /// a new value raises CheckedChanged, so each applied change is posted back as
        /// VCADisplaySettingsChanged. A key absent from the cache leaves its box as it is.
        /// </summary>
        private void UpdateCheckBoxes()
        {
            foreach (var checkBox in _checkBoxes)
            {
                string name = _checkBoxesTextNameMap[checkBox.Text];
                bool isChecked;
                if (_checkBoxesSettings.TryGetValue(name, out isChecked))
                {
                    checkBox.Checked = isChecked;
                }
            }
        }

        private object SetVCADisplaySettingsReceiver(VideoOS.Platform.Messaging.Message message, VideoOS.Platform.FQID sender, VideoOS.Platform.FQID related)
        {
            var vCASettingsMessage = message.Data as OverlayRuleAndMetadataDefinition.VCASettingsMessageData;
            if (vCASettingsMessage != null)
            {
                if (vCASettingsMessage.ViewItemInstanceFQID == null || (_viewItemInstance != null && vCASettingsMessage.ViewItemInstanceFQID.Equals(_viewItemInstance.FQID)))
                {
                    if (vCASettingsMessage.WindowFQID == null || (_window != null && vCASettingsMessage.WindowFQID.Equals(_window.FQID)))
                    {
                        // The panel decides whether ShowVcaDisplaySettings opens the form modally.
                        // A message without one resets it to null, so later shows are modeless.
                        _userctrlPanel = vCASettingsMessage.UserControlPanel;
                        VCASettingsToCheckBoxesFilter(vCASettingsMessage.Settings);
                        UpdateCheckBoxes();
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// On a toolbar click the first call builds the form, which also shows it; later calls show
        /// it again.
        /// </summary>
        public override void Activate()
        {
            if (_vcaDisplaySettingsForm == null)
            {
                CreateVCASettingsForm();
            }
            else
            {
                ShowVcaDisplaySettings(true);
            }
        }

        private void CheckBoxEnableCheckedChanged(object sender, EventArgs e)
        {
            // Turning Enable off clears and greys out every option, and each box that was checked
            // posts its own change message.
            if (!((CheckBox)sender).Checked)
            {
                foreach (CheckBox checkBox in _checkBoxes)
                {
                    checkBox.Checked = false;
                    checkBox.Enabled = false;
                }
            }
            else
            {
                // Turning Enable back on enables all boxes and checks this default group; the
                // other boxes keep their current state. Entries are matched by display text, so
                // they must follow the texts in _checkBoxesNameTextMap.
                System.Collections.Generic.SortedSet<string> set = new System.Collections.Generic.SortedSet<string>() { "Show Rule", "Show Rule Name", "Show Tracking Block", "Show Exclusive Area", "Show Cell Motion" };
                foreach (CheckBox checkBox in _checkBoxes)
                {
                    checkBox.Enabled = true;
                    if (set.Contains(checkBox.Text))
                    {
                        checkBox.Checked = true;
                    }
                }
            }
        }

        private void AddCheckBox(string name, string showTxt)
        {
            // Boxes are stacked under Enable, one row for each box already added. With Enable at
            // top 10 and height h, the first box sits at 10 + h and the third at 10 + 3h. The
            // initial state comes from the cache, or false when the key is unknown, and it is set
            // before the handler is attached, so building posts nothing.
            var checkBox = new CheckBox
            {
                Text = showTxt,
                AutoSize = true,
                Checked = _checkBoxesSettings.ContainsKey(name) ? _checkBoxesSettings[name] : false,
                Location = new Point(_checkBoxEnable.Left, _checkBoxEnable.Bottom + _checkBoxEnable.Height * _checkBoxes.Count),
                UseVisualStyleBackColor = true,
                Font = _font
            };
            checkBox.CheckedChanged += CheckBoxVCASettingCheckedChanged;
            _checkBoxes.Add(checkBox);

            // Dictionary.Add throws on a repeated text, so display texts must be unique.
            _checkBoxesTextNameMap.Add(showTxt, name);
        }

        /// <summary>
        /// Records the box in the cache and expands it to the keys receivers expect. Show Object
        /// Detail Infomation becomes ShowObjectSpeed and ShowObjectDuration with the same value;
        /// every other box becomes its own single key.
        /// </summary>
        private Dictionary<string, bool> CheckBoxToVCASettingFilter(CheckBox checkbox)
        {
            string keyValue = _checkBoxesTextNameMap[checkbox.Text];
            _checkBoxesSettings[keyValue] = checkbox.Checked;
            if (keyValue == "ShowObjectDetailInfo")
            {
                return new Dictionary<string, bool>
                {
                    { "ShowObjectSpeed", checkbox.Checked },
                    { "ShowObjectDuration", checkbox.Checked }
                };
            }
            else
            {
                return new Dictionary<string, bool>
                {
                    { _checkBoxesTextNameMap[checkbox.Text], checkbox.Checked }
                };
            }
        }

        /// <summary>
        /// Sends only the settings touched by this box, tagged with this view item's and window's
        /// FQIDs.
        /// </summary>
        private void CheckBoxVCASettingCheckedChanged(object sender, EventArgs e)
        {
            var checkBox = (CheckBox)sender;
            var settings = CheckBoxToVCASettingFilter(checkBox);
            var message = new VideoOS.Platform.Messaging.Message(
                OverlayRuleAndMetadataDefinition.VCADisplaySettingsChanged
            );
            message.Data = new OverlayRuleAndMetadataDefinition.VCASettingsMessageData
            {
                Settings = settings,
                ViewItemInstanceFQID = _viewItemInstance.FQID,
                WindowFQID = _window.FQID
            };
            VideoOS.Platform.EnvironmentManager.Instance.PostMessage(message);
        }

        /// <summary>
        /// A close by the user becomes a hide and is cancelled, so the same form, its boxes and
        /// their state are reused. Other close reasons go ahead.
        /// </summary>
        private void VCADisplaySettings_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (e.CloseReason == CloseReason.UserClosing)
            {
                Form form = sender as Form;
                if (form != null)
                {
                    form.Hide();
                    e.Cancel = true;
                }
            }
        }

        /// <summary>
        /// The window hides as soon as it loses activation, for example on a click elsewhere.
        /// </summary>
        private void VCADisplaySettings_FormDeactivate(object sender, EventArgs e)
        {
            Form form = sender as Form;
            if (form != null)
            {
                form.Hide();
            }
        }

        /// <summary>
        /// Builds the form once per instance. _checkBoxEnable must exist before AddCheckBox runs,
        /// because the boxes are placed relative to it. Enable starts checked, and its handler only
        /// runs on a change, so the initial option states come from the cache rather than from the
        /// default group.
        /// </summary>
        public void CreateVCASettingsForm()
        {
            _vcaDisplaySettingsForm = new Form
            {
                Text = "VCA display settings",
                FormBorderStyle = FormBorderStyle.FixedToolWindow,
                MaximizeBox = false,
                MinimizeBox = false,
                StartPosition = FormStartPosition.CenterScreen,
                ShowInTaskbar = false
            };
            _vcaDisplaySettingsForm.FormClosing += VCADisplaySettings_FormClosing;
            _vcaDisplaySettingsForm.Deactivate += VCADisplaySettings_FormDeactivate;

            // A transparent label the size of the form, sent behind the boxes once they are added.
            _label = new Label
            {
                BackColor = Color.Transparent,
                Size = _vcaDisplaySettingsForm.Size
            };
            _vcaDisplaySettingsForm.Controls.Add(_label);

            _checkBoxEnable = new CheckBox
            {
                Text = "Enable",
                Checked = true,
                Location = new Point(10, 10),
                UseVisualStyleBackColor = true,
                Font = _font
            };
            _checkBoxEnable.CheckedChanged += CheckBoxEnableCheckedChanged;
            _vcaDisplaySettingsForm.Controls.Add(_checkBoxEnable);

            foreach (var nameText in _checkBoxesNameTextMap)
            {
                AddCheckBox(nameText.Key, nameText.Value);
            }
            _vcaDisplaySettingsForm.Controls.AddRange(_checkBoxes.ToArray());

            // Register the form for automatic theming
            VideoOS.Platform.ClientControl.Instance.RegisterUIControlForAutoTheming(_vcaDisplaySettingsForm);

            _label.SendToBack();
            // With _vcaDisplaySettingsForm now set, this call takes the existing-form branch and
            // shows the form.
            ShowVcaDisplaySettings(true);
        }

        public override void Close()
        {
            // Receivers are removed before the form is disposed, so no later message reaches
            // disposed controls.
            _messageRegistrationObjects.ForEach(VideoOS.Platform.EnvironmentManager.Instance.UnRegisterReceiver);
            _messageRegistrationObjects.Clear();
            // The hidden settings form, its check boxes and their font go with the instance.
            _vcaDisplaySettingsForm?.Dispose();
            _font.Dispose();
        }
    }
}

/*
 * Lists the stored profile names in a checked list, led by Profiles.NoLoginName when allowed, with
 * an Add button under it. Add shows AddProfileForm and awaits Profiles.AddByLoginAsync. On success
 * it reloads the list with the new name ticked, either added to the current ticks or replacing
 * them. In single mode an ItemCheck handler clears the other ticks whenever one is ticked.
 * SelectedProfileNames is the way in and out: set rebuilds the list from Profiles.GetNames, and
 * get reads the ticked items.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using HttpBotFramework.Configuration;

namespace HttpBotFramework.GUI.Inputs
{
    /// <summary>
    /// Lists the stored profiles to tick, with an Add button that logs in and stores a new one.
    /// With allowNoLogin the list also holds Profiles.NoLoginName.
    /// </summary>
    public class ProfileInput : Base
    {
        private CheckedListBox _ListBox = new CheckedListBox() { CheckOnClick = true, IntegralHeight = false, Height = 100 };
        private System.Windows.Forms.Button _AddButton = new System.Windows.Forms.Button() { Text = "Add", Width = 80, Height = 28, Cursor = Cursors.Hand };
        private bool _AllowMultiple;
        private bool _AllowNoLogin;
        /// <summary>
        /// Remembers the last SetEnabled call, so after an add the Add button returns to that state
        /// rather than simply to enabled.
        /// </summary>
        private bool _Enabled = true;

        /// <summary>
        /// Without allowMultiple, ticking one profile clears the others.
        /// </summary>
        public ProfileInput(bool allowMultiple, bool allowNoLogin) : base("Profile", allowMultiple ? "Profiles" : "Profile")
        {
            _AllowMultiple = allowMultiple;
            _AllowNoLogin = allowNoLogin;
            _ListBox.ItemCheck += ListBox_ItemCheck;
            _AddButton.Click += AddButton_Click;
            FillList(new string[0]);
        }

        private void FillList(string[] selectedNames)
        {
            _ListBox.Items.Clear();
            // When allowed, NoLoginName is always first, and the stored names follow in the order
            // GetNames returns them.
            var names = (_AllowNoLogin ? new[] { Profiles.NoLoginName } : new string[0]).Concat(Profiles.GetNames());
            foreach (var name in names)
            {
                // Contains compares exactly, so "Main" does not tick an item named "main".
                _ListBox.Items.Add(name, selectedNames.Contains(name));
            }
            // Mono draws the ticks of added items only when the list is painted again.
            _ListBox.Invalidate();
        }

        /// <summary>
        /// Setting also reloads the stored profiles. Names with no profile are dropped.
        /// </summary>
        public string[] SelectedProfileNames
        {
            // CheckedItems follows list order, so the result is in list order, not in the order
            // the ticks were made.
            get { return _ListBox.CheckedItems.Cast<string>().ToArray(); }
            set { FillList(value ?? new string[0]); }
        }

        private void ListBox_ItemCheck(object sender, ItemCheckEventArgs e)
        {
            // ItemCheck runs before the check state changes. Unticking, or ticking in multiple
            // mode, leaves the other items alone.
            if (_AllowMultiple || e.NewValue != CheckState.Checked) return;
            for (int i = 0; i < _ListBox.Items.Count; i++)
            {
                // Clearing another item raises ItemCheck again with NewValue Unchecked, which
                // returns at once, so this does not recurse further.
                if (i != e.Index && _ListBox.GetItemChecked(i)) _ListBox.SetItemChecked(i, false);
            }
        }

        private async void AddButton_Click(object sender, EventArgs e)
        {
            using (var dlg = new AddProfileForm())
            {
                // Cancel, or closing the dialog, adds nothing.
                if (dlg.ShowDialog() != DialogResult.OK) return;

                // Disabled while the login runs, so a second add cannot start in the meantime.
                _AddButton.Enabled = false;
                try
                {
                    await Profiles.AddByLoginAsync(dlg.ProfileName, dlg.Email, dlg.Password);
                    // Trimmed here, so a name typed as " Main " is ticked as "Main".
                    var name = dlg.ProfileName.Trim();
                    // The get runs before the set reloads the list, so earlier ticks survive in
                    // multiple mode: with A ticked, adding B leaves A and B ticked. In single mode
                    // only the new name is ticked.
                    SelectedProfileNames = _AllowMultiple ? SelectedProfileNames.Concat(new[] { name }).ToArray() : new[] { name };
                }
                catch (Exception ex)
                {
                    // Any failure of the login or the store ends here, and the list stays as it
                    // was.
                    MessageBox.Show("Failed to add the profile: " + ex.Message);
                }
                finally
                {
                    _AddButton.Enabled = _Enabled;
                }
            }
        }

        protected override void PutInputFieldControls(Panel inputFieldPanel)
        {
            inputFieldPanel.Controls.Add(_ListBox);
            inputFieldPanel.Controls.Add(_AddButton);
        }

        protected override void RelayoutInputFieldControls(int maxWidth)
        {
            _ListBox.Left = _ListBox.Top = 0;
            _ListBox.Width = maxWidth;
            _AddButton.Left = 0;
            // Goes 3 pixels under the list, whose height stays 100 because IntegralHeight is off.
            _AddButton.Top = _ListBox.Bottom + 3;
        }

        public override void SetEnabled(bool enabled)
        {
            _Enabled = enabled;
            _ListBox.Enabled = enabled;
            _AddButton.Enabled = enabled;
        }

        public override void ValidateInput()
        {
            if (SelectedProfileNames.Length == 0)
                throw new Exception(DisplayName + ": tick a profile, or add one first");
        }
    }
}

/*
 * Shows a fixed-size modal dialog that collects a profile name, an e-mail and a masked password.
 * The caller shows it, checks that ShowDialog returned OK, then reads the three properties. A loop
 * stacks each label over its text box, and the two buttons sit below the last pair.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace HttpBotFramework.GUI
{
    /// <summary>
    /// Asks the name of a new profile and the e-mail and password to log in with.
    /// </summary>
    internal class AddProfileForm : Form
    {
        private System.Windows.Forms.TextBox _NameTextBox = new System.Windows.Forms.TextBox();
        private System.Windows.Forms.TextBox _EmailTextBox = new System.Windows.Forms.TextBox();
        /// <summary>
        /// Typed characters show as '*', but Password still returns the real text.
        /// </summary>
        private System.Windows.Forms.TextBox _PasswordTextBox = new System.Windows.Forms.TextBox() { PasswordChar = '*' };

        public AddProfileForm()
        {
            Text = "Add profile";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(320, 200);

            // Each row takes 50 pixels: the label at y and its box 18 below. After three rows y is
            // 160 for the buttons, inside the 200-pixel client height.
            int y = 10;
            foreach (var field in new[] { Tuple.Create("Profile name", _NameTextBox), Tuple.Create("E-mail", _EmailTextBox), Tuple.Create("Password", _PasswordTextBox) })
            {
                Controls.Add(new Label() { Text = field.Item1, Left = 10, Top = y, AutoSize = true });
                field.Item2.SetBounds(10, y + 18, 300, 22);
                Controls.Add(field.Item2);
                y += 50;
            }

            // A button with a DialogResult closes the dialog with that result when clicked, so no
            // click handler is needed.
            var okButton = new System.Windows.Forms.Button() { Text = "OK", DialogResult = DialogResult.OK, Left = 150, Top = y, Width = 75 };
            var cancelButton = new System.Windows.Forms.Button() { Text = "Cancel", DialogResult = DialogResult.Cancel, Left = 235, Top = y, Width = 75 };
            Controls.Add(okButton);
            Controls.Add(cancelButton);
            // Enter presses OK and Escape presses Cancel.
            AcceptButton = okButton;
            CancelButton = cancelButton;
        }

        public string ProfileName { get { return _NameTextBox.Text; } }
        /// <summary>
        /// Only the e-mail is trimmed here; the name and password come back as typed.
        /// </summary>
        public string Email { get { return _EmailTextBox.Text.Trim(); } }
        public string Password { get { return _PasswordTextBox.Text; } }
    }
}

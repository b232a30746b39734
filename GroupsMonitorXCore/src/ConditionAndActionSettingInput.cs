/*
 * Builds a settings panel with five text fields: the sender's mail login and password, the
 * recipient address and two spreadsheet URLs. Each field's contents are exposed as trimmed string
 * properties. The base class calls PutInputFieldControls to attach the child panels and
 * RelayoutInputFieldControls to stack them at a given width, while SetEnabled and ValidateInput
 * pass the call on to every field. The password follows its own path: HidePassword caches the
 * typed text and masks the box, and until ShowPassword or the setter the GmailPassword getter
 * returns the cached text rather than the asterisks.
 */
using System;
using System.Windows.Forms;
using HttpBotFramework.GUI.Inputs;

namespace GroupsMonitorXCore
{
    public class ConditionAndActionSettingInput : Base
    {
        HttpBotFramework.GUI.Inputs.TextBox _GmailInput;
        HttpBotFramework.GUI.Inputs.TextBox _SendEmailToInput;
        HttpBotFramework.GUI.Inputs.TextBox _GmailPasswordInput;
        UrlInput _GoogleSheetUrlInput;
        UrlInput _SearchConditionsGoogleSheetUrlInput;

        /// <summary>
        /// Holds the real password once HidePassword has masked the box; it stays null until then,
        /// so the getter falls back to the box text.
        /// </summary>
        string _GmailPassword;


        public ConditionAndActionSettingInput(bool multipleRecipient) : base("ConditionAndActionSetting")
        {
            _GmailInput = new HttpBotFramework.GUI.Inputs.TextBox("Gmail", "Gmail of sender", int.MaxValue, false, true, false);
            _SendEmailToInput = new HttpBotFramework.GUI.Inputs.TextBox("SendEmailTo", "Send email to", int.MaxValue, false, false, false);
            _GmailPasswordInput = new HttpBotFramework.GUI.Inputs.TextBox("GmailPassword", "Password of gmail", int.MaxValue, false, true, true);
            _GoogleSheetUrlInput = new UrlInput("GoogleSheet", "URL of Google Sheet", false, false);
            _SearchConditionsGoogleSheetUrlInput = new UrlInput("SearchConditionsGoogleSheet", "URL of search conditions Google Sheet", false, false);
        }

        protected override void PutInputFieldControls(Panel inputFieldPanel)
        {
            inputFieldPanel.Controls.Add(_GmailInput.GetPanel());
            inputFieldPanel.Controls.Add(_GmailPasswordInput.GetPanel());
            inputFieldPanel.Controls.Add(_SendEmailToInput.GetPanel());
            inputFieldPanel.Controls.Add(_GoogleSheetUrlInput.GetPanel());
            inputFieldPanel.Controls.Add(_SearchConditionsGoogleSheetUrlInput.GetPanel());
        }

        /// <summary>
        /// Each block lays out one field and then moves the shared top cursor to 15 pixels below
        /// that field's bottom. The vertical order on screen is therefore the order of these
        /// blocks, not the order the panels were added in PutInputFieldControls. For example, if
        /// the first panel ends at 40, the second starts at 55.
        /// </summary>
        protected override void RelayoutInputFieldControls(int maxWidth)
        {
            int top = 0;

            // The lambda captures top by reference, so each block starts from the value left by
            // the block before it.
            new Func<Base, bool>((input) =>
            {
                input.Relayout(maxWidth);
                input.GetPanel().Left = 0;
                input.GetPanel().Top = top;
                top = input.GetPanel().Bottom + 15;

                return true;
            })(_SearchConditionsGoogleSheetUrlInput);

            new Func<Base, bool>((input) =>
            {
                input.Relayout(maxWidth);
                input.GetPanel().Left = 0;
                input.GetPanel().Top = top;
                top = input.GetPanel().Bottom + 15;


                return true;
            })(_GoogleSheetUrlInput);

            new Func<Base, bool>((input) =>
            {
                input.Relayout(maxWidth);
                input.GetPanel().Left = 0;
                input.GetPanel().Top = top;
                top = input.GetPanel().Bottom + 15;
                return true;
            })(_GmailInput);

            new Func<Base, bool>((input) =>
            {
                input.Relayout(maxWidth);
                input.GetPanel().Left = 0;
                input.GetPanel().Top = top;
                top = input.GetPanel().Bottom + 15;
                return true;
            })(_GmailPasswordInput);

            new Func<Base, bool>((input) =>
            {
                input.Relayout(maxWidth);
                input.GetPanel().Left = 0;
                input.GetPanel().Top = top;
                top = input.GetPanel().Bottom + 15;
                return true;
            })(_SendEmailToInput);
        }

        public override void SetEnabled(bool enabled)
        {
            _GmailInput.SetEnabled(enabled);
            _SendEmailToInput.SetEnabled(enabled);
            _GmailPasswordInput.SetEnabled(enabled);
            _GoogleSheetUrlInput.SetEnabled(enabled);
            _SearchConditionsGoogleSheetUrlInput.SetEnabled(enabled);
        }

        public override void ValidateInput()
        {
            _GoogleSheetUrlInput.ValidateInput();
            _SearchConditionsGoogleSheetUrlInput.ValidateInput();
            _GmailInput.ValidateInput();
            _SendEmailToInput.ValidateInput();
            _GmailPasswordInput.ValidateInput();
        }

        public ConditionAndAction[] Conditions { get { return new ConditionAndAction[0]; } set { Console.WriteLine(value); } }
        /// <summary>
        /// The getters trim their text, so a value set with leading or trailing spaces reads back
        /// without them.
        /// </summary>
        public string Gmail { get { return _GmailInput.TextValue.Trim(); } set { _GmailInput.TextValue = value; } }
        public string SendEmailTo { get { return _SendEmailToInput.TextValue.Trim(); } set { _SendEmailToInput.TextValue = value; } }
        /// <summary>
        /// Returns the cached password whenever HidePassword has stored one, so the masking
        /// asterisks are never read back as the password.
        /// </summary>
        public string GmailPassword { get { return (_GmailPassword ?? _GmailPasswordInput.TextValue.Trim()); } set { _GmailPassword = null; _GmailPasswordInput.TextValue = value; } }
        /// <summary>
        /// Caches the trimmed box text and puts one asterisk per character in its place; for
        /// example, " abc12 " is cached as "abc12" and the box shows "*****".
        /// </summary>
        public void HidePassword()
        {
            _GmailPassword = _GmailPasswordInput.TextValue.Trim();
            _GmailPasswordInput.TextValue = "".PadLeft(_GmailPassword.Length, '*');
        }

        public void ShowPassword()
        {
            // Restores the box from the cache and clears it, so the getter reads what is typed next.
            _GmailPasswordInput.TextValue = _GmailPassword;
            _GmailPassword = null;
        }

        public string GoogleSheetUrl { get { return _GoogleSheetUrlInput.TextValue.Trim(); } set { _GoogleSheetUrlInput.TextValue = value; } }
        public string SearchConditionsGoogleSheetUrl { get { return _SearchConditionsGoogleSheetUrlInput.TextValue.Trim(); } set { _SearchConditionsGoogleSheetUrlInput.TextValue = value; } }


    }
}

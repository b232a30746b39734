/*
 * Groups the notification settings of a search: the sender's Gmail and password, the URL of the
 * sheet that found posts are written to, and the list of conditions with the address each one
 * notifies. The password follows its own path: HidePassword keeps the typed text and masks the
 * box, and until ShowPassword or the setter the GmailPassword getter returns the kept text rather
 * than the asterisks.
 */
using System;
using System.Windows.Forms;
using HttpBotFramework.GUI.Inputs;

namespace SearchPostXCore
{
	public class ConditionAndActionSettingInput : Base
	{
		HttpBotFramework.GUI.Inputs.TextBox _GmailInput;
		HttpBotFramework.GUI.Inputs.TextBox _GmailPasswordInput;
		UrlInput _GoogleSheetUrlInput;
		ConditionAndActionListInput _ConditionsInput;

		/// <summary>
		/// Holds the real password once HidePassword has masked the box; null until then, so the
		/// getter falls back to the box text.
		/// </summary>
		string _GmailPassword;

		/// <summary>
		/// multipleRecipient is passed to the condition list, which refuses the conditions when it
		/// is false and they notify more than one address.
		/// </summary>
		public ConditionAndActionSettingInput(bool multipleRecipient) : base("ConditionAndActionSetting")
		{
			_GmailInput = new HttpBotFramework.GUI.Inputs.TextBox("Gmail", "Gmail of sender", int.MaxValue, false, true, false);
			_GmailPasswordInput = new HttpBotFramework.GUI.Inputs.TextBox("GmailPassword", "Password of gmail", int.MaxValue, false, true, true);
			_GoogleSheetUrlInput = new UrlInput("GoogleSheet", "URL of Google Sheet", false, false);
			_ConditionsInput = new ConditionAndActionListInput("Conditions", "Conditions (right-click to add, edit or delete)", multipleRecipient);
		}

		/// <summary>
		/// The inputs in their order on screen.
		/// </summary>
		private Base[] Inputs
		{
			get { return new Base[] { _GoogleSheetUrlInput, _GmailInput, _GmailPasswordInput, _ConditionsInput }; }
		}

		protected override void PutInputFieldControls(Panel inputFieldPanel)
		{
			foreach (var input in Inputs)
			{
				inputFieldPanel.Controls.Add(input.GetPanel());
			}
		}

		/// <summary>
		/// Stacks the inputs with 15 pixels between them.
		/// </summary>
		protected override void RelayoutInputFieldControls(int maxWidth)
		{
			int top = 0;
			foreach (var input in Inputs)
			{
				input.Relayout(maxWidth);
				input.GetPanel().Left = 0;
				input.GetPanel().Top = top;
				top = input.GetPanel().Bottom + 15;
			}
		}

		public override void SetEnabled(bool enabled)
		{
			foreach (var input in Inputs)
			{
				input.SetEnabled(enabled);
			}
		}

		public override void ValidateInput()
		{
			foreach (var input in Inputs)
			{
				input.ValidateInput();
			}
		}

		public ConditionAndAction[] Conditions { get { return _ConditionsInput.ConditionAndActions; } set { _ConditionsInput.ConditionAndActions = value; } }
		/// <summary>
		/// The getters trim their text.
		/// </summary>
		public string Gmail { get { return _GmailInput.TextValue.Trim(); } set { _GmailInput.TextValue = value; } }
		public string GmailPassword { get { return (_GmailPassword ?? _GmailPasswordInput.TextValue.Trim()); } set { _GmailPassword = null; _GmailPasswordInput.TextValue = value; } }
		public string GoogleSheetUrl { get { return _GoogleSheetUrlInput.TextValue.Trim(); } set { _GoogleSheetUrlInput.TextValue = value; } }

		/// <summary>
		/// Keeps the trimmed box text and puts one asterisk per character in its place.
		/// </summary>
		public void HidePassword()
		{
			_GmailPassword = _GmailPasswordInput.TextValue.Trim();
			_GmailPasswordInput.TextValue = "".PadLeft(_GmailPassword.Length, '*');
		}

		/// <summary>
		/// Puts the kept password back in the box and forgets it, so the getter reads the box again.
		/// </summary>
		public void ShowPassword()
		{
			_GmailPasswordInput.TextValue = _GmailPassword;
			_GmailPassword = null;
		}
	}
}

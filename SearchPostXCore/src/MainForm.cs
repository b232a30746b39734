/*
 * Builds the settings window: a profile selector, license key, group URLs, post limit, looping,
 * four pauses and the condition list. LoadFromConfigAsync copies saved Configuration values into
 * these inputs and SaveToConfigAsync copies them back, so a new setting needs a line in both.
 * While a run is active the sender password is hidden, and it reappears once the run stops.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using HttpBotFramework.FacebookModels;
using HttpBotFramework.GUI.Inputs;
using HttpBotFramework.GUI;

namespace SearchPostXCore
{
	public class MainForm : MainFormWithCombinedProfile<Engine, Configuration>
	{
		private TextBox _licenseKey;
		private HttpBotFramework.GUI.Inputs.MultipleUrlInput _UrlInput;
		private CheckBox _RunForeverInput;
		private NumberOfPostToProcessInput _NumOfPostsInput;
		private ConditionAndActionSettingInput _ConditionSettingInput;
		private TimeSpanInput _Sleep;
		private TimeSpanInput _SleepBetweenPagesInput;
		private TimeSpanInput _SleepBetweenGroupsInput;
		private TimeSpanInput _SleepBetweenRoundsInput;

		private bool _MultipleRecipient;
		private string _RestrictionGoogleSheetUrl;

		/// <summary>
		/// Defaults to no restriction sheet, several notice addresses allowed and running without
		/// login allowed.
		/// </summary>
		public MainForm() : this(null, true, true)
		{

		}

		public MainForm(string restrictionGoogleSheetUrl, bool multipleRecipient, bool allowNoLogin) : base(true, allowNoLogin)
		{
			// Kept for SaveToConfigAsync; the restriction sheet URL has no input of its own and
			// reaches Configuration only on save.
			_MultipleRecipient = multipleRecipient;
			_RestrictionGoogleSheetUrl = restrictionGoogleSheetUrl;

			// Simplify license key input
			_licenseKey = new TextBox("LicenseKey", "Application License Key!!!", int.MaxValue);

			_UrlInput = new MultipleUrlInput("GroupUrl", "URL of groups");
			_RunForeverInput = new CheckBox("RunForever", "Run forever");
			_NumOfPostsInput = new NumberOfPostToProcessInput();
			// Passes on whether conditions may notify more than one address.
			_ConditionSettingInput = new ConditionAndActionSettingInput(multipleRecipient);
			_Sleep = new TimeSpanInput("Sleep", "Number of seconds to sleep between posts");
			_SleepBetweenPagesInput = new TimeSpanInput("SleepBetweenPages", "Number of seconds to sleep between pages");
			_SleepBetweenGroupsInput = new TimeSpanInput("SleepBetweenGroupss", "Number of seconds to sleep between groups");
			_SleepBetweenRoundsInput = new TimeSpanInput("SleepBetweenRounds", "Number of seconds to sleep between rounds");
		}

		public override string Title
		{
			get
			{
				return "Search Post X";
			}
		}

		/// <summary>
		/// The list order is the order in which the inputs appear above the start button.
		/// </summary>
		protected override HttpBotFramework.GUI.Inputs.Base[] CreateInputGroupsAboveStartButton()
		{
			var list = new List<HttpBotFramework.GUI.Inputs.Base>();
			list.Add(base.GetProfileInput());
			list.Add(_licenseKey);
			list.Add(_UrlInput);
			list.Add(_NumOfPostsInput);
			list.Add(_RunForeverInput);
			list.Add(_Sleep);
			list.Add(_SleepBetweenPagesInput);
			list.Add(_SleepBetweenGroupsInput);
			list.Add(_SleepBetweenRoundsInput);
			list.Add(_ConditionSettingInput);

			return list.ToArray();
		}

		protected sealed async override Task LoadFromConfigAsync()
		{
			// Simplify license key input
			_licenseKey.TextValue = this.Config.LicenseKey;

			_UrlInput.Lines = this.Config.Urls;
			_RunForeverInput.IsChecked = this.Config.IsRunForever;
			var postsNumber = this.Config.NumberOfPostsToProcess;
			// A null post limit means no limit: the box is unchecked and the number field keeps
			// whatever it held.
			_NumOfPostsInput.IsChecked = postsNumber != null;
			if (postsNumber != null)
			{
				_NumOfPostsInput.Number = this.Config.NumberOfPostsToProcess.Value;
			}
			_Sleep.TimeSpanValue = this.Config.Sleep;
			_SleepBetweenPagesInput.TimeSpanValue = this.Config.SleepBetweenPages;
			_SleepBetweenGroupsInput.TimeSpanValue = this.Config.SleepBetweenGroup;
			_SleepBetweenRoundsInput.TimeSpanValue = this.Config.SleepBetweenRound;

			// Only the sender address is restored here; the password field is not filled from
			// Configuration.
			_ConditionSettingInput.Gmail = this.Config.SenderGmail;
			_ConditionSettingInput.GoogleSheetUrl = this.Config.GoogleSheetUrl;
			_ConditionSettingInput.Conditions = this.Config.ConditionList;
		}

		protected sealed async override Task SaveToConfigAsync()
		{
			// Simplify license key input
			this.Config.LicenseKey = _licenseKey.TextValue;

			this.Config.Urls = _UrlInput.Lines;
			this.Config.IsRunForever = _RunForeverInput.IsChecked;
			// The number is stored only when the box is checked, so an unchecked box saves null.
			if (_NumOfPostsInput.IsChecked)
			{
				this.Config.NumberOfPostsToProcess = _NumOfPostsInput.Number;
			}
			else
			{
				this.Config.NumberOfPostsToProcess = null;
			}
			this.Config.Sleep = _Sleep.TimeSpanValue;
			this.Config.SleepBetweenPages = _SleepBetweenPagesInput.TimeSpanValue;
			this.Config.SleepBetweenGroup = _SleepBetweenGroupsInput.TimeSpanValue;
			this.Config.SleepBetweenRound = _SleepBetweenRoundsInput.TimeSpanValue;

			this.Config.SenderGmail = _ConditionSettingInput.Gmail;
			this.Config.SenderGmailPassword = _ConditionSettingInput.GmailPassword;
			this.Config.GoogleSheetUrl = _ConditionSettingInput.GoogleSheetUrl;
			this.Config.ConditionList = _ConditionSettingInput.Conditions;
			// Overwritten on every save with the value given to the constructor.
			this.Config.GroupRestrictionSheetUrl = _RestrictionGoogleSheetUrl;
		}

		protected async override Task OnStartAsync()
		{
			await base.OnStartAsync();

			// The password stays hidden until OnStopAsync shows it again.
			_ConditionSettingInput.HidePassword();
		}

		protected async override Task OnStopAsync()
		{
			await base.OnStopAsync();

			_ConditionSettingInput.ShowPassword();
		}
	}
}

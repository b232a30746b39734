/*
 * Builds the monitor's settings window on top of a base form that manages a profile, an Engine and
 * a Configuration. The constructor creates every input, and CreateInputGroupsAboveStartButton
 * hands them to the base form. LoadFromConfigAsync and SaveToConfigAsync copy values between those
 * inputs and Config field by field, so a new setting needs a field, a constructor line, a list
 * entry and a line in both methods. Starting a run hides the sender password and stopping shows it
 * again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Utilities;
using HttpBotFramework.GUI;
using HttpBotFramework.GUI.Inputs;

namespace GroupsMonitorXCore
{
    public class MainForm : MainFormWithCombinedProfile<Engine, Configuration>
    {
        /// <summary>
        /// Defaults to no restriction sheet, several recipients and allowing use without login.
        /// </summary>
        public MainForm()
            : this(null, true, true)
        {
        }

        /// <summary>
        /// multipleRecipient is passed to the condition input; restrictionGoogleSheetUrl is kept
        /// only to be written to Config on save.
        /// </summary>
        public MainForm(string restrictionGoogleSheetUrl, bool multipleRecipient, bool allowNoLogin)
            : base(true, allowNoLogin)
        {
            _MultipleRecipient = multipleRecipient;
            _RestrictionGoogleSheetUrl = restrictionGoogleSheetUrl;

            _licenseKey = new TextBox("LicenseKey", "Application License Key!!!", int.MaxValue, false, true, false);
            _RunForeverInput = new CheckBox("RunForever", "Run forever");
            _NumOfPostsInput = new NumberOfPostToProcessInput(true);
            _ConditionSettingInput = new ConditionAndActionSettingInput(multipleRecipient);
            // Each pause is a separate input and a separate Config value; Sleep is the pause
            // between posts.
            _Sleep = new TimeSpanInput("Sleep", "Number of seconds to sleep between posts");
            _SleepBetweenPagesInput = new TimeSpanInput("SleepBetweenPages", "Number of seconds to sleep between pages");
            _SleepBetweenGroupsInput = new TimeSpanInput("SleepBetweenGroupss", "Number of seconds to sleep between groups");
            _SleepBetweenRoundsInput = new TimeSpanInput("SleepBetweenRounds", "Number of seconds to sleep between rounds");
            _SleepDailyFromInput = new TimeInput("SleepDailyFrom", "Sleep daily from");
            _SleepDailyToInput = new TimeInput("SleepDailyTo", "Sleep daily to");
        }

        TextBox _licenseKey;

        CheckBox _RunForeverInput;
        bool _MultipleRecipient;
        string _RestrictionGoogleSheetUrl;

        public override string Title
        {
            get { return "GroupsMonitorX"; }
        }

        private NumberOfPostToProcessInput _NumOfPostsInput;
        private ConditionAndActionSettingInput _ConditionSettingInput;
        private TimeSpanInput _Sleep;
        private TimeSpanInput _SleepBetweenPagesInput;
        private TimeSpanInput _SleepBetweenGroupsInput;
        private TimeSpanInput _SleepBetweenRoundsInput;
        private TimeInput _SleepDailyFromInput;
        private TimeInput _SleepDailyToInput;

        protected override Base[] CreateInputGroupsAboveStartButton()
        {
            // The profile input from the base form comes first; the rest follow in the order they
            // are added here.
            var list = new List<Base>();

            list.Add(base.GetProfileInput());

            list.Add(_licenseKey);

            list.Add(_NumOfPostsInput);
            list.Add(_RunForeverInput);
            list.Add(_Sleep);
            list.Add(_SleepBetweenPagesInput);
            list.Add(_SleepBetweenGroupsInput);
            list.Add(_SleepBetweenRoundsInput);
            list.Add(_SleepDailyFromInput);
            list.Add(_SleepDailyToInput);
            list.Add(_ConditionSettingInput);

            return list.ToArray();
        }

        protected sealed override async Task LoadFromConfigAsync()
        {
            _licenseKey.TextValue = Config.LicenseKey;

            _RunForeverInput.IsChecked = Config.IsRunForever;

            // A null post count leaves the box unchecked and the number untouched; any value
            // checks the box and shows it.
            var num = Config.NumberOfPostsToProcess;
            _NumOfPostsInput.IsChecked = num.HasValue;
            if (num.HasValue)
            {
                _NumOfPostsInput.Number = Config.NumberOfPostsToProcess.Value;
            }

            _Sleep.TimeSpanValue = Config.Sleep;
            _SleepBetweenPagesInput.TimeSpanValue = Config.SleepBetweenPages;
            _SleepBetweenGroupsInput.TimeSpanValue = Config.SleepBetweenGroup;
            _SleepBetweenRoundsInput.TimeSpanValue = Config.SleepBetweenRound;
            _SleepDailyFromInput.Value = Config.SleepDailyFrom;
            _SleepDailyToInput.Value = Config.SleepDailyTo;

            // The sender address, password, recipients and both sheet links all live on the one
            // condition input.
            _ConditionSettingInput.Gmail = Config.SenderGmail;
            _ConditionSettingInput.GmailPassword = Config.SenderGmailPassword;
            _ConditionSettingInput.SendEmailTo = Config.SendEmailToGmail;
            _ConditionSettingInput.GoogleSheetUrl = Config.GoogleSheetUrl;
            _ConditionSettingInput.SearchConditionsGoogleSheetUrl = Config.SearchConditionsGoogleSheetUrl;
        }

        protected sealed override async Task SaveToConfigAsync()
        {
            Config.LicenseKey = _licenseKey.TextValue;
            Config.IsRunForever = _RunForeverInput.IsChecked;

            // An unchecked box saves null, so the next load leaves it unchecked again and load and
            // save stay symmetric.
            if (_NumOfPostsInput.IsChecked)
            {
                Config.NumberOfPostsToProcess = _NumOfPostsInput.Number;
            }
            else
            {
                Config.NumberOfPostsToProcess = null;
            }

            Config.Sleep = _Sleep.TimeSpanValue;
            Config.SleepBetweenPages = _SleepBetweenPagesInput.TimeSpanValue;
            Config.SleepBetweenGroup = _SleepBetweenGroupsInput.TimeSpanValue;
            Config.SleepBetweenRound = _SleepBetweenRoundsInput.TimeSpanValue;
            Config.SleepDailyFrom = _SleepDailyFromInput.Value;
            Config.SleepDailyTo = _SleepDailyToInput.Value;

            Config.SenderGmail = _ConditionSettingInput.Gmail;
            Config.SendEmailToGmail = _ConditionSettingInput.SendEmailTo;
            Config.SenderGmailPassword = _ConditionSettingInput.GmailPassword;
            Config.GoogleSheetUrl = _ConditionSettingInput.GoogleSheetUrl;
            Config.SearchConditionsGoogleSheetUrl = _ConditionSettingInput.SearchConditionsGoogleSheetUrl;
            // Set from the constructor argument rather than an input and never read back in
            // LoadFromConfigAsync, so each save overwrites it with the value this form was built
            // with.
            Config.GroupRestrictionSheetUrl = _RestrictionGoogleSheetUrl;
        }

        protected override async Task OnStartAsync()
        {
            // The base start logic runs before the password is hidden; on stop the base logic also
            // runs first.
            await base.OnStartAsync();

            _ConditionSettingInput.HidePassword();

        }

        protected override async Task OnStopAsync()
        {
            await base.OnStopAsync();

            _ConditionSettingInput.ShowPassword();
        }
    }
}

/*
 * Builds the settings window for the engine. The constructor creates every input,
 * CreateInputGroupsAboveStartButton hands them to the base form in a fixed order, and the two
 * config methods copy each value between its input and Config. Three constructor arguments are
 * kept in fields and pushed into Config instead of being shown as inputs: the default sheet URL on
 * load, and the allowed-groups sheet and the detail-fields flag on save. Whatever was stored under
 * those names is replaced each time.
 */
using TalnoVelCore;
using HttpBotFramework.GUI.Inputs;
using HttpBotFramework.Utilities;
using System;
using System.Threading.Tasks;
using static PelmeVo.Properties.Settings;

namespace PelmeVo
{
    public class MainForm : HttpBotFramework.GUI.MainFormWithCombinedProfile<PelmeVo.Engine, PelmeVo.Configuration>
    {
        private TextBox _licenseKey;
        private MultipleUrlInput _GroupUrlsInput;
        private MultipleUrlInput _GroupUrlsNoApproveInput;
        private UrlInput _GoogleSheetUrlInput;
        private TimeSpanInput _SleepInput;
        private HttpBotFramework.GUI.Inputs.CheckBox _RunForeverInput;
        private HttpBotFramework.GUI.Inputs.CheckBox _AnsweredQuestionOnlyInput;
        private HttpBotFramework.GUI.Inputs.CheckBox _AnsweredQuestionOnlyNoApproveInput;
        private HttpBotFramework.GUI.Inputs.TimeSpanInput _SleepBetweenRoundsInput;
        private HttpBotFramework.GUI.Inputs.TimeSpanInput _WaitingHoursForNonAnsweredRequest;

        /// <summary>
        /// Passes null for the allowed-groups sheet, so SaveToConfigAsync stores null there, and
        /// leaves the other arguments at their defaults.
        /// </summary>
        public MainForm() : this(null)
        {
        }

        string _DefaultGoogleSheetUrl = "";
        /// <summary>
        /// Null unless given to the constructor; written to Config.GoogleSheetOfAllowedGroupUrls on
        /// every save.
        /// </summary>
        string _GoogleSheetOfAllowedGroups = null;

        bool _OutputDetailFields = true;

        public MainForm(string googleSheetOfAllowedGroups, string defaultGoogleSheetUrl = "", bool outputDetailFields = true, bool canChangeGoogleSheetUrl = true) : base(false, false)
        {
            _OutputDetailFields = outputDetailFields;
            _DefaultGoogleSheetUrl = defaultGoogleSheetUrl;
            _GoogleSheetOfAllowedGroups = googleSheetOfAllowedGroups;
            _licenseKey = new TextBox("LicenseKey", "Application License Key!!!", Int32.MaxValue, false, true);
            _GroupUrlsInput = new HttpBotFramework.GUI.Inputs.MultipleUrlInput("GroupUrl", "URL of group (approve requests)", true);
            _GroupUrlsNoApproveInput = new HttpBotFramework.GUI.Inputs.MultipleUrlInput("GroupUrlNoApprove", "URL of group (dont approve requests)", true);
            _GoogleSheetUrlInput = new HttpBotFramework.GUI.Inputs.UrlInput("GoogleSheetUrl", "URL of google spreadsheet", false, false);
            _SleepInput = new TimeSpanInput("Sleep", "Number of seconds to sleep between approve");
            _RunForeverInput = new CheckBox("RunForever", "Run forever");
            _AnsweredQuestionOnlyInput = new CheckBox("AnsweredOnly", "Select Answered Questions (Approve requests)");
            _AnsweredQuestionOnlyNoApproveInput = new CheckBox("AnsweredOnlyNoApprove", "Select Answered Questions (dont approve requests)");
            _SleepBetweenRoundsInput = new TimeSpanInput("SleepBetweenRounds", "Number of seconds to sleep between rounds");
            // Unlike the two sleep inputs, this one is given a unit of hours instead of keeping
            // the input's own default.
            _WaitingHoursForNonAnsweredRequest = new TimeSpanInput("WaitingHoursForNonAnsweredRequest", "Waiting time for non answers request (hours)", 1, TimeSpanInput.Units.Hour);


            // Height is set to 700 only when the form is first shown, since Shown fires once per
            // form.
            Shown += MainForm_Shown;
        }

        private void MainForm_Shown(object sender, EventArgs e)
        {
            Height = 700;
        }

        public override string Title
        {
            get { return "TalnoVel X"; }
        }
        protected override HttpBotFramework.GUI.Inputs.Base[] CreateInputGroupsAboveStartButton()
        {
            // Each no-approve group input comes before the approve one, and each group URL list is
            // directly followed by its answered-questions checkbox.
            return new HttpBotFramework.GUI.Inputs.Base[] {
                GetProfileInput(),
                _licenseKey,
                _GroupUrlsNoApproveInput,
                _AnsweredQuestionOnlyNoApproveInput,
                _GroupUrlsInput,
                _AnsweredQuestionOnlyInput,
                _WaitingHoursForNonAnsweredRequest,
                _GoogleSheetUrlInput,
                _SleepInput,
                _RunForeverInput,
                _SleepBetweenRoundsInput
            };
        }

        /// <summary>
        /// Contains no await, so it finishes before returning its task.
        /// </summary>
        protected override async Task LoadFromConfigAsync()
        {
            // Overwritten with the constructor argument on every load, since no input holds it.
            Config.DefaultGoogleSheetUrl = _DefaultGoogleSheetUrl;
            _licenseKey.TextValue = Config.LicenseKey;
            _GroupUrlsInput.Urls = Config.GroupUrls;
            _GoogleSheetUrlInput.TextValue = Config.GoogleSheetUrl;
            _GroupUrlsNoApproveInput.Urls = Config.GroupUrlsNoApprove;
            _SleepInput.TimeSpanValue = Config.Sleep;
            _RunForeverInput.IsChecked = Config.IsRunForever;
            _AnsweredQuestionOnlyInput.IsChecked = Config.IsAnsweredQuestionsOnly;
            _AnsweredQuestionOnlyNoApproveInput.IsChecked = Config.IsAnsweredQuestionsOnlyNoApprove;
            _SleepBetweenRoundsInput.TimeSpanValue = Config.SleepBetweenRounds;
            _WaitingHoursForNonAnsweredRequest.TimeSpanValue = Config.WaitingHoursForNonAnsweredRequest;
        }
        /// <summary>
        /// Reads every input back into Config, then adds the two constructor values that have no
        /// input, so a save also stores them.
        /// </summary>
        protected override async Task SaveToConfigAsync()
        {
            Config.LicenseKey = _licenseKey.TextValue;
            Config.GoogleSheetOfAllowedGroupUrls = _GoogleSheetOfAllowedGroups;
            Config.GroupUrls = _GroupUrlsInput.Urls;
            Config.GoogleSheetUrl = _GoogleSheetUrlInput.TextValue;
            Config.GroupUrlsNoApprove = _GroupUrlsNoApproveInput.Urls;
            Config.Sleep = _SleepInput.TimeSpanValue;
            Config.IsRunForever = _RunForeverInput.IsChecked;
            Config.IsAnsweredQuestionsOnly = _AnsweredQuestionOnlyInput.IsChecked;
            Config.IsAnsweredQuestionsOnlyNoApprove = _AnsweredQuestionOnlyNoApproveInput.IsChecked;
            Config.SleepBetweenRounds = _SleepBetweenRoundsInput.TimeSpanValue;
            Config.WaitingHoursForNonAnsweredRequest = _WaitingHoursForNonAnsweredRequest.TimeSpanValue;
            // Comes from the constructor only; the form has no checkbox for it.
            Config.WithDetailFields = _OutputDetailFields;
        }
    }
}

/*
 * Builds the settings window for the engine and moves values between its input controls, the
 * stored configuration and the engine's start options. LoadFromConfig fills the controls from
 * Config, ValidateInput checks and tidies the typed values, and SaveToConfig writes them back to
 * Config. SetStartEngineOptions reads only from Config, never from the controls, so an edit
 * reaches the engine only after SaveToConfig has stored it. The allowed-groups sheet value is the
 * one option that bypasses Config: it comes from the constructor argument.
 */
using System;
using System.Linq;
using Utilities;
using Utilities.UI.InputGroups;

namespace TalnoVelCore {
    public class MainForm : Utilities.UI.MainForm<Engine, Options, Configuration> {

        TextBox _LoginIdInput;
        MultilineTextBox _GroupUrlsInput;
        MultilineTextBox _GroupUrlsNoApproveInput;
        /// <summary>
        /// Has no input control and is never saved to Config; it is stays null when the
        /// parameterless constructor is used.
        /// </summary>
        string _GoogleSheetOfAllowedGroups = null;
        TextBox _GoogleSheetUrlInput;
        TextBox _SleepInput;
        CheckBox _RunForeverInput;
        CheckBox _AnsweredQuestionOnlyInput;
        CheckBox _AnsweredQuestionOnlyNoApproveInput;
        TextBox _SleepBetweenRoundsInput;

        /// <summary>
        /// Delegates with null, so the engine then receives a null GoogleSheetOfAllowedGroupUrls.
        /// </summary>
        public MainForm( ):this( null ) { }

        public MainForm( string googleSheetOfAllowedGroups ) {
            _GoogleSheetOfAllowedGroups = googleSheetOfAllowedGroups;

            _LoginIdInput = new TextBox(
                "LoginId",
                "Facebook ID",
                int.MaxValue );

            _GroupUrlsInput = new MultilineTextBox(
                "GroupUrl",
                "URL of group (approve requests)",
                120 );

            _GroupUrlsNoApproveInput = new MultilineTextBox(
                "GroupUrlNoApprove",
                "URL of group (dont approve requests)",
                120 );

            _GoogleSheetUrlInput = new TextBox(
                "GoogleSheetUrl",
                "URL of google spreadsheet",
                int.MaxValue );

            _SleepInput = new TextBox(
                "Sleep",
                "Number of seconds to sleep between approve",
                50 );

            _RunForeverInput = new CheckBox(
                "RunForever",
                "Run forever" );

            _AnsweredQuestionOnlyInput = new CheckBox(
                "AnsweredOnly",
                "Select Answered Questions (Approve requests)" );

            _AnsweredQuestionOnlyNoApproveInput = new CheckBox(
                "AnsweredOnlyNoApprove",
                "Select Answered Questions (dont approve requests)");

            _SleepBetweenRoundsInput = new TextBox(
                "SleepBetweenRounds",
                "Number of seconds to sleep between rounds",
                int.MaxValue );            
        }

        public override string Title {
            get {
                return "TalnoVel";
            }
        }

        protected override InputGroup[] CreateInputGroupsAboveStartButton( ) {
            return new InputGroup[] {
                _LoginIdInput,
                _GroupUrlsNoApproveInput,
                _AnsweredQuestionOnlyNoApproveInput,
                _GroupUrlsInput,
                _AnsweredQuestionOnlyInput,                
                _GoogleSheetUrlInput,
                _SleepInput,
                _RunForeverInput,
                _SleepBetweenRoundsInput
            };
        }

        /// <summary>
        /// LoginPassword and IsReuseProfile have no control on this form, so whatever Config
        /// already holds for them is passed through unchanged.
        /// </summary>
        protected override void SetStartEngineOptions( Options option ) {
            option.LoginId = Config.LoginId;
            option.LoginPassword = Config.LoginPassword;
            option.GroupUrls = Config.GroupUrls;
            option.GroupUrlsNoApprove = Config.GroupUrlsNoApprove;
            option.GoogleSheetUrl = Config.GoogleSheetUrl;
            option.Sleep = Config.Sleep;
            option.IsRunForever = Config.IsRunForever;
            option.IsAnsweredQuestionsOnly = Config.IsAnsweredQuestionsOnly;
            option.IsAnsweredQuestionsOnlyNoApprove = Config.IsAnsweredQuestionsOnlyNoApprove;
            option.SleepBetweenRounds = Config.SleepBetweenRounds;
            option.IsReuseProfile = Config.IsReuseProfile;
            // Taken from the constructor argument rather than from Config.
            option.GoogleSheetOfAllowedGroupUrls = _GoogleSheetOfAllowedGroups;
        }

        protected override void LoadFromConfig( ) {
            _LoginIdInput.Value = Config.LoginId;
            _GroupUrlsInput.Lines = Config.GroupUrls;
            _GoogleSheetUrlInput.Value = Config.GoogleSheetUrl;
            _GroupUrlsNoApproveInput.Lines = Config.GroupUrlsNoApprove;
            // "f0" drops the fractional seconds so the text can be parsed back as an integer, e.g.
            // 30 s gives "30" and 2.6 s gives "3".
            _SleepInput.Value = Config.Sleep.TotalSeconds.ToString( "f0" );
            _RunForeverInput.IsChecked = Config.IsRunForever;
            _AnsweredQuestionOnlyInput.IsChecked = Config.IsAnsweredQuestionsOnly;
            _AnsweredQuestionOnlyNoApproveInput.IsChecked = Config.IsAnsweredQuestionsOnlyNoApprove;
            _SleepBetweenRoundsInput.Value = Config.SleepBetweenRounds.TotalSeconds.ToString( "f0" );
        }

        protected override void SaveToConfig( ) {
            Config.LoginId = _LoginIdInput.Value;
            Config.GroupUrls = _GroupUrlsInput.Lines;
            Config.GoogleSheetUrl = _GoogleSheetUrlInput.Value;
            Config.GroupUrlsNoApprove = _GroupUrlsNoApproveInput.Lines;
            // Int32.Parse throws on blank, non-numeric or out-of-range text; ValidateInput applies
            // the matching integer check to this field.
            Config.Sleep = TimeSpan.FromSeconds( Int32.Parse( _SleepInput.Value ) );
            Config.IsRunForever = _RunForeverInput.IsChecked;
            Config.IsAnsweredQuestionsOnly = _AnsweredQuestionOnlyInput.IsChecked;
            Config.IsAnsweredQuestionsOnlyNoApprove = _AnsweredQuestionOnlyNoApproveInput.IsChecked;
            Config.SleepBetweenRounds = TimeSpan.FromSeconds( int.Parse( _SleepBetweenRoundsInput.Value ) );
        }

        /// <summary>
        /// Validation also rewrites both URL lists, so the lists later saved are trimmed and free
        /// of blank lines, e.g. ["  a ", "", "b"] becomes ["a", "b"].
        /// </summary>
        protected override void ValidateInput( ) {
            ValidateNonEmpty( _LoginIdInput, "Facebook ID" );
            _GroupUrlsInput.Lines = _GroupUrlsInput.Lines
                .Select( l => l.Trim( ) ).Where( l => l.Length > 0 ).ToArray( );
            _GroupUrlsNoApproveInput.Lines = _GroupUrlsNoApproveInput.Lines
                .Select( l => l.Trim( ) ).Where( l => l.Length > 0 ).ToArray( );
            // Either list may be empty on its own; only both being empty after trimming is
            // rejected.
            if ( _GroupUrlsInput.Lines.Length + _GroupUrlsNoApproveInput.Lines.Length == 0 ) {
                throw new Exception( "URL of group cannot be all empty" );
            }
            // The spreadsheet URL is required even though the group URLs are typed in directly.
            ValidateNonEmpty( _GoogleSheetUrlInput, "URL of google spreadsheet" );
            // The 0 to Int32.MaxValue range matches what Int32.Parse in SaveToConfig accepts, and
            // it rules out negative sleeps.
            ValidateIsInteger( _SleepInput, "Sleep", 0, Int32.MaxValue );
            ValidateIsInteger( _SleepBetweenRoundsInput, "Sleep between rounds", 0, Int32.MaxValue );
        }
    }
}

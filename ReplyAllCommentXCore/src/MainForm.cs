/*
 * Builds the settings window for the reply bot. The constructor creates each input, and
 * CreateInputGroupsAboveStartButton sets the order they are shown in. LoadFromConfigAsync copies
 * Config into the inputs, and SaveToConfigAsync copies them back. The after-batch sleep input is
 * enabled only while the stop-after-one-batch box is unchecked. That state is reapplied on toggle,
 * after loading and after stopping.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using HttpBotFramework.FacebookModels;
using HttpBotFramework.GUI;
using HttpBotFramework.GUI.Inputs;
using HttpBotFramework.Utilities;
using ReplySettings;
using LicenseChecker;

namespace ReplyAllCommentXCore
{
    public class MainForm : MainFormWithCombinedProfile<Engine, Configuration>
    {
        public MainForm()
          : this(null)
        {
        }

        /// <summary>
        /// The argument is not shown in any input. It is only kept to be written into Config on
        /// every save. The parameterless constructor passes null.
        /// </summary>
        public MainForm(string googleSheetOfAllowedGroupUrls) : base(false, false)
        {
            _GoogleSheetOfAllowedGroupUrls = googleSheetOfAllowedGroupUrls;

            _LicenseKey = new TextBox(nameof(Configuration.LicenseKey),
                                      "Application License Key!!!");

            _UrlsInput = new MultipleUrlInput("URLs",
                          "URL of posts");

            _SleepInput = new TimeSpanInput(
                                nameof(Config.Sleep),
                                "Number of seconds to wait before processing next comment");

            _WordMessagesInput = new ReplySettingInput("WordReplySetting",
                                       "Search words and Messages", "comment", true, true);

            _DefaultMessagesInput = new ReplySettingInput("DefaultReplySetting",
                                                          "Default Messages",
                                                          "comment", false, true);

            _MaxReplyPerCommentInput = new IntTextBox(
                                        "MaxReplyPerComment",
                                        "Maximum number of replies for each comment",
                                        1, default);

            _TagAuthorInput = new CheckBox(
                                  "TagAuthor",
                                  "Tag comment author");

            // The change handler reapplies the enabled state of the after-batch sleep input each
            // time this box is toggled.
            _IsStopAfterOneBatchInput = new CheckBox(
                                            "IsSleepAfterOneBatch",
                                            "After sending one batch of replies, stop the bot",
                                            (_1, _2) => OnStopAfterOneBatchCheckChanged());
            _BatchCountInput = new IntTextBox(
                                nameof(Config.BatchCount),
                                "Number of replies to send in a batch",
                                1, default);

            _SleepAfterBatchMessageInput = new TimeSpanInput(
                                "SleepAfterBatchMsg",
                                "Number of seconds to wait after sending one batch of replies");

            _MaxFailureInput = new IntTextBox("MaxFailure",
                                              @"Max number of consecutive failures",
                                              0, default);
        }

       

        public override string Title => "Reply All Comment X";
       

        #region start button

        /// <summary>
        /// The array order is the on-screen order, with the profile input first.
        /// </summary>
        protected override Base[] CreateInputGroupsAboveStartButton()
        {
            return new Base[]
            {
                GetProfileInput(),
                _LicenseKey,
                _UrlsInput,
                _WordMessagesInput,
                _DefaultMessagesInput,
                _MaxReplyPerCommentInput,
                _TagAuthorInput,
                _SleepInput,
                _BatchCountInput,
                _IsStopAfterOneBatchInput,
                _SleepAfterBatchMessageInput,
                _MaxFailureInput
            };
        }

        protected override async Task LoadFromConfigAsync()
        {
            _LicenseKey.TextValue = Config.LicenseKey;
            _UrlsInput.Lines = Config.Urls;

            // Config keeps all reply settings in one list, and IsDefault sends each entry to
            // exactly one of the two inputs. Saving concatenates word entries before default ones.
            // For example, a stored list [D1, W1, W2] loads as word [W1, W2] and default [D1],
            // then saves back as [W1, W2, D1].
            _WordMessagesInput.ReplyInfos = Config.ReplyInfos.Where(r => !r.IsDefault).ToArray();
            _DefaultMessagesInput.ReplyInfos = Config.ReplyInfos.Where(r => r.IsDefault).ToArray();

            _MaxReplyPerCommentInput.Value = Config.MaxNumberOfRepliesPerComment;
            _TagAuthorInput.IsChecked = Config.TagCommentAuthor;

            _SleepInput.TimeSpanValue = Config.Sleep;
            _BatchCountInput.Value = Config.BatchCount;
            _SleepAfterBatchMessageInput.TimeSpanValue = Config.SleepAfterBatchReplies;
            _IsStopAfterOneBatchInput.IsChecked = Config.IsStopAfterOneBatch;
            // This is called explicitly after the checkbox is set from Config, so the sleep
            // input's enabled state matches the loaded value.
            OnStopAfterOneBatchCheckChanged();

            _MaxFailureInput.Value = Config.MaxConsecutiveFailure;
        }

        protected override async Task SaveToConfigAsync()
        {
            Config.LicenseKey = _LicenseKey.TextValue;
            Config.Urls = _UrlsInput.Lines;

            Config.ReplyInfos = _WordMessagesInput.ReplyInfos.Concat(
                                _DefaultMessagesInput.ReplyInfos).ToArray();

            Config.MaxNumberOfRepliesPerComment = _MaxReplyPerCommentInput.Value;
            Config.TagCommentAuthor = _TagAuthorInput.IsChecked;

            Config.Sleep = _SleepInput.TimeSpanValue;
            Config.IsStopAfterOneBatch = _IsStopAfterOneBatchInput.IsChecked;
            Config.BatchCount = _BatchCountInput.Value;
            Config.SleepAfterBatchReplies = _SleepAfterBatchMessageInput.TimeSpanValue;
            // The value comes from the constructor argument rather than from an input, so each
            // save overwrites what Config held. When the parameterless constructor was used, that
            // value is null.
            Config.UrlOfAllowedGroupUrls = _GoogleSheetOfAllowedGroupUrls;

            Config.MaxConsecutiveFailure = _MaxFailureInput.Value;
        }

        protected override async Task OnStopAsync()
        {
            // The base stop handling runs first. The sleep input's enabled state is then reapplied
            // so it follows the stop-after-one-batch box again.
            await base.OnStopAsync();

            OnStopAfterOneBatchCheckChanged();
        }
        

        void OnStopAfterOneBatchCheckChanged()
        {
            // When the box is checked, the sleep input is disabled; when it is unchecked, the
            // input is enabled.
            _SleepAfterBatchMessageInput.SetEnabled(!_IsStopAfterOneBatchInput.IsChecked);
        }

        TextBox _LicenseKey;
        MultipleUrlInput _UrlsInput;
        TimeSpanInput _SleepInput;
        ReplySettingInput _WordMessagesInput;
        ReplySettingInput _DefaultMessagesInput;
        IntTextBox _MaxReplyPerCommentInput;
        CheckBox _TagAuthorInput;
        CheckBox _IsStopAfterOneBatchInput;
        IntTextBox _BatchCountInput;
        TimeSpanInput _SleepAfterBatchMessageInput;
        IntTextBox _MaxFailureInput;
        /// <summary>
        /// This is set only in the constructor and read only in SaveToConfigAsync.
        /// </summary>
        private string _GoogleSheetOfAllowedGroupUrls;
        #endregion
    }
}

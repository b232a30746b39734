/*
 * Keeps the tool's settings under the app name through the base profile's typed read and write
 * helpers, and each getter passes a default value. Reply entries are stored as an array of XML
 * strings that ReplyInfo converts in both directions.
 */
using System;
using HttpBotFramework.Configuration;
using ReplySettings;

namespace ReplyAllCommentXCore
{
    public class Configuration : BotConfigurationWithCombinedProfile
    {
        protected override string AppName => "ReplyAllCommentX";

        public string LicenseKey
        {
            get { return ReadString("LicenseKey", ""); }
            set { WriteString("LicenseKey", value); }
        }

        public string[] Urls
        {
            // Stored under the singular key "Url", not the property name, so renaming either would
            // lose the saved addresses.
            get { return ReadStringArray("Url"); }
            set { WriteStringArray("Url", value); }
        }

        public ReplyInfo[] ReplyInfos
        {
            // FromConfigXmls and ToConfigXmls must agree on the XML format, or saved replies will
            // not read back.
            get { return ReplyInfo.FromConfigXmls(ReadStringArray("ReplyInfo")); }
            set { WriteStringArray("ReplyInfo", ReplyInfo.ToConfigXmls(value)); }
        }

        public TimeSpan Sleep
        {
            get { return ReadTimeSpan("Sleep", TimeSpan.FromSeconds(10)); }
            set { WriteTimeSpan("Sleep", value); }
        }

        public bool IsStopAfterOneBatch
        {
            get { return ReadBool("IsStopAfterOneBatch", false); }
            set { WriteBool("IsStopAfterOneBatch", value); }
        }

        public int MaxNumberOfRepliesPerComment
        {
            // The key is MaxReplyPerComment, and the default of 1 allows one reply per comment.
            get { return ReadInt("MaxReplyPerComment", 1); }
            set { WriteInt("MaxReplyPerComment", value); }
        }

        public bool TagCommentAuthor
        {
            get { return ReadBool("TagCommentAuthor", false); }
            set { WriteBool("TagCommentAuthor", value); }
        }

        public int BatchCount
        {
            get { return ReadInt("BatchCount", 100); }
            set { WriteInt("BatchCount", value); }
        }

        public TimeSpan SleepAfterBatchReplies
        {
            get { return ReadTimeSpan("SleepAfterBatchReplies", TimeSpan.FromMinutes(10)); }
            set { WriteTimeSpan("SleepAfterBatchReplies", value); }
        }

        public int MaxConsecutiveFailure
        {
            get { return ReadInt("MaxConsecutiveFailure", 999999); }
            set { WriteInt("MaxConsecutiveFailure", value); }
        }

        /// <summary>
        /// Unlike the other settings, this value is held only in memory and starts as null, and
        /// nothing here writes it to the profile.
        /// </summary>
        public string UrlOfAllowedGroupUrls { get; set; } = null;
        
    }
}

/*
 * Exposes the bot's settings as typed properties, most read and written under string keys through
 * the base class's Read/Write helpers with a fallback when a key is absent, while a few live only
 * on the instance.
 */
using HttpBotFramework.Configuration;
using System;

namespace PelmeVo
{
    public class Configuration : BotConfigurationWithCombinedProfile
    {
        protected override string AppName => "TalnoVelX";

        public string LicenseKey
        {
            get { return ReadString("LicenseKey", ""); }
            set { WriteString("LicenseKey", value); }
        }

        public string[] GroupUrls
        {
            // The stored key is the singular "GroupUrl", so values saved earlier are found only
            // under that name.
            get { return ReadStringArray("GroupUrl"); }
            set { WriteStringArray("GroupUrl", value); }
        }

        public string[] GroupUrlsNoApprove
        {
            get { return ReadStringArray("GroupUrlNoApprove"); }
            set { WriteStringArray("GroupUrlNoApprove", value); }
        }

        /// <summary>
        /// This value and the other auto-properties are kept only in memory and never written
        /// through the helpers.
        /// </summary>
        public string GoogleSheetOfAllowedGroupUrls { get; set; } = null;

        public string GoogleSheetUrl
        {
            // An unset key falls back to DefaultGoogleSheetUrl, which starts empty, so the result
            // is "" unless that property is assigned first.
            get { return ReadString("GoogleSheetUrl", DefaultGoogleSheetUrl); }
            set { WriteString("GoogleSheetUrl", value); }
        }

        public string DefaultGoogleSheetUrl { get; set; } = @"";

        public string GoogleSheetForGroupStatusUrl
        {
            get { return ReadString("GroupStatusGoogleSheetUrl", ""); }
            set { WriteString("GroupStatusGoogleSheetUrl", value); }
        }

        public bool WithDetailFields { get; set; } = true;

        public TimeSpan Sleep
        {
            get { return TimeSpan.FromSeconds(ReadInt("Sleep", 10)); }
            // The value is stored as whole seconds, rounded, so 2.6 s is saved as 3.
            set { WriteInt("Sleep", (int)Math.Round(value.TotalSeconds)); }
        }

        public bool IsRunForever
        {
            get { return ReadBool("RunForever", false); }
            set { WriteBool("RunForever", value); }
        }

        public bool IsAnsweredQuestionsOnly
        {
            get { return ReadBool("AnsweredQuestionsOnly", false); }
            set { WriteBool("AnsweredQuestionsOnly", value); }
        }

        public bool IsAnsweredQuestionsOnlyNoApprove
        {
            get { return ReadBool("AnsweredQuestionsOnlyNoApprove", false); }
            set { WriteBool("AnsweredQuestionsOnlyNoApprove", value); }
        }

        public TimeSpan SleepBetweenRounds
        {
            get { return TimeSpan.FromSeconds(ReadInt("SleepBetweenRounds", 10)); }
            // This setter truncates instead of rounding, so 2.6 s is saved as 2.
            set { WriteInt("SleepBetweenRounds", (int)value.TotalSeconds); }
        }

        public TimeSpan WaitingHoursForNonAnsweredRequest
        {
            get { return TimeSpan.FromHours(ReadInt("WaitingHoursForNonAnsweredRequest", 1)); }
            // Only whole hours are kept: 90 minutes is saved as 1, and anything under an hour is
            // saved as 0.
            set { WriteInt("WaitingHoursForNonAnsweredRequest", (int)value.TotalHours); }
        }
    }
}

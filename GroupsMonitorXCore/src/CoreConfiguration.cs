/*
 * Defines the saved run settings that the monitor shares: the licence key, the login and
 * run-forever flags, a post limit and the pause intervals. Each one is read from and written to
 * the base class's store under a fixed key, with a default returned when nothing is saved.
 */
using System;
using System.Collections.Generic;
using HttpBotFramework.Configuration;

namespace GroupsMonitorXCore
{
    public abstract class CoreConfiguration : BotConfigurationWithCombinedProfile
    {
        public bool RunWithoutLogin
        {
            get { return ReadBool("RunWithoutLogin", false); }
            set { WriteBool("RunWithoutLogin", value); }
        }

        public string LicenseKey
        {
            get { return ReadString("LicenseKey", ""); }
            set { WriteString("LicenseKey", value); }
        }

        public bool IsRunForever
        {
            get { return ReadBool("RunForever", true); }
            set { WriteBool("RunForever", value); }
        }

        public int? NumberOfPostsToProcess
        {
            // Returns null when no limit has been saved; the value is stored under the key
            // NumberOfPosts.
            get { return ReadNullableInt("NumberOfPosts", null); }
            set { WriteNullableInt("NumberOfPosts", value); }
        }

        public TimeSpan Sleep
        {
            get { return ReadTimeSpan("Sleep", TimeSpan.FromSeconds(10)); }
            set { WriteTimeSpan("Sleep", value); }
        }

        public TimeSpan SleepBetweenPages
        {
            get { return ReadTimeSpan("SleepBetweenPages", TimeSpan.FromSeconds(10)); }
            set { WriteTimeSpan("SleepBetweenPages", value); }
        }

        public TimeSpan SleepBetweenGroup
        {
            get { return ReadTimeSpan("SleepBetweenGroup", TimeSpan.FromSeconds(30)); }
            set { WriteTimeSpan("SleepBetweenGroup", value); }
        }

        public TimeSpan SleepBetweenRound
        {
            get { return ReadTimeSpan("SleepBetweenRound", TimeSpan.FromMinutes(10)); }
            set { WriteTimeSpan("SleepBetweenRound", value); }
        }

        /// <summary>
        /// Both daily bounds default to DateTime.MinValue when unset, so callers see MinValue
        /// rather than null when no window has been saved.
        /// </summary>
        public DateTime SleepDailyFrom
        {
            get { return ReadDateTime("SleepDailyFrom", DateTime.MinValue); }
            set { WriteDateTime("SleepDailyFrom", value); }
        }

        public DateTime SleepDailyTo
        {
            get { return ReadDateTime("SleepDailyTo", DateTime.MinValue); }
            set { WriteDateTime("SleepDailyTo", value); }
        }

        /// <summary>
        /// These two are plain auto-properties that are never read from or written to the store, so
        /// their values last only as long as this object.
        /// </summary>
        public string GroupRestrictionSheetUrl { get; set; }
        public IEnumerable<GroupSearchAction> GroupsSearchActions { get; set; }
    }
}

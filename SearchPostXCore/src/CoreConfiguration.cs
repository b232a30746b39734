/*
 * Holds the settings shared by the tool, each mapped to a storage key that is read and written
 * through the base profile's typed helpers, with a default used when the key has no value. Apart
 * from the last property, none keeps a field of its own, so every read calls the helper again.
 */
using System;

namespace SearchPostXCore
{
    public abstract class CoreConfiguration : HttpBotFramework.Configuration.BotConfigurationWithCombinedProfile
    {
        public bool RunWithoutLogin
        {
            get
            {
                return ReadBool("RunWithoutLogin", false);
            }
            set
            {
                WriteBool("RunWithoutLogin", value);
            }
        }
        public string LicenseKey
        {
            get
            {
                return ReadString("LicenseKey", "");
            }
            set
            {
                WriteString("LicenseKey", value);
            }
        }

        public string[] Urls
        {
            get
            {
                // Page addresses are kept as a string array under the singular key Url.
                return ReadStringArray("Url");
            }
            set
            {
                WriteStringArray("Url", value);
            }
        }

        public bool IsRunForever
        {
            get
            {
                // Stored under RunForever rather than the property name, and true when it has
                // never been set.
                return ReadBool("RunForever", true);
            }
            set
            {
                WriteBool("RunForever", value);
            }
        }


        public int? NumberOfPostsToProcess
        {
            get
            {
                // Stored under NumberOfPosts and null when unset, and a null value is passed on to
                // WriteNullableInt rather than skipped.
                return ReadNullableInt("NumberOfPosts", null);
            }
            set
            {
                WriteNullableInt("NumberOfPosts", value);
            }
        }

        public TimeSpan Sleep
        {
            get
            {
                // When nothing is stored, Sleep and SleepBetweenPages default to 10 seconds,
                // SleepBetweenGroup to 30 seconds and SleepBetweenRound to 10 minutes.
                return ReadTimeSpan("Sleep", TimeSpan.FromSeconds(10));
            }
            set
            {
                WriteTimeSpan("Sleep", value);
            }
        }

        public TimeSpan SleepBetweenPages
        {
            get
            {
                return ReadTimeSpan("SleepBetweenPages", TimeSpan.FromSeconds(10));
            }
            set
            {
                WriteTimeSpan("SleepBetweenPages", value);
            }
        }

        public TimeSpan SleepBetweenGroup
        {
            get
            {
                return ReadTimeSpan("SleepBetweenGroup", TimeSpan.FromSeconds(30));
            }
            set
            {
                WriteTimeSpan("SleepBetweenGroup", value);
            }
        }

        public TimeSpan SleepBetweenRound
        {
            get
            {
                return ReadTimeSpan("SleepBetweenRound", TimeSpan.FromMinutes(10));
            }
            set
            {
                WriteTimeSpan("SleepBetweenRound", value);
            }
        }

        /// <summary>
        /// Like SenderGmailPassword, this is held only in memory and stays null until assigned,
        /// because it is never written to the store.
        /// </summary>
        public string GroupRestrictionSheetUrl
        {
            get;
            set;
        } = null;
    }
}

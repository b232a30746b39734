/*
 * Maps each setting of the bot to a stored key through the base class's typed read and write
 * helpers, with AppName choosing where the keys live. Durations are kept as whole seconds and the
 * two group URL lists as arrays of single-line strings.
 */
using System;

namespace TalnoVelCore {
    /// <summary>
    /// Stores and reads this program's settings under the "TalnoVel" app name. Each property
    /// maps to one named key.
    /// </summary>
    public class Configuration : Utilities.Configuration {
        protected override string AppName {
            get { return "TalnoVel"; }
        }

        public string LoginId {
            get {
                return ReadString("LoginId");
            }
            set {
                WriteString("LoginId", value);
            }
        }
        /// <summary>
        /// Read-only here, like IsReuseProfile below: the class offers no setter, so these values
        /// can only be read.
        /// </summary>
        public string LoginPassword {
            get {
                return ReadString("LoginPassword");
            }
        }
        public bool IsReuseProfile {
            get {
                return ReadBool("ReuseProfile");
            }
        }
        public string[] GroupUrls {
            get {
                return ReadSingleLineStrings("GroupUrl");
            }
            set {
                WriteSingleLineStrings("GroupUrl", value);
            }
        }
        public string[] GroupUrlsNoApprove {
            get {
                return ReadSingleLineStrings("GroupUrlNoApprove");
            }
            set {
                WriteSingleLineStrings("GroupUrlNoApprove", value);
            }
        }
        public string GoogleSheetUrl {
            get {
                return ReadString("GoogleSheetUrl");
            } set {
                WriteString("GoogleSheetUrl", value);
            }
        }
        /// <summary>
        /// Stored as whole seconds, with 10 passed to ReadInt beside the key; the setter rounds, so
        /// 2.6 seconds is saved as 3, while SleepBetweenRounds casts and saves 2.6 as 2.
        /// </summary>
        public TimeSpan Sleep {
            get { return TimeSpan.FromSeconds(ReadInt("Sleep", 10)); }
            set { WriteInt("Sleep", (int)Math.Round(value.TotalSeconds)); }
        }
        public bool IsRunForever {
            get { return ReadBool("RunForever"); }
            set { WriteBool("RunForever", value); }
        }

        public bool IsAnsweredQuestionsOnly {
            get { return ReadBool("AnsweredQuestionsOnly"); }
            set { WriteBool("AnsweredQuestionsOnly", value); }
        }
        public bool IsAnsweredQuestionsOnlyNoApprove {
            get { return ReadBool("AnsweredQuestionsOnlyNoApprove"); }
            set { WriteBool("AnsweredQuestionsOnlyNoApprove", value); }
        }

        /// <summary>
        /// Same storage as Sleep, but the setter drops the fraction instead of rounding.
        /// </summary>
        public TimeSpan SleepBetweenRounds {
            get { return TimeSpan.FromSeconds(ReadInt("SleepBetweenRounds", 10)); }
            set { WriteInt("SleepBetweenRounds", (int)value.TotalSeconds); }
        }
    }
}

/*
 * Carries the engine's start settings, filled by the form from Config.
 * GoogleSheetOfAllowedGroupUrls alone comes from the form's constructor argument instead.
 */
using System;

namespace TalnoVelCore {	
    public class Options : Utilities.StartEngineOption {

		public string LoginId;
		public string LoginPassword;
		public bool IsReuseProfile;
		public string[] GroupUrls;
        public string[] GroupUrlsNoApprove;
        public string GoogleSheetUrl;
		public TimeSpan Sleep;
		public bool IsRunForever;
		public bool IsAnsweredQuestionsOnly;
        public bool IsAnsweredQuestionsOnlyNoApprove;
        public TimeSpan SleepBetweenRounds;
        public string GoogleSheetOfAllowedGroupUrls;
	}
}

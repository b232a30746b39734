using System;
using Utilities;

namespace TalnoVelCore {
    /// <summary>
    /// One join request. Container keeps its browser element and takes no part in EqualsTo.
    /// </summary>
    public class Request {
        public DateTime ScrapeTimeUTC = DateTime.Now;
        public int RowNumberInSpreadSheet = 0;
        public int CountOfUserAppearanceInSpreadsheet = 0;

        public class QuestionAndAnswer {
            public string Question;
            public string Answer;
        }

        public string GroupName;
        public string UserId;
        public string UserName;

        public DateTime? TimeUTC;

        public int? FriendCount;
        public int? FriendInGroupCount;
        public int? GroupInCommonCount;
        public int? OtherGroupCount;

        public string[] OtherFields;

        public string UserProfileUrl;

        public QuestionAndAnswer[] QuestionAndAnswers;
        public string Inviter;

        public Utilities.Browser.BrowserElement Container = null;

        /// <summary>
        /// Matches on GroupName and UserId plus the question-answer pairs in any order. A null req
        /// throws NullReferenceException.
        /// </summary>
        public bool EqualsTo( Request req ) {
            if(
                this.GroupName != req.GroupName ||
                this.UserId != req.UserId
           
            ) {
                return false;
            }
            // A null list equals only another null list, never an empty one.
            if( this.QuestionAndAnswers == null && req.QuestionAndAnswers == null ) {
                return true;
            }
            if( this.QuestionAndAnswers != null && req.QuestionAndAnswers == null ) {
                return false;
            }
            if( this.QuestionAndAnswers == null && req.QuestionAndAnswers != null ) {
                return false;
            }
            if(!(this.QuestionAndAnswers.Length == req.QuestionAndAnswers.Length )) {
                return false;
            }
            // Only this side's pairs are looked up in req, so with equal lengths [A, A] and [A, B]
            // count as equal.
            for( int i = 0 ; i < this.QuestionAndAnswers.Length ; i++ ) {
                var qa1 = this.QuestionAndAnswers[i];
                if( !Array.Exists( req.QuestionAndAnswers, qa2 =>
                    qa1.Question == qa2.Question &&
                    qa1.Answer == qa2.Answer
                ) ) {
                    return false;
                }
            }
            return true;
        }
    }  
}

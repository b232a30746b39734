using System;
using System.Linq;
using Utilities;
using Utilities.Browser;

namespace TalnoVelCore {
    /// <summary>
    /// One join request. Container keeps its browser element and takes no part in EqualsTo.
    /// A membership request is either scraped from the page, with Container set, or read back from
    /// a sheet row, with RowNumberInSpreadSheet set.
    /// </summary>
    public class Request {
        public class QuestionAndAnswer {
            public string Question {
                get;
                set;
            }
            public string Answer {
                get;
                set;
            }
        }
        public int RowNumberInSpreadSheet {
            get; set;
        }

        /// <summary>
        /// Unique per user
        /// </summary>
        public int CountOfUserAppearanceInSpreadsheet {
            get; set;
        }

        public DateTime ScrapeTimeUTC {
            get; set;
        } = DateTime.Now;
        public string GroupName {
            get;
            set;
        }

        public string UserName {
            get; set;
        }
        public string UserId {
            get; set;
        }
        public string UserProfileUrl {
            get; set;
        }
        public QuestionAndAnswer[] QuestionAndAnswers {
            get; set;
        }
        /// <summary>
        /// Flattens to question1, answer1, question2, answer2, and so on.
        /// </summary>
        public string[] QuestionAndAnswersPair {
            get {
                return QuestionAndAnswers.SelectMany(q => new string[] { q.Question, q.Answer }).ToArray();
            }
        }
        public DateTime? TimeUTC {
            get; set;
        }

        /// <summary>
        /// Number of friend that have this person
        /// </summary>
        public int? FriendCount {
            get; set;
        }
        /// <summary>
        /// Number of friend that have this person and join the group
        /// </summary>
        public int? FriendInGroupCount {
            get; set;
        }
        /// <summary>
        /// Number of group that join by this person
        /// </summary>
        public int? GroupInCommonCount {
            get; set;
        }
        /// <summary>
        /// Number of group that join by this person and those group are not joined with the group
        /// </summary>
        public int? OtherGroupCount { get; set; }
        /// <summary>
        /// other fields that is found but not recognized
        /// </summary>
        public string[] OtherFields {
            get; set;
        }

        /// <summary>
        /// calc on C# side, only for informational
        /// </summary>
        public string Inviter {
            get; set;
        }

        /// <summary>
        /// This is set only for scraped requests; approving and declining need it.
        /// </summary>
        public BrowserElement Container {
            get; set;
        }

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

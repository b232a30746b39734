/*
 * Holds one group to watch, its match conditions and an optional address; e-mail is sent only when
 * Email is non-empty.
 */
using System.Collections.Generic;

namespace GroupsMonitorXCore
{
    public class GroupSearchAction
    {
        public string Name { get; set; }
        public string Url { get; set; }
        public IEnumerable<MatchCondition> MatchConditions { get; set; }

        public string Email { get; set; }

        public bool SendEmail { get { return !string.IsNullOrEmpty(Email); } }
    }
}

/*
 * Pairs a match condition with an optional notification address.
 */
namespace GroupsMonitorXCore
{
    public class ConditionAndAction
    {
        public MatchCondition Condition;
        public string Email;
        /// <summary>
        /// True only when Email is neither null nor empty.
        /// </summary>
        public bool SendEmail => !string.IsNullOrEmpty(Email);
    }
}

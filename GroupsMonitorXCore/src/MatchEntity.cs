/*
 * Base for things a post can be matched against; an empty result array means no match.
 */
using HttpBotFramework.FacebookModels;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace GroupsMonitorXCore
{
    public abstract class MatchEntity
    {
        public abstract Task<string[]> FindFromContentAsync(Control control, string content, string urlOfEventInPostContent);

        protected const string WordSeparators = " \t.,!?:()\r\n\"'/";

        protected string[] SplitIntoUniqueWords(string text)
        {
            // Splitting is case-sensitive, so "Hi, hi! Hi" gives Hi and hi.
            return text.Split(WordSeparators.ToCharArray(), StringSplitOptions.RemoveEmptyEntries).Distinct().ToArray();
        }
    }
}

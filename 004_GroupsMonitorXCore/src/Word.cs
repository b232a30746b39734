/*
 * One search term: the test keeps each word from SplitIntoUniqueWords that equals Text ignoring
 * case when exact, contains it when not, or every word when AlwaysMatch is set.
 */
using HttpBotFramework.FacebookModels;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace GroupsMonitorXCore
{
    public class Word : MatchEntity
    {
        public string Text;
        public bool ExactMatch;
        public bool AlwaysMatch;

        public async override Task<string[]> FindFromContentAsync(Control control, string content, string urlOfEventInPostContent)
        {
            return SplitIntoUniqueWords(content).Where(w => {
                return AlwaysMatch ? true : (ExactMatch ? string.Compare(w, Text, true) == 0 : w.ToLower().Contains(Text.ToLower()));
            }).ToArray();
        }
    }
}

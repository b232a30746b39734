/*
 * One search term: the test keeps each word from SplitIntoUniqueWords that equals Text ignoring
 * case when exact, contains it when not, or every word when AlwaysMatch is set. An exact Text
 * that holds spaces is a phrase: it matches where the content holds it as whole words, ignoring case.
 */
using HttpBotFramework.FacebookModels;
using System;
using System.Linq;
using System.Text.RegularExpressions;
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
            if (ExactMatch && Text.Contains(' '))
                return Regex.Matches(content, @"(?<!\w)" + Regex.Escape(Text) + @"(?!\w)", RegexOptions.IgnoreCase).Cast<Match>().Select(m => m.Value).Distinct().ToArray();
            return SplitIntoUniqueWords(content).Where(w => {
                return AlwaysMatch ? true : (ExactMatch ? string.Compare(w, Text, true) == 0 : w.ToLower().Contains(Text.ToLower()));
            }).ToArray();
        }
    }
}

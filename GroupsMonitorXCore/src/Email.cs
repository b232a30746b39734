/*
 * Keeps the words of a post's content that System.Net.Mail.MailAddress can parse, and returns them
 * as an array.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

using HttpBotFramework.FacebookModels;

using System.Net.Mail;

namespace GroupsMonitorXCore
{
    public class Email : MatchEntity
    {
        public override async Task<string[]> FindFromContentAsync(Control control, string content, string urlOfEventInPostContent)
        {
            // Words are split as for Word but not on '.', which only ends a sentence after an
            // address. The at-sign test runs first, so only words that contain one are parsed.
            return content.Split(WordSeparators.Replace(".", "").ToCharArray(), StringSplitOptions.RemoveEmptyEntries).Select(w => w.TrimEnd('.')).Distinct().Where(w => w.Contains('@') && Email.IsValidEmail(w)).ToArray();
        }

        private static bool IsValidEmail(string text)
        {
            try
            {
                // Construction succeeding is the whole test, and only a FormatException counts as
                // invalid.
                var address = new MailAddress(text);
                return true;
            }
            catch (FormatException)
            {
                return false;
            }
        }
    }
}

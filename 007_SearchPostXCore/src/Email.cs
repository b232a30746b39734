/*
 * Matches a post by the e-mail addresses written in its text, returning each distinct word that
 * parses as an address.
 */
using HttpBotFramework.FacebookModels;
using HttpBotFramework.FacebookModels.CoreElements;
using System;
using System.Linq;
using System.Net.Mail;
using System.Threading.Tasks;
using Utilities;

namespace SearchPostXCore
{
	public class Email : MatchEntity
	{
		public override async Task<string[]> FindFromContentAsync(Control control, string content, string urlOfEventInPostContent)
		{
			var wordsInContent = SplitIntoUniqueWords(content);
			// The cheap '@' test runs first, so MailAddress parsing, which signals failure by
			// throwing, runs only on likely candidates.
			return wordsInContent.Where(w => w.Contains('@') && IsValidEmail(w)).ToArray();
		}

		private static bool IsValidEmail(string text)
		{
			try
			{
				var addr = new System.Net.Mail.MailAddress(text);
				return true;
			}
			catch (FormatException)
			{
				return false;
			}
		}
	}
}

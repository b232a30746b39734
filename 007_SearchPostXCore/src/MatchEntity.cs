/*
 * Base for the kinds of post match; subclasses report the strings they find, and
 * SplitIntoUniqueWords turns text into distinct words.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using HttpBotFramework.FacebookModels;

namespace SearchPostXCore
{
	public abstract class MatchEntity
	{
		public abstract Task<string[]> FindFromContentAsync(Control control, string content, string urlOfEventInPostContent);

		protected string[] SplitIntoUniqueWords(string text)
		{
			// "Hi, hi. Hi" gives ["Hi", "hi"], since duplicates are dropped case-sensitively.
			return text.Split(" \t.,!?:()\r\n\"'/".ToCharArray(), StringSplitOptions.RemoveEmptyEntries).Distinct().ToArray();
		}
	}

	
}

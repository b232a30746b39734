/*
 * Resolves a post's linked event to its name, returned as the single matched value, and caches
 * each name by event ID.
 */
using HttpBotFramework.FacebookModels;
using HttpBotFramework.FacebookModels.CoreElements;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using HttpBotFramework.Utilities;

namespace SearchPostXCore
{
	public class Event : MatchEntity
	{
		private static Dictionary<string, string> _EventNameCache = new Dictionary<string, string>();

		public override async Task<string[]> FindFromContentAsync(Control control, string content, string urlOfEventInPostContent)
		{
			// A post with no event link gives an empty array, never null.
			bool matched = !string.IsNullOrEmpty(urlOfEventInPostContent);
			if (matched == false)
			{
				return new string[0];
			}

			// check the cache
			var eventId = UrlHelper.GetIdOfEvent(urlOfEventInPostContent);
			// The cache is static and shared by all instances, so only the first sighting of an
			// event opens it.
			if (_EventNameCache.ContainsKey(eventId) == false)
			{
				var ev = await control.OpenEventAsync(urlOfEventInPostContent);
				_EventNameCache.Add(ev.Id, await ev.GetNameAsync());
			}

			return new string[] { _EventNameCache[eventId] };
		}
	}
}

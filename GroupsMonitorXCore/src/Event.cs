/*
 * Resolves an event link found in a post to the event's name, fetching the name once per event id
 * and reusing it afterwards; the post text itself is not examined.
 */
using HttpBotFramework.FacebookModels;
using HttpBotFramework.Utilities;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GroupsMonitorXCore
{
    public class Event : MatchEntity
    {
        /// <summary>
        /// Shared by every Event instance for the life of the process, mapping event id to event
        /// name.
        /// </summary>
        private static Dictionary<string, string> _EventNameCache = new Dictionary<string, string>();

        public override async Task<string[]> FindFromContentAsync(Control control, string content, string urlOfEventInPostContent)
        {
            if (string.IsNullOrEmpty(urlOfEventInPostContent)) { return new string[] { }; }

            var eventId = UrlHelper.GetIdOfEvent(urlOfEventInPostContent);

            if (!_EventNameCache.ContainsKey(eventId))
            {
                var en = await control.OpenEventAsync(urlOfEventInPostContent);
                _EventNameCache.Add(en.Id, await en.GetNameAsync());
            }

            return new string[] { _EventNameCache[eventId] };
        }
    }
}

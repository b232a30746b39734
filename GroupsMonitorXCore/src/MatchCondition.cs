/*
 * Decides whether a post meets one condition by asking each entity for its matches and combining
 * the answers with And or Or.
 */
using HttpBotFramework.FacebookModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace GroupsMonitorXCore
{
    public class MatchCondition
    {
        public enum Operators { Or, And }

        public Operators Operator;
        public MatchEntity[] Entities;

        public async Task<string[]> MatchAsync(Control control, string content, string urlOfEventInContent)
        {
            // And starts true and Or starts false, so no entities never yields a match; every
            // entity is queried even after the outcome is settled.
            bool matched = (Operator == Operators.And);
            var matchedEntities = new List<string>();

            foreach (var e in Entities)
            {
                var found = await e.FindFromContentAsync(control, content, urlOfEventInContent);

                if (Operator == Operators.And)
                {
                    matched &= (found.Length > 0);
                }
                else
                {
                    matched |= (found.Length > 0);
                }

                if (found.Length > 0)
                {
                    matchedEntities.AddRange(found);
                }
            }

            string[] me;

            // Example: Or with entities finding x,y and x returns x,y; And with any entity finding
            // nothing returns an empty array.
            if (!matched)
            {
                me = new string[] { };
            }
            else
            {
                me = matchedEntities.Distinct().ToArray();
            }

            return me;
        }
    }
}

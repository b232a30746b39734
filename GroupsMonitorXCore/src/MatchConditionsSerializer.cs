/*
 * Parses a comma-separated cell of search words into one match condition per entry. An entry with
 * five asterisks becomes a catch-all, one with "+" becomes an And of its parts, and anything else
 * becomes a single-word Or condition. Quoted words match exactly, and malformed entries throw
 * ArgumentException.
 */
using HttpBotFramework.FacebookModels;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GroupsMonitorXCore
{
    public class MatchConditionsSerializer
    {
        public static IEnumerable<MatchCondition> Deserialize(string searchCondition)
        {
            return searchCondition.Split(',').ToList().Select(condition => {
                condition = condition.Trim();
                // Checked before "+", so "*****+x" becomes a catch-all; the match test ignores its
                // text because AlwaysMatch is set.
                if (condition.Contains("*****"))
                {
                    return new MatchCondition
                    {
                        Operator = MatchCondition.Operators.Or,
                        Entities = new MatchEntity[]
                        {
                            new Word
                            {
                                AlwaysMatch = true,
                                Text = condition,
                            }
                        }
                    };
                }
                else if (condition.Contains("+"))
                {
                    // For red + "big car" the parts are red, matched as a substring, and big car,
                    // matched exactly.
                    var words = condition.Split('+').ToList().Select(word => word.Trim()).Select(word => {
                        var exactMatch = false;
                        if (word.TrimStart().StartsWith("\"") && word.TrimEnd().EndsWith("\""))
                        {
                            exactMatch = true;
                            // Replace removes every quote, including inner ones.
                            word = word.Trim().Replace("\"", String.Empty);
                        }
                        // Rejects empty parts, as in "a++b", a trailing "+" or a bare "" pair.
                        if (String.IsNullOrWhiteSpace(word))
                        {
                            throw new ArgumentException("Invalid search condition provided: " + condition);
                        }
                        return new Word { ExactMatch = exactMatch, Text = word };
                    }).ToArray();
                    return new MatchCondition { 
                        Operator = MatchCondition.Operators.And,
                        Entities = words
                    };
                }
                else
                {
                    var exactMatch = condition.StartsWith("\"") && condition.EndsWith("\"");
                    // Unquoted entries must be single words: big car throws but "big car" passes.
                    // An empty entry from a trailing comma also throws.
                    if (String.IsNullOrEmpty(condition) || (condition.Contains(" ") && !exactMatch))
                    {
                        throw new ArgumentException("Invalid search condition provided, there should be no whitespaces or double qoutes should be used: " + condition);
                    }
                    if (exactMatch)
                    {
                        return new MatchCondition
                        {
                            Operator = MatchCondition.Operators.Or,
                            Entities = new MatchEntity[]
                            {
                                new Word
                                {
                                    ExactMatch = true,
                                    Text = condition.Replace("\"", String.Empty)
                                }
                            }
                        };
                    }
                    // A plain word, which matches any post word containing it, ignoring case.
                    return new MatchCondition
                    {
                        Operator = MatchCondition.Operators.Or,
                        Entities = new MatchEntity[] { 
                            new Word {
                                ExactMatch = false,
                                Text = condition
                            }
                        }
                    };
                }
            }).ToList();
        }
    }
}

/*
 * Classifies and rewrites Facebook URLs with pure string and Uri checks, keeping no state between
 * calls. Post detection tries four URL formats in a fixed order, and page detection first rules
 * out post, group and search URLs. Most checks build a Uri, which throws for relative or malformed
 * input; IsUrlOfOnePage and IsUrlOfUserProfile turn any exception into false. The URL builders
 * insert ids as given, and only the search word is escaped.
 */
using System;
using System.Linq;

namespace Utilities.Facebook
{
    public static class UrlHelper
    {
        public static string GetUrlOfBasicView(string url)
        {
            return url.ToLower().Replace("//www.", "//mbasic.");
        }

        /// <summary>
        /// new Uri throws for relative or malformed input. The formats are tried in order and the
        /// first match wins.
        /// </summary>
        public static bool IsUrlOfOnePost(string url)
        {
            // The ids are discarded, and the || stops at the first format that matches.
            return IsUrlOfOnePostFormat1(url, out _)
                || IsUrlOfOnePostFormat2(url, out _)
                || IsUrlOfOnePostFormat3(url, out _)
                || IsUrlOfOnePostFormat4(url, out _);
        }

        public static string GetIdOfPostFromUrl(string url)
        {
            string id;
            // The order matches IsUrlOfOnePost, so a URL that fits several formats takes its id
            // from the first. Formats 2 and 3 can return true with a null id, so this method can
            // return null, for example for "?view=permalink" with no id operand.
            if (IsUrlOfOnePostFormat1(url, out id)) return id;
            else if (IsUrlOfOnePostFormat2(url, out id)) return id;
            else if (IsUrlOfOnePostFormat3(url, out id)) return id;
            else if (IsUrlOfOnePostFormat4(url, out id)) return id;
            else throw new Exception("url is not a post");
        }

        /// <summary>
        /// Matches paths with "/permalink/{id}". "/groups/123/permalink/456/" gives "456".
        /// </summary>
        private static bool IsUrlOfOnePostFormat1(string url, out string id)
        {
            id = "";
            Uri uri = new Uri(url);
            string path = uri.AbsolutePath;
            // The search uses a lowercased copy, but the substring is cut from the original path,
            // so the id keeps its case.
            if (!path.ToLower().Contains("/permalink/")) return false;
            string after = path.Substring(path.ToLower().IndexOf("/permalink/") + "/permalink/".Length);
            if (after.Length == 0) return false;
            if (after.StartsWith("?")) return false;
            // Anything after the id segment, such as "/456/comments", is dropped.
            int index = after.IndexOf('/');
            if (index >= 0)
            {
                after = after.Substring(0, index);
            }
            id = after;
            return true;
        }

        /// <summary>
        /// Matches any query containing view=permalink. Id is the first id= value, or null if there
        /// is none, and the method still returns true.
        /// </summary>
        private static bool IsUrlOfOnePostFormat2(string url, out string id)
        {
            id = "";
            Uri uri = new Uri(url);
            string query = uri.Query;
            // An empty query gives a single empty operand, which has no '=' and so matches
            // nothing.
            string[] operands = query.TrimStart('?').Split('&');
            bool viewPost = Array.Exists(operands, q =>
            {
                var keyValue = q.Split('=');
                // Keys and values are compared raw and case-sensitively, and an operand with a
                // second '=' is ignored.
                return keyValue.Length == 2 && keyValue[0] == "view" && keyValue[1] == "permalink";
            });
            if (!viewPost) return false;

            id = operands
                .Select(q => { var keyValue = q.Split('='); if (keyValue.Length == 2 && keyValue[0] == "id") return keyValue[1]; else return null; })
                .FirstOrDefault(v => v != null);

            return true;
        }

        /// <summary>
        /// Matches the path "/permalink.php". Id is the first id= value, or null, and the method
        /// still returns true.
        /// </summary>
        private static bool IsUrlOfOnePostFormat3(string url, out string id)
        {
            id = "";
            Uri uri = new Uri(url);
            // An exact match is needed, so "/permalink.php/" with a trailing slash fails.
            if (uri.AbsolutePath.ToLower() != "/permalink.php")
            {
                return false;
            }
            string query = uri.Query;
            var operands = query.TrimStart('?').Split('&');
            id = operands
                .Select(q => { var keyValue = q.Split('='); if (keyValue.Length == 2 && keyValue[0] == "id") return keyValue[1]; else return null; })
                .FirstOrDefault(v => v != null);

            return true;
        }

        /// <summary>
        /// Matches paths with "/posts/{id}". The id is cut at the first '/' or '?', so
        /// "/x/posts/789?ref=a" gives "789".
        /// </summary>
        private static bool IsUrlOfOnePostFormat4(string url, out string id)
        {
            id = "";
            Uri uri = new Uri(url);
            if (!uri.AbsolutePath.ToLower().Contains("/posts/"))
            {
                return false;
            }
            // The index is taken in the full URL rather than the path. The original casing is kept
            // in the id.
            var index = url.ToLower().IndexOf("/posts/") + "/posts/".Length;
            id = url.Substring(index);
            id = id.Split("/?".ToCharArray()).First();
            return true;
        }

        public static bool IsUrlOfOnePhoto(string url)
        {
            Uri uri = new Uri(url);
            // The match is a substring anywhere in the path, not just the first segment.
            return uri.AbsolutePath.ToLower().Contains("/photos/");
        }


        public static bool IsUrlOfOneVideo(string url)
        {
            Uri uri = new Uri(url);
            return uri.AbsolutePath.ToLower().Contains("/videos/");
        }

        /// <summary>
        /// True only when something follows "/groups/" in the path.
        /// </summary>
        public static bool IsUrlOfOneGroup(string url)
        {
            Uri uri = new Uri(url);
            string path = uri.AbsolutePath;
            // The search uses a lowercased copy, as in format 1.
            if (!path.ToLower().Contains("/groups/")) return false;
            string after = path.Substring(path.ToLower().IndexOf("/groups/") + "/groups/".Length);
            if (after.Length == 0) return false;
            if (after.StartsWith("?")) return false;
            return true;
        }

        public static string GetIdOfGroupFromUrl(string url)
        {
            // No Uri is built, so this also accepts text with no scheme.
            int index = url.IndexOf("://");
            if (index >= 0)
                url = url.Substring(index + 3);
            string[] parts = url.Split('/');
            return parts[2].Split('?')[0];
        }

        public static string GetUrlOfMView(string url)
        {
            // Same rewrite as the basic view but to the "m." host, with the whole URL lowercased.
            return url.ToLower().Replace("//www.", "//m.");
        }

        public static bool IsUrlOfSearchResult(string url)
        {
            Uri uri = new Uri(url);
            // Only a path starting with "/search/" at the root counts.
            return uri.AbsolutePath.ToLower().StartsWith("/search/");
        }

        /// <summary>
        /// Any exception, including one from Uri parsing, gives false.
        /// </summary>
        public static bool IsUrlOfOnePage(string url)
        {
            try
            {
                // Post, group and search URLs throw inside, so they give false here.
                return !string.IsNullOrEmpty(GetIdOfPageFromUrl(url));
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Post, group and search URLs are rejected. The id is the first path segment, except for
        /// "/pg/{id}/..." where it is the second. "/pg/mypage/about" gives "mypage".
        /// </summary>
        public static string GetIdOfPageFromUrl(string url)
        {
            // Each check can throw on a relative URL before the page test runs.
            if(IsUrlOfOnePost(url) || IsUrlOfOneGroup(url) || IsUrlOfSearchResult(url))
            {
                throw new Exception("url is not a page");
            }
            Uri uri = new Uri(url);
            string path = uri.AbsolutePath;
            string[] parts = path.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            if(parts.Length < 1)
            {
                throw new Exception("url is not a page");
            }
            if(parts[0] == "pg")
            {
                // A bare "/pg" path has no second part and throws an index exception.
                return parts[1];
            }
            return parts[0];
        }

        public static bool IsUrlOfUserProfile(string url)
        {
            try
            {
                // The id is discarded. Any URL that parses without throwing counts as a profile,
                // including a site root.
                var id = GetIdOfUserFromProfileUrl(url);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// For profile.php the id= value is returned; otherwise the first path segment.
        /// "/profile.php?id=100&amp;sk=about" gives "100". Every failure, including a missing id
        /// operand, surfaces as FormatException carrying the URL.
        /// </summary>
        public static string GetIdOfUserFromProfileUrl(string profileUrl)
        {
            try
            {
                // The query is taken after the first '?' by plain string search, without a Uri.
                if (profileUrl.Contains("/profile.php?"))
                {
                    string query = profileUrl.Substring(profileUrl.IndexOf('?') + 1);
                    string[] ops = query.Split('&');
                    foreach (string op in ops)
                    {
                        string[] keyValue = op.Split('=');
                        if (keyValue[0] == "id")
                        {
                            // An "id" operand with no '=' throws an index exception, which the
                            // catch turns into a FormatException.
                            return keyValue[1];
                        }
                    }
                }
                else
                {
                    Uri uri = new Uri(profileUrl);
                    // Trimming both slashes and taking the first segment turns "/some.name/" into
                    // "some.name". A root path gives "" without throwing.
                    return uri.AbsolutePath.TrimStart('/').TrimEnd('/').Split('/').First();
                }
                throw new FormatException("unknown format of profile url");
            }
            catch (Exception)
            {
                // This also wraps the FormatException thrown above, so every failure carries this
                // message.
                throw new FormatException("Failed to parse profile url " + profileUrl);
            }
        }

        public static string GetUrlOfPostsOfGroupInChronologicalOrder(string groupId)
        {
            // groupId is inserted unescaped.
            return $"https://www.facebook.com/groups/{groupId}/?sorting_setting=CHRONOLOGICAL";
        }

        public static string GetUrlOfPostsOfGroupMatchingToWord(string groupId, string word)
        {
            // Only the word is escaped with EscapeDataString, so spaces and '&' cannot break the
            // query.
            return $"https://www.facebook.com/groups/{groupId}/search?query=" + Uri.EscapeDataString(word);
        }

        /// <summary>
        /// Keys and values are URL-decoded. Operands without exactly one '=' are skipped. Throws
        /// when no comment_id is present.
        /// </summary>
        public static string GetIdOfCommentFromUrl(string commentUrl)
        {
            Uri uri = new Uri(commentUrl);
            var query = uri.Query.TrimStart('?');
            var ops = query.Split('&');
            foreach (string op in ops)
            {
                string[] keyValue = op.Split('=');
                if (keyValue.Length != 2)
                {
                    continue;
                }
                // The operand is split on '=' before decoding, so an encoded '=' inside a value
                // does not add a part.
                string keyDecoded = System.Net.WebUtility.UrlDecode(keyValue[0]);
                if(keyDecoded == "comment_id")
                {
                    return System.Net.WebUtility.UrlDecode(keyValue[1]);
                }
            }
            throw new Exception("not a valid comment url format");
        }

        public static bool IsWWWView(string url)
        {
            return url.Contains("//www.facebook.com");
        }

        public static bool IsMBasicView(string url)
        {
            return url.Contains("//mbasic.facebook.com");
        }

        public static string GetMemberListOfGroupInMBasicView(string groupId)
        {
            return $"https://mbasic.facebook.com/browse/group/members/?id={groupId}&start=0&listType=list_nonfriend_nonadmin";
        }

        public static string GetMemberListOfGroup(string groupId)
        {
            return $"https://www.facebook.com/groups/{groupId}/members/";
        }

        public static string GetUrlOfFriendsOfUser(string userId)
        {
            return $"https://www.facebook.com/{userId}?v=friends";
        }

        public static string GetUrlOfLikerOfPage(string pageId)
        {
            return $"https://www.facebook.com/search/str/{pageId}/likers/intersect";
        }
    }
}

/*
 * Logs in with the id and password from the command line, then prints a group's name and posts,
 * each with its comments and their replies, indented by level. Every level pages the same way. A
 * Load call returns the next batch or null when none remain, and the while loops keep taking
 * batches until then. A post is loaded before its comments are read. A comment's Load takes no
 * browser, and replies are printed without any Load call.
 */
using System;
using Utilities.Facebook;

namespace GroupPosts
{
    /// <summary>
    /// Logs in, then prints a group's posts, each with its comments and their replies, as
    /// Utilities.Facebook reads them from the basic layout in Chromium.
    /// Usage: GroupPosts.exe group-url login-id password
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            // The using block disposes the browser even if loading or printing throws.
            using (var browser = new Utilities.Browser.Browser())
            {
                browser.Open(true, null, false, false, false);
                // With fewer than three arguments, args[1] throws IndexOutOfRangeException here
                // before any page is read.
                LoginHelper.Login(browser, args[1], args[2], Console.WriteLine);

                var group = new Page(args[0]);
                group.Load(browser);
                Console.WriteLine(group.Name);
                Post[] posts;
                while ((posts = group.LoadPosts(browser)) != null)
                {
                    foreach (var post in posts)
                    {
                        post.Load(browser);
                        Console.WriteLine("{0} ({1}): {2}", post.AuthorName, post.TimeString, post.Message);
                        Comment[] comments;
                        while ((comments = post.LoadComments(browser)) != null)
                        {
                            foreach (var comment in comments)
                            {
                                comment.Load();
                                Console.WriteLine("  {0} ({1}): {2}", comment.AuthorName, comment.TimeString, comment.Message);
                                Reply[] replies;
                                while ((replies = comment.LoadReplies(browser)) != null)
                                {
                                    foreach (var reply in replies)
                                    {
                                        Console.WriteLine("    {0} ({1}): {2}", reply.AuthorName, reply.TimeString, reply.Message);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}

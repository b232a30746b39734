using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using Newtonsoft.Json;
using HttpBotFramework.FacebookModels;

namespace HttpBotFramework.Configuration
{
    /// <summary>
    /// A profile is a name and the cookies of one Facebook login, kept as profiles/NAME.json beside
    /// the program.
    /// </summary>
    public static class Profiles
    {
        /// <summary>
        /// The choice that opens an anonymous session. No file name can hold '&lt;', so no stored
        /// profile clashes with it.
        /// </summary>
        public const string NoLoginName = "<no login>";

        private class StoredCookie
        {
            public string Name;
            public string Value;
            public string Domain;
            public string Path;
        }

        private static string FolderPath
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "profiles"); }
        }

        private static string FilePath(string name)
        {
            return Path.Combine(FolderPath, name + ".json");
        }

        public static string[] GetNames()
        {
            if (!Directory.Exists(FolderPath)) return new string[0];
            return Directory.GetFiles(FolderPath, "*.json").Select(f => Path.GetFileNameWithoutExtension(f)).OrderBy(n => n).ToArray();
        }

        /// <summary>
        /// Logs in through the Facebook login form and keeps the session under the name, replacing a
        /// profile of the same name.
        /// </summary>
        public static async Task AddByLoginAsync(string name, string email, string password)
        {
            name = name.Trim();
            if (name.Length == 0 || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name.Contains("<"))
                throw new Exception("Profile name cannot be empty or hold characters a file name cannot hold");

            using (var control = await Control.LoginAsync(email, password))
            {
                Save(name, control.Cookies);
            }
        }

        /// <summary>
        /// CookieContainer of .NET Framework 4.8 has no public way to list all its cookies, so the
        /// domain table is read: each domain maps to a list of path -> CookieCollection.
        /// </summary>
        private static void Save(string name, CookieContainer cookies)
        {
            var list = new List<StoredCookie>();
            var domainTable = (Hashtable)typeof(CookieContainer).GetField("m_domainTable", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(cookies);
            lock (domainTable.SyncRoot)
            {
                foreach (var pathList in domainTable.Values)
                {
                    var paths = (SortedList)pathList.GetType().GetField("m_list", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(pathList);
                    foreach (CookieCollection collection in paths.Values)
                    {
                        foreach (Cookie cookie in collection)
                        {
                            if (cookie.Expired) continue;
                            list.Add(new StoredCookie() { Name = cookie.Name, Value = cookie.Value, Domain = cookie.Domain, Path = cookie.Path });
                        }
                    }
                }
            }
            Directory.CreateDirectory(FolderPath);
            File.WriteAllText(FilePath(name), JsonConvert.SerializeObject(list, Formatting.Indented));
        }

        public static CookieContainer Load(string name)
        {
            if (!File.Exists(FilePath(name))) throw new Exception("profile " + name + " is not found");
            var cookies = new CookieContainer();
            foreach (var c in JsonConvert.DeserializeObject<StoredCookie[]>(File.ReadAllText(FilePath(name))))
            {
                cookies.Add(new Cookie(c.Name, c.Value, c.Path, c.Domain));
            }
            return cookies;
        }
    }
}

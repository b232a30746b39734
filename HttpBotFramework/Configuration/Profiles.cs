using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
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
        /// The session keeps its cookies on the .facebook.com domain, so those of
        /// https://www.facebook.com/ are all of them.
        /// </summary>
        private static void Save(string name, CookieContainer cookies)
        {
            var list = cookies.GetCookies(new Uri("https://www.facebook.com/")).Cast<Cookie>()
                .Select(cookie => new StoredCookie() { Name = cookie.Name, Value = cookie.Value, Domain = cookie.Domain, Path = cookie.Path }).ToList();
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

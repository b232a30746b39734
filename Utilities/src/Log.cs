/*
 * Appends timestamped lines to debug.log in the working directory. On the first call in a process
 * it moves any existing debug.log into the oldlog folder, which it shares with ErrorLog, under a
 * timestamped name. It then deletes files there last written more than three days ago, ignoring
 * failures and never repeating this step. Each write opens the file for append and retries up to
 * five times, half a second apart, before dropping the message.
 */
using System;
using System.IO;
using System.Threading;

namespace Utilities
{
    public class Log
    {
        private const string OLD_LOG_FOLDER_NAME = "oldlog";
        private const string FILE_NAME = "debug.log";

        static bool _IsFirstWrite = true;

        public static void Write(string msg)
        {
            if (_IsFirstWrite)
            {
                try
                {
                    if (!Directory.Exists(OLD_LOG_FOLDER_NAME)) Directory.CreateDirectory(OLD_LOG_FOLDER_NAME);
                    if (File.Exists(FILE_NAME)) File.Move(FILE_NAME, Path.Combine(OLD_LOG_FOLDER_NAME, Path.GetFileNameWithoutExtension(FILE_NAME) + DateTime.Now.ToString("yyyyMMddHHmmss") + ".log"));
                    var now = DateTime.Now;
                    var files = Directory.GetFiles(OLD_LOG_FOLDER_NAME);
                    foreach (var file in files)
                    {
                        try
                        {
                            var info = new FileInfo(file);
                            if (now > info.LastWriteTime + TimeSpan.FromDays(3)) File.Delete(file);
                        }
                        catch { }
                    }
                }
                catch { }
                finally
                {
                    _IsFirstWrite = false;
                }

            }

            for (int i = 0; i < 5; i++)
            {
                try
                {
                    using (var w = new StreamWriter(FILE_NAME, true))
                    {
                        // The timestamp is local date, then time with milliseconds after a dot,
                        // separated by one space.
                        w.WriteLine(string.Join(" ", new[] { DateTime.Now.ToString("yyyyMMdd HHmmss.fff"), msg }));
                    }
                    return;
                }
                catch
                {
                    Thread.Sleep(500);
                }
            }
        }
    }
}

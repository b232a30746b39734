/*
 * Deletes aged screenshot files and saves new browser screenshots as PNG files in a folder named
 * screenshots, resolved against the current working directory. SaveScreenshot runs Clean once per
 * process, guarded by a static flag, before its first save, then names each file by the current
 * time. Clean can also be called directly, and it may remove the folder when no files are left in
 * it.
 */
using OpenQA.Selenium;
using System;
using System.Collections.Generic;
using System.IO;
using Utilities.Browser;

namespace Utilities
{
    public static class ScreenshotManager
    {
        // Save screenshot into the screenshots folder
        // ScreenshotManager will take care of deleting old screenshots 

        private const string folderName = "screenshots";

        /// <summary>
        /// Static, so the cleanup and folder creation happen on the first save only, for all
        /// callers in the process.
        /// </summary>
        static bool _IsFirstSaveScreenshot = true;

        public static void Clean(bool removeDirectoryIfEmpty)
        {
            // Delete old files

            if (!Directory.Exists(folderName))
                return;

            DateTime now = DateTime.Now;
            string[] fileNames = Directory.GetFiles(folderName); // e.g. screenshots\20160612201112.png
            List<dynamic> files = new List<dynamic>();

            foreach (string fileName in fileNames)
            {
                try
                {
                    FileInfo fileInfo = new FileInfo(fileName);
                    // Files last written more than three days ago are deleted, and newer ones are
                    // kept as candidates for the count limit. An error on any single file is
                    // ignored, so one locked file does not stop the sweep.
                    if (now > fileInfo.LastWriteTime + TimeSpan.FromDays(3))
                    {
                        File.Delete(fileName);
                    }
                    else
                    {
                        files.Add(new { path = fileName, time = fileInfo.LastWriteTime });
                    }
                }
                catch { }
            }

            if (files.Count > 100)
            {
                // Sorted oldest first, so dropping the last 100 entries leaves only the older
                // surplus to delete. For example, with 130 recent files the 30 oldest are deleted
                // and the newest 100 stay.
                files.Sort((d1, d2) => d1.time > d2.time ? 1 : (d1.time < d2.time ? -1 : 0));
                files.RemoveRange(files.Count - 100, 100);
                foreach (dynamic file in files)
                {
                    try { File.Delete(file.path); }
                    catch { }
                }
            }

            if (removeDirectoryIfEmpty)
            {
                // Only files are counted, and the folder is removed when it holds none.
                if (Directory.GetFiles(folderName).Length == 0)
                {
                    Directory.Delete(folderName);
                }
            }
        }

        public static string SaveScreenshot(Browser.Browser browser)
        {            
            if (_IsFirstSaveScreenshot)
            {                
                // Passing false keeps the folder even if cleanup empties it, since the save below
                // needs it.
                Clean(false);

                if (!Directory.Exists(folderName))
                    Directory.CreateDirectory(folderName);

                _IsFirstSaveScreenshot = false;                
            }

            // The name has millisecond resolution, so saves in the same second get names of their
            // own. Only the file name is returned, not the folder path.
            string fileName = DateTime.Now.ToString("yyyyMMddHHmmssfff") + ".png";
            
            // save

            browser.SaveScreenshotAsPNG(Path.Combine(folderName, fileName));
            return fileName;
        }
    }
}

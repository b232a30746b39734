/*
 * Saves the browser's current page source as HTML and a PNG screenshot into a snapshots folder,
 * both named by local time to the second. On the first call in a process it first prunes that
 * folder and calls ScreenshotManager.Clean(true).
 */
using System;
using System.IO;
using System.Linq;

namespace Utilities
{
    static class BrowserSnapshotManager
    {
        const string folderName = "snapshots";

        static bool _IsFirstSaveSnapshot = true;
        public static void SaveSnapshot(Browser.Browser browser)
        {
            var now = DateTime.Now;
            if (_IsFirstSaveSnapshot)
            {
                if (!Directory.Exists(folderName))
                {
                    Directory.CreateDirectory(folderName);
                }
                var files = Directory.GetFiles(folderName).OrderBy(f => new FileInfo(f).LastWriteTimeUtc.Ticks).ToList();
                // Deletes oldest first until at most 50 files remain and none was last written
                // more than three days ago. A failed delete is ignored, but the file still leaves
                // the list, so the loop always ends.
                while (files.Count > 50 || (files.Count > 0 && DateTime.UtcNow > new FileInfo(files[0]).LastWriteTimeUtc + TimeSpan.FromDays(3)))
                {
                    var fileName = files[0];
                    files.RemoveAt(0);
                    try
                    {
                        File.Delete(fileName);
                    }
                    catch { }
                }
                ScreenshotManager.Clean(true);
                _IsFirstSaveSnapshot = false;
            }

            var htmlFileName = now.ToString("yyyyMMddHHmmss") + ".html";
            var imageFileName = now.ToString("yyyyMMddHHmmss") + ".png";

            var pageSource = browser.PageSource;

            File.WriteAllText(Path.Combine(folderName, htmlFileName), pageSource);
            browser.SaveScreenshotAsPNG(Path.Combine(folderName, imageFileName));
        }
    }
}

/*
 * Appends one CSV row to a file, writing a UTF-8 byte order mark when it creates the file. Each
 * field is wrapped in double quotes, and any double quotes inside it become single quotes.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace Utilities
{
    public static class CsvWriter
    {
        public static void Append(string fileName, params string[] fields)
        {
            if (!File.Exists(fileName))
            {
                File.WriteAllBytes(fileName, Encoding.UTF8.GetPreamble());
            }

            using (var writer = new StreamWriter(fileName, true, Encoding.UTF8))
            {
                writer.WriteLine(string.Join(",", fields.Select(f => "\"" + f.Replace("\"", "'") + "\"").ToArray()));
            }
        }
    }
}

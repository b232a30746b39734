/*
 * Parses a CSV file into rows of string fields in a single pass. A quoted/unquoted flag decides
 * how each character is treated.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Utilities
{
    public static class CsvReader
    {
        /// <summary>
        /// Reads back the rows CsvWriter writes: the UTF-8 BOM is skipped, a quoted field may hold
        /// commas and line breaks, and "" inside quotes is one double quote.
        /// </summary>
        public static string[][] Read(string fileName)
        {
            var text = File.ReadAllText(fileName, Encoding.UTF8);
            var rows = new List<string[]>();
            var row = new List<string>();
            var field = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (quoted)
                {
                    // A quote followed by another quote appends one quote and skips the second. A
                    // lone quote ends quoting. A quote inside an unquoted field also opens
                    // quoting, so a"b,c" becomes the single field ab,c.
                    if (c != '"') field.Append(c);
                    else if (i + 1 < text.Length && text[i + 1] == '"') field.Append(text[++i]);
                    else quoted = false;
                }
                else if (c == '"') quoted = true;
                else if (c == ',' || c == '\n')
                {
                    row.Add(field.ToString());
                    field.Clear();
                    if (c == '\n')
                    {
                        rows.Add(row.ToArray());
                        row.Clear();
                    }
                }
                else if (c != '\r') field.Append(c);
            }
            // Emits a last line that has no trailing newline. "a,b" and "a,b\n" both give one row
            // [a,b], and "a," gives [a,""].
            if (field.Length > 0 || row.Count > 0)
            {
                row.Add(field.ToString());
                rows.Add(row.ToArray());
            }
            return rows.ToArray();
        }
    }
}

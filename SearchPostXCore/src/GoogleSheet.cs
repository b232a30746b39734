/*
 * Keeps a spreadsheet log of matched posts in columns A to F, with each post's URL in column E.
 * Open must run first. The first call to IsPostProcessed or FlushWriteCache then reads the whole
 * sheet once and caches the recorded URLs and the first empty row. Matches are gathered by
 * AppendToWriteCache and written together by FlushWriteCache, which drops URLs already recorded
 * and moves the cached row number past the new rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Utilities.GoogleSheet;

namespace SearchPostXCore
{
	class GoogleSheet
	{
		/// <summary>
		/// Rows requested per read; a batch shorter than this marks the end of the sheet.
		/// </summary>
		private const int EachReadBatchSize = 5000;

		public GoogleSheet(string appName, string googleSpreadsheetId, string clientSecretFileName, bool withDetailFields = true)
		{
			this.AppName = appName;
			this.SpreadsheetId = googleSpreadsheetId;
			this.ClientSecretFileName = clientSecretFileName;
		}

		public string AppName { get; private set; }
		public string ClientSecretFileName { get; private set; }
		public string SpreadsheetId { get; private set; }

		private SpreadSheet _spreadsheet = null;

		public void Open()
		{
			var oauth = new OAuthInfo(this.AppName);
			oauth.Load(this.ClientSecretFileName);

			var spreadsheet = new SpreadSheet();
			spreadsheet.Open(oauth, this.SpreadsheetId);

			_spreadsheet = spreadsheet;
		}

		private HashSet<string> _IncludedUrls = new HashSet<string>();
		private int? _GetRowNumberOfTheFirstEmptyRow = null;

		public bool IsPostProcessed(string postUrl)
		{
			this.GetRowNumberOfTheFirstEmptyRow();
			return _IncludedUrls.Contains(postUrl);
		}

		private int GetRowNumberOfTheFirstEmptyRow()
		{
			// Runs once; later calls reuse the cached URLs and row number, so rows added to the
			// sheet elsewhere are not seen.
			if (!_GetRowNumberOfTheFirstEmptyRow.HasValue)
			{
				_IncludedUrls.Clear();

				int rowIndex = 1;
				int rowNumber = 1;
				while (true)
				{
					var rows = _spreadsheet.ReadRange<string>($"A{rowIndex}:F{rowIndex + EachReadBatchSize - 1}");
					if (rows.Length == 0)
					{
						break;
					}

					foreach (var row in rows)
					{
						if (row.Length == 0)
						{
							break;
						}

						if (row.Length >= 5)
						{
							var url = row[4];
							if (!_IncludedUrls.Contains(url))
							{
								_IncludedUrls.Add(url);
							}
						}

						// Counts rows until the first empty one, so three filled rows leave
						// rowNumber at 4.
						++rowNumber;
					}

					if (rows.Length < EachReadBatchSize)
					{
						break;
					}

					rowIndex += EachReadBatchSize;
				}

				_GetRowNumberOfTheFirstEmptyRow = rowNumber;
			}

			return _GetRowNumberOfTheFirstEmptyRow.Value;
		}

		private List<string[]> _WriteCache = new List<string[]>();

		public void AppendToWriteCache(DateTime? dateOfPost, string word, string author, string content, string url, string email)
		{
			_WriteCache.Add(
				new string[]
				{
					dateOfPost.HasValue ? dateOfPost.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss") : "Unknown",
					word,
					author,
					content,
					url,
					email
				}
			);
		}

		public void FlushWriteCache()
		{
			if (_WriteCache.Count > 0)
			{
				var rowNumber = this.GetRowNumberOfTheFirstEmptyRow();

				// Walks backwards so RemoveAt does not shift entries not yet visited. Adding each
				// kept URL also drops earlier duplicates in the cache, so [a, b, a] is written as
				// [b, a].
				for (var i = _WriteCache.Count - 1; i >= 0; --i)
				{
					var url = _WriteCache[i][4];
					if (_IncludedUrls.Contains(url))
					{
						_WriteCache.RemoveAt(i);
					}
					else
					{
						_IncludedUrls.Add(url);
					}
				}

				if (_WriteCache.Count > 0)
				{
					// Writing 2 rows at row 4 targets A4:F5 and sets the next empty row to 6. A failed
					// append leaves the rows and their URLs unrecorded, for the next flush.
					try
					{
						_spreadsheet.AppendRange($"A{rowNumber}:F{rowNumber + _WriteCache.Count - 1}", _WriteCache.ToArray());
					}
					catch
					{
						_IncludedUrls.ExceptWith(_WriteCache.Select(row => row[4]));
						throw;
					}
					_GetRowNumberOfTheFirstEmptyRow = rowNumber + _WriteCache.Count;

					_WriteCache.Clear();
				}
			}
		}
	}
}

// Stands in for the Google Sheets API v4 (values get, append, update) and Google's OAuth token
// endpoint, on http://127.0.0.1:8090. Each spreadsheet is DATA_DIR/{id}.csv, read as its first sheet.
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

/// <summary>
/// Serves the Sheets values get, append and update calls and an OAuth token call from CSV files,
/// with one lock guarding both the issued tokens and every file load and save.
/// </summary>
public static class GoogleSheets {
    const int MaxRows = 1000000, MaxColumns = 18278; // ZZZ
    static readonly HashSet<string> _Tokens = [];
    static readonly object _Lock = new();
    static readonly JsonSerializerOptions _Json = new(JsonSerializerDefaults.Web) { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };
    static string _Dir = "";

    public record ValueRange(List<List<JsonElement>>? Values);

    public static void Map(WebApplication app, string dataDir) {
        _Dir = dataDir;
        var api = app.Listen("http://127.0.0.1:8090");

        // Google's token endpoint checks the client credentials; this stub accepts any non-empty
        // client_id and client_secret, and its tokens stay valid for the whole process despite
        // expires_in.
        api.MapPost("/token", async (HttpRequest request) => {
            var form = request.HasFormContentType ? await request.ReadFormAsync() : FormCollection.Empty;
            if (string.IsNullOrEmpty(form["client_id"]) || string.IsNullOrEmpty(form["client_secret"])) {
                return Results.Json(new { error = "invalid_request", error_description = "client_id and client_secret are required" }, statusCode: 400);
            }
            var token = "ya29." + Convert.ToHexString(Guid.NewGuid().ToByteArray()).ToLowerInvariant();
            lock (_Lock) _Tokens.Add(token);
            return Results.Json(new { access_token = token, token_type = "Bearer", expires_in = 3600 });
        });

        var values = api.MapGroup("/v4/spreadsheets/{id}/values").AddEndpointFilter(async (context, next) => {
            var header = context.HttpContext.Request.Headers.Authorization.ToString();
            bool known;
            lock (_Lock) known = header.StartsWith("Bearer ") && _Tokens.Contains(header[7..]);
            if (!known) return Error(401, "Request is missing required authentication credential.", "UNAUTHENTICATED");
            if (!Regex.IsMatch((string)context.HttpContext.Request.RouteValues["id"]!, "^[A-Za-z0-9_-]+$")) return Error(404, "Requested entity was not found.", "NOT_FOUND");
            try {
                return await next(context);
            } catch (FormatException ex) {
                return Error(400, ex.Message, "INVALID_ARGUMENT");
            }
        });

        values.MapGet("/{range}", (string id, string range) => {
            var (c1, r1, c2, r2) = ParseRange(range);
            var found = new List<List<string>>();
            lock (_Lock) {
                var rows = Load(id);
                for (int r = r1; r <= Math.Min(r2, rows.Count); r++) {
                    var row = rows[r - 1];
                    found.Add(row.Skip(c1 - 1).Take(Math.Min(c2, row.Count) - c1 + 1).ToList());
                }
            }
            found.ForEach(TrimEnd);
            while (found.Count > 0 && found[^1].Count == 0) found.RemoveAt(found.Count - 1);
            return Results.Json(new { range = SheetRange(range), majorDimension = "ROWS", values = found.Count == 0 ? null : found }, _Json);
        });

        values.MapPost("/{range}:append", async (string id, string range, HttpRequest request) => {
            var (c1, r1, _, _) = ParseRange(range);
            // The valueInputOption query parameter, which the real append and update calls
            // require, is ignored here.
            var body = await request.ReadFromJsonAsync<ValueRange>();
            string? updated;
            lock (_Lock) {
                var rows = Load(id);
                // After the table's last row, and not above the range.
                var start = Math.Max(r1, rows.FindLastIndex(row => row.Any(cell => cell != "")) + 2);
                updated = Write(rows, start, c1, body?.Values ?? []);
                Save(id, rows);
            }
            return Results.Json(new { spreadsheetId = id, updates = new { spreadsheetId = id, updatedRange = updated, updatedRows = body?.Values?.Count ?? 0 } }, _Json);
        });

        values.MapPut("/{range}", async (string id, string range, HttpRequest request) => {
            var (c1, r1, _, _) = ParseRange(range);
            var body = await request.ReadFromJsonAsync<ValueRange>();
            string? updated;
            lock (_Lock) {
                var rows = Load(id);
                updated = Write(rows, r1, c1, body?.Values ?? []);
                Save(id, rows);
            }
            return Results.Json(new { spreadsheetId = id, updatedRange = updated, updatedRows = body?.Values?.Count ?? 0 }, _Json);
        });
    }

    static IResult Error(int code, string message, string status) =>
        Results.Json(new { error = new { code, message, status } }, statusCode: code);

    /// <summary>Writes the values from (row, column) on; a JSON null leaves its cell as it is. Returns the A1 range written.</summary>
    static string? Write(List<List<string>> rows, int row, int column, List<List<JsonElement>> values) {
        if (values.Count == 0) return null;
        for (int i = 0; i < values.Count; i++) {
            for (int j = 0; j < values[i].Count; j++) {
                var e = values[i][j];
                var text = e.ValueKind switch {
                    JsonValueKind.Null or JsonValueKind.Undefined => null,
                    JsonValueKind.String => e.GetString(),
                    JsonValueKind.True => "TRUE",
                    JsonValueKind.False => "FALSE",
                    _ => e.GetRawText()
                };
                if (text == null) continue;
                while (rows.Count < row + i) rows.Add([]);
                var cells = rows[row + i - 1];
                while (cells.Count < column + j) cells.Add("");
                cells[column + j - 1] = text;
            }
        }
        var width = Math.Max(1, values.Max(v => v.Count));
        return "Sheet1!" + Column(column) + row + ":" + Column(column + width - 1) + (row + values.Count - 1);
    }

    /// <summary>"Sheet1!A2:L5001", "A:C", "R1:ZZ1", "B3" to 1-based (column, row) corners; missing parts reach the sheet's edge.</summary>
    static (int C1, int R1, int C2, int R2) ParseRange(string range) {
        // Any sheet name before the '!' is dropped, so every range reads the first sheet; the real
        // API answers 400 for a sheet the spreadsheet lacks.
        var parts = range[(range.LastIndexOf('!') + 1)..].Split(':');
        if (parts.Length > 2) throw new FormatException("Unable to parse range: " + range);
        var (c1, r1) = ParseCell(parts[0], range);
        var (c2, r2) = parts.Length == 2 ? ParseCell(parts[1], range) : (c1, r1);
        return (c1 ?? 1, r1 ?? 1, c2 ?? MaxColumns, r2 ?? MaxRows);
    }

    static (int? Column, int? Row) ParseCell(string cell, string range) {
        var m = Regex.Match(cell.ToUpperInvariant(), "^([A-Z]{0,3})([0-9]{0,7})$");
        if (!m.Success || cell.Length == 0 || m.Groups[2].Value.StartsWith('0')) throw new FormatException("Unable to parse range: " + range);
        int? column = m.Groups[1].Length == 0 ? null : m.Groups[1].Value.Aggregate(0, (n, ch) => n * 26 + ch - 'A' + 1);
        int? row = m.Groups[2].Length == 0 ? null : int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
        return (column, row);
    }

    static string Column(int column) {
        var s = "";
        for (; column > 0; column = (column - 1) / 26) s = (char)('A' + (column - 1) % 26) + s;
        return s;
    }

    static string SheetRange(string range) => range.Contains('!') ? range : "Sheet1!" + range.ToUpperInvariant();

    static void TrimEnd(List<string> row) {
        while (row.Count > 0 && row[^1] == "") row.RemoveAt(row.Count - 1);
    }

    /// <summary>Reads the CSV file (RFC 4180); a missing file is an empty sheet.</summary>
    static List<List<string>> Load(string id) {
        var rows = new List<List<string>>();
        var path = Path.Combine(_Dir, id + ".csv");
        // A spreadsheet with no file reads as empty here, where the real API answers 404 for an
        // unknown spreadsheet id.
        if (!File.Exists(path)) return rows;
        var text = File.ReadAllText(path, Encoding.UTF8);
        var row = new List<string>();
        var cell = new StringBuilder();
        bool quoted = false, any = false;
        for (int i = 0; i < text.Length; i++) {
            char ch = text[i];
            if (quoted) {
                if (ch != '"') cell.Append(ch);
                else if (i + 1 < text.Length && text[i + 1] == '"') { cell.Append('"'); i++; }
                else quoted = false;
            } else if (ch == '"') {
                quoted = any = true;
            } else if (ch == ',') {
                row.Add(cell.ToString());
                cell.Clear();
            } else if (ch == '\r' || ch == '\n') {
                if (ch == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                row.Add(cell.ToString());
                cell.Clear();
                rows.Add(row);
                row = [];
                any = false;
            } else {
                cell.Append(ch);
            }
        }
        if (any || cell.Length > 0 || row.Count > 0) {
            row.Add(cell.ToString());
            rows.Add(row);
        }
        return rows;
    }

    static void Save(string id, List<List<string>> rows) {
        rows.ForEach(TrimEnd);
        while (rows.Count > 0 && rows[^1].Count == 0) rows.RemoveAt(rows.Count - 1);
        var text = new StringBuilder();
        foreach (var row in rows) {
            text.Append(string.Join(",", row.Select(c => c.IndexOfAny([',', '"', '\r', '\n']) < 0 ? c : "\"" + c.Replace("\"", "\"\"") + "\""))).Append("\r\n");
        }
        Directory.CreateDirectory(_Dir);
        File.WriteAllText(Path.Combine(_Dir, id + ".csv"), text.ToString());
    }
}

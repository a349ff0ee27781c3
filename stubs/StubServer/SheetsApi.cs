// Stand-in for Google's Sheets API v4 (only values.get and spreadsheets.get, as GoogleSheetsService uses them).
//
// Data file format: <SheetsDataDir>/<spreadsheetId>.json  (spreadsheetId: letters, digits, '-' and '_')
//   {
//     "sheets": [                                   // tabs, in order (index 0, 1, ...)
//       {
//         "title": "Vendas",
//         "sheetId": 0,                             // optional, default: the tab's index
//         "rowCount": 1000, "columnCount": 26,      // optional grid size, default max(1000, rows) x max(26, widest row)
//         "rows": [                                 // row 1, row 2, ...; each row a list of cells from column A
//           ["Nome", "Data", "Valor"],
//           ["Ana", {"value": 45000, "type": "DATE"}, 10.5],
//           ["Bia", {"value": "2023-12-31", "type": "DATE", "pattern": "dd/mm/yyyy"}, {"value": 3, "type": "CURRENCY", "formatted": "R$ 3,00"}],
//           [],                                     // empty row
//           ["Caio", null, true]                    // null or "" = empty cell
//         ]
//       }
//     ]
//   }
// A cell is a JSON string, number, boolean or null, or an object
//   {"value": <string|number|bool|null>, "type": <numberFormat.type>, "pattern": <numberFormat.pattern>, "formatted": <text>}
// "type" (TEXT, NUMBER, PERCENT, CURRENCY, DATE, TIME, DATE_TIME, SCIENTIFIC) is the cell's effectiveFormat.numberFormat.type;
// plain cells have no number format. For DATE / DATE_TIME / TIME a string value ("2023-12-31", "2023-12-31T08:30:00",
// "08:30:00") is turned into the serial number (day 0 = 1899-12-30). "formatted" is the FORMATTED_VALUE text; without it,
// numbers use invariant culture, dates yyyy-MM-dd, date-times yyyy-MM-dd HH:mm:ss, times HH:mm:ss, booleans TRUE/FALSE.
// Files are read on every request, so a test may write them after the server has started.
//
// Answers: values.get trims trailing empty cells and rows like Google ("" for empty cells inside a row, [] for
// empty rows inside the range, no "values" when nothing is left). spreadsheets.get returns sheets[].properties;
// with ranges, only the tabs they touch, each with one data[] entry per range (rowData[].values[] with
// effectiveFormat.numberFormat, {} for cells without a number format), then the "fields" mask (comma-separated
// dot paths; the a(b,c) form is not supported) is applied. Errors use Google's {"error":{code,message,status}}:
// 401 wrong/missing token, 404 unknown spreadsheet or tab, 400 bad range or option.
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace StubServer;

internal static class SheetsApi
{
    private sealed record Cell(JsonValue? Value, string? Type, string? Pattern, string? Formatted);

    private sealed record Tab(string Title, int SheetId, int Index, int RowCount, int ColumnCount, List<List<Cell?>> Rows);

    private sealed record Area(Tab Tab, int R0, int C0, int R1, int C1, bool SingleCell);

    private sealed class SheetsError(int code, string status, string message) : Exception(message)
    {
        public int Code { get; } = code;
        public string Status { get; } = status;
    }

    public static void Map(WebApplication app)
    {
        var cfg = app.Configuration;
        app.Use(async (ctx, next) =>
        {
            if (ctx.Request.Path.StartsWithSegments("/v4") && !StubServerApp.BearerOk(ctx, cfg["SheetsToken"]))
            {
                await Error(401, "UNAUTHENTICATED", "Request had invalid authentication credentials. Expected OAuth 2 access token, login cookie or other valid authentication credential.").ExecuteAsync(ctx);
                return;
            }
            await next(ctx);
        });

        app.MapGet("/v4/spreadsheets/{spreadsheetId}/values/{**range}", (string spreadsheetId, string range, HttpRequest req) =>
            Guard(() => GetValues(Load(cfg, spreadsheetId), range.Replace("%2F", "/", StringComparison.OrdinalIgnoreCase),
                req.Query["valueRenderOption"].ToString(), req.Query["dateTimeRenderOption"].ToString())));

        app.MapGet("/v4/spreadsheets/{spreadsheetId}", (string spreadsheetId, HttpRequest req) =>
            Guard(() => GetSpreadsheet(spreadsheetId, Load(cfg, spreadsheetId), req.Query["ranges"].Select(r => r ?? "").ToList(),
                req.Query["fields"].ToString())));
    }

    private static IResult Guard(Func<JsonNode> answer)
    {
        try { return Results.Content(answer().ToJsonString(), "application/json; charset=UTF-8"); }
        catch (SheetsError e) { return Error(e.Code, e.Status, e.Message); }
    }

    private static IResult Error(int code, string status, string message) =>
        Results.Json(new { error = new { code, message, status } }, statusCode: code);

    private static SheetsError BadRange(string range) => new(400, "INVALID_ARGUMENT", $"Unable to parse range: {range}");

    // ---- values.get ----

    private static JsonNode GetValues(List<Tab> book, string range, string valueRender, string dateRender)
    {
        valueRender = valueRender == "" ? "FORMATTED_VALUE" : valueRender;
        dateRender = dateRender == "" ? "SERIAL_NUMBER" : dateRender;
        if (valueRender is not ("FORMATTED_VALUE" or "UNFORMATTED_VALUE" or "FORMULA"))
            throw new SheetsError(400, "INVALID_ARGUMENT", $"Invalid value at 'value_render_option' ({valueRender})");
        if (dateRender is not ("SERIAL_NUMBER" or "FORMATTED_STRING"))
            throw new SheetsError(400, "INVALID_ARGUMENT", $"Invalid value at 'date_time_render_option' ({dateRender})");

        var a = Resolve(book, range);
        var rows = new List<JsonArray>();
        for (int r = a.R0; r <= Math.Min(a.R1, a.Tab.Rows.Count); r++)
        {
            var row = a.Tab.Rows[r - 1];
            var cells = new List<JsonNode?>();
            for (int c = a.C0; c <= Math.Min(a.C1, row.Count); c++)
                cells.Add(row[c - 1] is { Value: not null } cell ? Render(cell, valueRender, dateRender) : null);
            while (cells.Count > 0 && cells[^1] is null) cells.RemoveAt(cells.Count - 1);
            rows.Add(new JsonArray(cells.Select(v => v ?? JsonValue.Create("")).ToArray()));
        }
        while (rows.Count > 0 && rows[^1].Count == 0) rows.RemoveAt(rows.Count - 1);

        var answer = new JsonObject { ["range"] = A1(a), ["majorDimension"] = "ROWS" };
        if (rows.Count > 0) answer["values"] = new JsonArray(rows.ToArray<JsonNode?>());
        return answer;
    }

    private static JsonNode Render(Cell cell, string valueRender, string dateRender)
    {
        bool dateType = cell.Type is "DATE" or "DATE_TIME" or "TIME";
        if (valueRender == "FORMATTED_VALUE" || (dateType && dateRender == "FORMATTED_STRING"))
            return JsonValue.Create(Formatted(cell));
        if (cell.Value!.TryGetValue(out double d)) return Number(d);
        return cell.Value.DeepClone();
    }

    private static JsonValue Number(double d) =>
        d == Math.Floor(d) && Math.Abs(d) < 1e15 ? JsonValue.Create((long)d) : JsonValue.Create(d);

    /// <summary>
    /// The cell's pattern is never applied here, unlike Google, which formats by the numberFormat
    /// pattern and the spreadsheet's locale. Only the formatted text or the fixed invariant forms
    /// are used.
    /// </summary>
    private static string Formatted(Cell cell)
    {
        if (cell.Formatted != null) return cell.Formatted;
        var v = cell.Value!;
        if (v.TryGetValue(out bool b)) return b ? "TRUE" : "FALSE";
        if (!v.TryGetValue(out double d)) return v.ToString();
        return cell.Type switch
        {
            "DATE" => DateTime.FromOADate(d).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            "DATE_TIME" => DateTime.FromOADate(d).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
            "TIME" => DateTime.FromOADate(d).ToString("HH:mm:ss", CultureInfo.InvariantCulture),
            _ => d.ToString(CultureInfo.InvariantCulture),
        };
    }

    // ---- spreadsheets.get ----

    private static JsonNode GetSpreadsheet(string id, List<Tab> book, List<string> ranges, string fields)
    {
        var areas = ranges.Select(r => Resolve(book, r)).ToList();
        var sheets = new JsonArray();
        foreach (var tab in book)
        {
            if (areas.Count > 0 && !areas.Any(a => a.Tab == tab)) continue;
            // The properties hold only sheetId, title, index and the row and column counts. Real
            // answers carry more, such as sheetType, and the spreadsheet's own top-level
            // properties.
            var sheet = new JsonObject
            {
                ["properties"] = new JsonObject
                {
                    ["sheetId"] = tab.SheetId,
                    ["title"] = tab.Title,
                    ["index"] = tab.Index,
                    ["gridProperties"] = new JsonObject { ["rowCount"] = tab.RowCount, ["columnCount"] = tab.ColumnCount },
                },
            };
            // Grid data is added whenever ranges are given, and no includeGridData parameter is
            // read. Google returns it only with includeGridData=true or with a fields mask that
            // asks for it.
            if (areas.Count > 0)
                sheet["data"] = new JsonArray(areas.Where(a => a.Tab == tab).Select(GridData).ToArray<JsonNode?>());
            sheets.Add(sheet);
        }
        JsonNode answer = new JsonObject { ["spreadsheetId"] = id, ["sheets"] = sheets };
        if (fields != "")
        {
            if (fields.Contains('(')) throw new SheetsError(400, "INVALID_ARGUMENT", $"Stub: field mask syntax not supported: {fields}");
            var paths = fields.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(p => p.Split('.')).ToList();
            answer = Mask(answer, paths) ?? new JsonObject();
        }
        return answer;
    }

    private static JsonNode GridData(Area a)
    {
        var rowData = new List<JsonNode>();
        int lastUsed = -1;
        for (int r = a.R0; r <= Math.Min(a.R1, a.Tab.Rows.Count); r++)
        {
            var row = a.Tab.Rows[r - 1];
            var values = new List<JsonNode>();
            int lastCell = -1;
            for (int c = a.C0; c <= Math.Min(a.C1, row.Count); c++)
            {
                var cell = row[c - 1];
                if (cell != null) lastCell = values.Count;
                // Cells carry only effectiveFormat.numberFormat. Google's data entries also have
                // userEnteredValue, effectiveValue, formattedValue and more.
                values.Add(cell?.Type == null ? new JsonObject() : new JsonObject
                {
                    ["effectiveFormat"] = new JsonObject { ["numberFormat"] = NumberFormat(cell) },
                });
            }
            values.RemoveRange(lastCell + 1, values.Count - lastCell - 1);
            if (values.Count > 0) lastUsed = rowData.Count;
            rowData.Add(values.Count > 0 ? new JsonObject { ["values"] = new JsonArray(values.ToArray()) } : new JsonObject());
        }
        rowData.RemoveRange(lastUsed + 1, rowData.Count - lastUsed - 1);
        var grid = new JsonObject();
        if (rowData.Count > 0) grid["rowData"] = new JsonArray(rowData.ToArray());
        return grid;
    }

    private static JsonObject NumberFormat(Cell cell)
    {
        var nf = new JsonObject { ["type"] = cell.Type };
        if (cell.Pattern != null) nf["pattern"] = cell.Pattern;
        return nf;
    }

    /// <summary>Keeps only the given dot paths (a path that ends keeps the whole value); arrays apply it per element.</summary>
    private static JsonNode? Mask(JsonNode? node, List<string[]> paths)
    {
        if (paths.Any(p => p.Length == 0)) return node?.DeepClone();
        switch (node)
        {
            case JsonObject o:
                var kept = new JsonObject();
                foreach (var g in paths.GroupBy(p => p[0]))
                    if (o[g.Key] is { } child && Mask(child, g.Select(p => p[1..]).ToList()) is { } m)
                        kept[g.Key] = m;
                return kept;
            case JsonArray arr:
                return new JsonArray(arr.Select(e => Mask(e, paths)).ToArray());
            default:
                return null;
        }
    }

    // ---- A1 ranges ----

    private static readonly Regex CellsPattern = new(@"^([A-Za-z]*)(\d*)(?::([A-Za-z]*)(\d*))?$");

    private static Area Resolve(List<Tab> book, string range)
    {
        string? title = null, cells = range;
        if (range.StartsWith('\''))
        {
            int i = 1;
            var sb = new System.Text.StringBuilder();
            while (true)
            {
                if (i >= range.Length) throw BadRange(range);
                if (range[i] == '\'')
                {
                    if (i + 1 < range.Length && range[i + 1] == '\'') { sb.Append('\''); i += 2; continue; }
                    i++;
                    break;
                }
                sb.Append(range[i++]);
            }
            title = sb.ToString();
            if (i == range.Length) cells = null;
            else if (range[i] == '!') cells = range[(i + 1)..];
            else throw BadRange(range);
        }
        else if (range.LastIndexOf('!') is var bang and >= 0)
        {
            title = range[..bang];
            cells = range[(bang + 1)..];
        }
        else if (book.Any(t => t.Title == range) || !CellsPattern.IsMatch(range))
        {
            title = range;
            cells = null;
        }

        var tab = title == null ? book.FirstOrDefault() : book.FirstOrDefault(t => t.Title == title);
        if (tab == null) throw new SheetsError(404, "NOT_FOUND", $"Sheet not found: {title ?? "(none)"} (range {range})");
        if (cells == null) return new Area(tab, 1, 1, tab.RowCount, tab.ColumnCount, false);

        var m = CellsPattern.Match(cells);
        if (!m.Success || (m.Groups[1].Value == "" && m.Groups[2].Value == "")) throw BadRange(range);
        bool single = !cells.Contains(':');
        if (single && (m.Groups[1].Value == "" || m.Groups[2].Value == "")) throw BadRange(range);
        if (!single && m.Groups[3].Value == "" && m.Groups[4].Value == "") throw BadRange(range);

        int? Row(Group g) => g.Value == "" ? null : int.TryParse(g.Value, out var n) && n >= 1 ? n : throw BadRange(range);
        int? Col(Group g) => g.Value == "" ? null : g.Value.ToUpperInvariant().Aggregate(0, (acc, ch) => acc * 26 + ch - 'A' + 1);

        int r0 = Row(m.Groups[2]) ?? 1, c0 = Col(m.Groups[1]) ?? 1;
        int r1 = single ? r0 : Row(m.Groups[4]) ?? tab.RowCount, c1 = single ? c0 : Col(m.Groups[3]) ?? tab.ColumnCount;
        if (r1 < r0) (r0, r1) = (r1, r0);
        if (c1 < c0) (c0, c1) = (c1, c0);
        if (r0 > tab.RowCount || c0 > tab.ColumnCount)
            throw new SheetsError(400, "INVALID_ARGUMENT",
                $"Range ({range}) exceeds grid limits. Max rows: {tab.RowCount}, max columns: {tab.ColumnCount}");
        return new Area(tab, r0, c0, Math.Min(r1, tab.RowCount), Math.Min(c1, tab.ColumnCount), single);
    }

    private static string A1(Area a)
    {
        string title = Regex.IsMatch(a.Tab.Title, "^[A-Za-z_][A-Za-z0-9_]*$") && !Regex.IsMatch(a.Tab.Title, @"^[A-Za-z]{1,3}\d+$")
            ? a.Tab.Title
            : "'" + a.Tab.Title.Replace("'", "''") + "'";
        string start = ColumnName(a.C0) + a.R0;
        return a.SingleCell ? $"{title}!{start}" : $"{title}!{start}:{ColumnName(a.C1)}{a.R1}";
    }

    private static string ColumnName(int n)
    {
        var s = "";
        for (; n > 0; n = (n - 1) / 26) s = (char)('A' + (n - 1) % 26) + s;
        return s;
    }

    // ---- data files ----

    private static List<Tab> Load(IConfiguration cfg, string id)
    {
        var dir = cfg["SheetsDataDir"] is { Length: > 0 } d ? d : Directory.GetCurrentDirectory();
        var file = Path.Combine(dir, id + ".json");
        if (!Regex.IsMatch(id, "^[A-Za-z0-9_-]+$") || !File.Exists(file))
            throw new SheetsError(404, "NOT_FOUND", "Requested entity was not found.");

        var doc = JsonNode.Parse(File.ReadAllText(file))!;
        var tabs = new List<Tab>();
        foreach (var t in doc["sheets"]!.AsArray())
        {
            var rows = (t!["rows"]?.AsArray() ?? new JsonArray())
                .Select(r => (r?.AsArray() ?? new JsonArray()).Select(ParseCell).ToList()).ToList();
            int index = tabs.Count;
            tabs.Add(new Tab(
                (string)t["title"]!,
                (int?)t["sheetId"] ?? index,
                index,
                Math.Max((int?)t["rowCount"] ?? 1000, rows.Count),
                Math.Max((int?)t["columnCount"] ?? 26, rows.Select(r => r.Count).DefaultIfEmpty(0).Max()),
                rows));
        }
        return tabs;
    }

    private static Cell? ParseCell(JsonNode? node)
    {
        if (node is JsonObject o)
        {
            var type = (string?)o["type"];
            var value = o["value"] as JsonValue;
            if (value != null && value.TryGetValue(out string? s))
            {
                if (s == "") value = null;
                else if (type is "DATE" or "DATE_TIME")
                    value = JsonValue.Create(DateTime.Parse(s, CultureInfo.InvariantCulture).ToOADate());
                else if (type == "TIME")
                    value = JsonValue.Create(TimeSpan.Parse(s, CultureInfo.InvariantCulture).TotalDays);
            }
            return value == null && type == null ? null : new Cell(value, type, (string?)o["pattern"], (string?)o["formatted"]);
        }
        if (node is JsonValue v && !(v.TryGetValue(out string? str) && str == "")) return new Cell(v, null, null, null);
        return null;
    }
}

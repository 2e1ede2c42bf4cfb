/*
 * Writes the program's lists out as a zip of CSV files, a single JSON document or a QuickBooks IIF
 * file, and reads Excel, CSV or JSON files back in for import. Import takes two calls: ImportRead
 * parses the file and returns each list's name, headings, sample rows and guessed kind without
 * saving anything. ImportApply then parses the same path again and merges only the lists picked by
 * index. ImportParse builds ImportList records whose Kind comes from GuessKind, and ImportApply
 * records a summary through ExportLog, which keeps a newest-first history in the settings store.
 */
using System;
using System.Collections.Generic;
using ClosedXML.Excel;
using Lorrazo.Calc;
using Lorrazo.Contracts;
using Lorrazo.Data;
using Lorrazo.Pdf;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Reflection;
using System.Security.Cryptography;
using System.Web;

namespace Lorrazo.Api;

public sealed partial class ApiHost
{
  /// <summary>
  /// Name is the file name, JSON property name or worksheet name. Kind stays empty until the end of
  /// ImportParse, where GuessKind fills it in. Rows can be shorter than Head, because CSV rows are
  /// not padded.
  /// </summary>
  private readonly record struct ImportList(string Name, string Kind, List<string> Head, List<List<string>> Rows);

  /// <summary>One CSV file per list in a zip, plus a READ ME.txt that names each list and its row count. Returns the rows written.</summary>
  private static int WriteExportZip(string path, List<XSheet> sheets, string company)
  {
    // ZipArchiveMode.Create needs a file that does not exist yet, so an earlier export at the same
    // path is removed first.
    if (File.Exists(path)) File.Delete(path);
    using var zip = System.IO.Compression.ZipFile.Open(path, System.IO.Compression.ZipArchiveMode.Create);
    void Add(string name, string text)
    {
      // Each entry starts with a UTF-8 byte-order mark. The writer is disposed as soon as the
      // entry is written, because a zip being created allows only one open entry stream at a time.
      using var h = new StreamWriter(zip.CreateEntry(name, System.IO.Compression.CompressionLevel.Optimal).Open(), new UTF8Encoding(true));
      h.Write(text);
    }
    int n = 0;
    // Entries are numbered in sheet order, and characters not allowed in file names become '_'.
    // For example, a third sheet named "A/B" is written as "03 A_B.csv".
    foreach (var s in sheets) Add($"{++n:00} {new string(s.Sheet.Select(c => System.Linq.Enumerable.Contains(Path.GetInvalidFileNameChars(), c) ? '_' : c).ToArray())}.csv", CsvText(s));
    const string Rm = "READ ME.txt";
    // The README numbers the lists with index + 1, so its lines match the 01, 02... prefixes of
    // the CSV entries.
    Add(Rm, $"{company}\r\nExported from LORRAZO BidWise on {DateTime.Now:MM/dd/yyyy h:mm tt}.\r\n\r\nOne CSV file per list (UTF-8, comma separated, first row = column headings).\r\n" +
            "Most programs import these directly: Excel, Google Sheets, QuickBooks (customers / vendors lists), CRMs and other construction software.\r\n\r\n" +
            string.Join("\r\n", sheets.Select((s, n) => $"{n + 1:00} {s.Sheet}: {s.Title} ({s.Rows.Count} rows)")) + "\r\n");
    // The total counts data rows only, not heading lines or the README.
    return sheets.Sum(s => s.Rows.Count);
  }

  /// <summary>One .json for everything: a meta block (format id, company, when, who, date range) plus one array per list, keyed by the list's key or else its sheet name, in the order given. Missing and null cells are written as null.</summary>
  private int WriteExportJson(string path, List<XSheet> sheets, string company, DateTime? from, DateTime? to)
  {
    // exportedAt is local time in sortable "s" form with no offset. from and to become JSON null
    // when no date was given.
    var root = new JsonObject { ["format"] = "lorrazo-bidwise-export/1", ["company"] = company, ["exportedAt"] = DateTime.Now.ToString("s", System.Globalization.CultureInfo.InvariantCulture), ["exportedBy"] = Me.FullName, ["from"] = from?.ToString("yyyy-MM-dd"), ["to"] = to?.ToString("yyyy-MM-dd") };
    var lists = new JsonObject();
    foreach (var s in sheets)
    {
      var arr = new JsonArray();
      foreach (var r in s.Rows)
      {
        var o = new JsonObject();
        for (int i = 0; i < s.Head.Count; i++)
        {
          // A row shorter than the headings yields null for its missing trailing cells. Cells
          // beyond Head.Count are not written.
          object? x = i < r.Count ? r[i] : null;
          // decimal, int and double stay JSON numbers, and every other value is stored as its
          // ToString text. If a heading repeats, the later column's value replaces the earlier one
          // in the object.
          o[s.Head[i]] = x switch { null => null, decimal d => JsonValue.Create(d), int n => JsonValue.Create(n), double q => JsonValue.Create(q), _ => JsonValue.Create(x.ToString()) };
        }
        arr.Add(o);
      }
      // Two sheets with the same key would leave only the later array.
      lists[s.Key.Length > 0 ? s.Key : s.Sheet] = arr;
    }
    root["lists"] = lists;
    // Unlike the CSV entries, the JSON file is written without a byte-order mark.
    File.WriteAllText(path, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }), new UTF8Encoding(false));
    return sheets.Sum(s => s.Rows.Count);
  }

  /// <summary>A QuickBooks IIF: customers (!CUST) and vendors (!VEND), plus INVOICE and PAYMENT transactions (!TRNS / !SPL / ENDTRNS) when the request lists invoices and payments. Returns rows written.</summary>
  private int WriteIif(string path, JsonElement json)
  {
    string Money(decimal v) => v.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
    // The optional "iif" object carries account names plus extra vendors, invoices and payments.
    // When it is absent, acc stays default, and every ValueKind check below skips those parts.
    JsonElement acc = json.TryGetProperty("iif", out JsonElement i0) ? i0 : default;
    // The given default is used when the key is missing or holds an empty string.
    string Acc(string key, string d) => acc.ValueKind == JsonValueKind.Object && acc.TryGetProperty(key, out JsonElement v) && v.GetString() is { Length: > 0 } s ? s : d;
    string arA = Acc("ar", "Accounts Receivable"), income = Acc("income", "Construction Income"), deposit = Acc("funds", "Undeposited Funds");
    var sb = new StringBuilder();
    int rows = 0;
    // Each IIF record is one tab-separated line ended by CRLF.
    void L(params string[] c) { sb.Append(string.Join("\t", c)).Append("\r\n"); }
    L("!CUST", "NAME", "BADDR1", "BADDR2", "PHONE1", "EMAIL", "CONT1");
    foreach (var k in core.Companies.All("gc"))
    {
      var m = k.MainContact;
      L("CUST", IifText(k.Company), IifText(k.Address), IifText(k.City), IifText(k.Phone), IifText(m?.Email), IifText(m?.Name));
      rows++;
    }
    L("!VEND", "NAME", "ADDR1", "ADDR2", "PHONE1", "EMAIL", "CONT1");
    // Vendor names are de-duplicated without regard to case across subs and request vendors, and
    // the first one wins. For example, "Acme" from the subs makes a later "ACME" in the request be
    // skipped.
    var made = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    foreach (var s in core.Subs.All())
      if (made.Add(s.Company))
      {
        L("VEND", IifText(s.Company), IifText(s.Address), IifText(s.City), IifText(s.Phone), IifText(s.Email), IifText(s.Contact));
        rows++;
      }
    if (acc.ValueKind == JsonValueKind.Object && acc.TryGetProperty("vendors", out JsonElement v0) && v0.ValueKind == JsonValueKind.Array)
      foreach (var x in v0.EnumerateArray())
      {
        string nm = S(x, "name");
        if (nm is not { Length: > 0 } || !made.Add(nm)) continue;
        // Request vendors carry no second address line, so ADDR2 is left empty.
        L("VEND", IifText(nm), IifText(S(x, "address")), "", IifText(S(x, "phone")), IifText(S(x, "email")), IifText(S(x, "contact")));
        rows++;
      }
    // The header lines are written only when there is at least one invoice, so an empty list adds
    // nothing.
    if (acc.ValueKind == JsonValueKind.Object && acc.TryGetProperty("invoices", out JsonElement i1) && i1.ValueKind == JsonValueKind.Array && i1.GetArrayLength() > 0)
    {
      L("!TRNS", "TRNSTYPE", "DATE", "ACCNT", "NAME", "AMOUNT", "DOCNUM", "MEMO", "DUEDATE");
      L("!SPL", "TRNSTYPE", "DATE", "ACCNT", "NAME", "AMOUNT", "DOCNUM", "MEMO");
      L("!ENDTRNS");
      foreach (var x in i1.EnumerateArray())
      {
        // A missing or non-numeric amount becomes 0.
        decimal a = x.TryGetProperty("amount", out var av) && av.ValueKind == JsonValueKind.Number ? av.GetDecimal() : 0;
        // TRNS posts the amount to receivables and SPL posts it negated to income, so each
        // transaction sums to zero. An amount of 1250.5 is written as 1250.50 and -1250.50.
        L("TRNS", "INVOICE", IifText(S(x, "date")), arA, IifText(S(x, "gc")), Money(a), IifText(S(x, "no")), IifText(S(x, "memo")), IifText(S(x, "due")));
        L("SPL", "INVOICE", IifText(S(x, "date")), income, IifText(S(x, "gc")), Money(-a), IifText(S(x, "no")), IifText(S(x, "memo")));
        L("ENDTRNS");
        rows++;
      }
    }
    if (acc.ValueKind == JsonValueKind.Object && acc.TryGetProperty("payments", out JsonElement i2) && i2.ValueKind == JsonValueKind.Array && i2.GetArrayLength() > 0)
    {
      L("!TRNS", "TRNSTYPE", "DATE", "ACCNT", "NAME", "AMOUNT", "DOCNUM", "MEMO");
      L("!SPL", "TRNSTYPE", "DATE", "ACCNT", "NAME", "AMOUNT", "DOCNUM", "MEMO");
      L("!ENDTRNS");
      foreach (var x in i2.EnumerateArray())
      {
        decimal a = x.TryGetProperty("amount", out var av) && av.ValueKind == JsonValueKind.Number ? av.GetDecimal() : 0;
        // A payment debits the deposit account and credits receivables, and its "ref" becomes
        // DOCNUM.
        L("TRNS", "PAYMENT", IifText(S(x, "date")), deposit, IifText(S(x, "gc")), Money(a), IifText(S(x, "ref")), IifText(S(x, "memo")));
        L("SPL", "PAYMENT", IifText(S(x, "date")), arA, IifText(S(x, "gc")), Money(-a), IifText(S(x, "ref")), IifText(S(x, "memo")));
        L("ENDTRNS");
        rows++;
      }
    }
    File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
    // Each customer, vendor, invoice or payment counts once, whatever number of lines it takes.
    return rows;
  }

  /// <summary>Every list in the file: CSV/TXT (one list), JSON (our export's <c>{lists:{...}}</c> or a plain object of arrays), xlsx/xlsm (one per sheet, headings = first non-empty row in the top 30). The kind of each list is guessed from its name, then its headings.</summary>
  private static List<ImportList> ImportParse(string path)
  {
    string ext = Path.GetExtension(path).ToLowerInvariant();
    var all = new List<ImportList>();
    if (ext is ".csv" or ".txt")
    {
      // Rows whose cells are all blank are dropped first, so the first non-blank row becomes the
      // trimmed headings. Data cells are not trimmed.
      var rows = Lorrazo.Data.CsvIo.Parse(File.ReadAllText(path)).Where(r => r.Any(c => !string.IsNullOrWhiteSpace(c))).ToList();
      if (rows.Count > 0)
        all.Add(new ImportList(Path.GetFileNameWithoutExtension(path), "", rows[0].Select(h => h.Trim()).ToList(), rows.Skip(1).ToList()));
    }
    else if (ext == ".json")
    {
      using var doc = JsonDocument.Parse(File.ReadAllText(path));
      // Our own export nests its arrays under "lists". Any other object is read as a plain object
      // of arrays.
      var root = doc.RootElement.TryGetProperty("lists", out var l) ? l : doc.RootElement;
      if (root.ValueKind != JsonValueKind.Object) throw new UserError("This JSON file is not a LORRAZO BidWise export.");
      foreach (var p in root.EnumerateObject())
      {
        // Non-array properties, such as a top-level "format" string in a plain object, are
        // ignored.
        if (p.Value.ValueKind != JsonValueKind.Array) continue;
        var rows = p.Value.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.Object).ToList();
        // The headings are the union of property names across all objects, in first-seen order. An
        // object lacking a heading gets "" in that cell.
        var head = rows.SelectMany(x => x.EnumerateObject().Select(y => y.Name)).Distinct().ToList();
        // Strings are kept as they are, and null becomes "". Numbers, booleans and nested values
        // are stored as their raw JSON text.
        var grid = rows.Select(x => head.Select(h => x.TryGetProperty(h, out var v)
              ? v.ValueKind switch { JsonValueKind.String => v.GetString() ?? "", JsonValueKind.Null => "", _ => v.ToString() }
              : "").ToList()).ToList();
        all.Add(new ImportList(p.Name, "", head, grid));
      }
    }
    else if (ext is ".xlsx" or ".xlsm")
    {
      using var wb = new XLWorkbook(path);
      foreach (var ws in wb.Worksheets)
      {
        var used = ws.RangeUsed();
        if (used is null) continue;
        int lastRow = used.LastRow().RowNumber(), cols = used.LastColumn().ColumnNumber();
        // The search always starts at row 1 and spans column 1 to the last used column.
        // FirstOrDefault returns 0 when none of the first 30 rows has text, so such a sheet is
        // skipped.
        int hr = Enumerable.Range(1, Math.Min(lastRow, 30))
                          .FirstOrDefault(r => Enumerable.Range(1, cols).Any(c => ws.Cell(r, c).GetString().Trim().Length > 0));
        if (hr == 0) continue;
        List<string> Rw(int n) => Enumerable.Range(1, cols).Select(c => ws.Cell(n, c).GetString().Trim()).ToList();
        var head = Rw(hr);
        while (head.Count > 0 && head[^1].Length == 0) head.RemoveAt(head.Count - 1);
        // Only rows after the heading row are read, and blank rows are dropped.
        var rows = Enumerable.Range(hr + 1, Math.Max(0, lastRow - hr)).Select(Rw).Where(r => r.Any(x => x.Length > 0)).Select(r => r.Take(head.Count).ToList()).ToList();
        all.Add(new ImportList(ws.Name, "", head, rows));
      }
    }
    else throw new UserError("Pick an Excel (.xlsx), CSV or JSON file.");
    return all.Select(x => x with { Kind = GuessKind(x.Name, x.Head) }).ToList();
  }

  private static string GuessKind(string name, List<string> head)
  {
    // detail lists come first, so a file full of invoices or cost codes never turns into a pile of companies
    string n = name.ToLowerInvariant();
    // Has matches a heading that equals the word or starts with it, so "company name" counts as
    // "company" and "vendor id" counts as "vendor".
    var h = head.Select(x => x.ToLowerInvariant()).ToList();
    bool Has(string x) => h.Any(c => c == x || c.StartsWith(x));
    // The name is checked by substring, so a sheet named "Online contacts" also returns "" here
    // because it contains "line".
    if (n.Contains("contents") || n.Contains("bid") || n.Contains("line") || n.Contains("invoice") || n.Contains("payment") || n.Contains("cost")
      || n.Contains("job") || n.Contains("bill")) return "";           // a detail list, not a company list
    if (n.Contains("vendor") || (Has("vendor") && !Has("company"))) return "vendor";
    // A sheet named "Subs" with a "Company" heading is a sub list. Without that heading it is not
    // a company list at all.
    if (n.Contains("sub") || Has("trade")) return Has("company") ? "sub" : "";
    if (n.Contains("other")) return Has("company") ? "other" : "";
    if (n.Contains("gc") || n.Contains("general contractor") || n.Contains("client") || n.Contains("customer")) return Has("company") || Has("name") ? "gc" : "";
    // Any other list with a company heading falls back to "gc".
    return Has("company") ? "gc" : "";
  }

  /// <summary>Which file to read: the path the page sent if it is there, else a file dialog.</summary>
  private string ImportPath(JsonElement json)
  {
    // The sent path is used only if the file exists. Otherwise the dialog opens in the user's
    // Exports folder, and a cancel gives "".
    string p = S(json, "path");
    if (p.Length > 0 && File.Exists(p)) return p;
    return ui.OpenFile("Import my data", "Excel, CSV or JSON (*.xlsx;*.csv;*.json)|*.xlsx;*.xlsm;*.csv;*.json|All files|*.*", core.UserDir("Exports")) ?? "";
  }

  /// <summary>Read the picked file and answer with just its lists; nothing is saved yet.</summary>
  private object? ImportRead(JsonElement json)
  {
    string path = ImportPath(json);
    // An empty path means nothing was picked, and the page gets null.
    if (path.Length == 0) return null;
    List<ImportList> lists;
    // UserError passes through unchanged, and an IOException is reported as a locked file.
    // Anything else is logged and wrapped with the file name and message.
    try { lists = ImportParse(path); }
    catch (UserError) { throw; }
    catch (IOException) { throw new UserError(Path.GetFileName(path) + " is open in another program (Excel?). Close it and try again."); }
    catch (Exception x) { Serilog.Log.Warning(x, "Import read"); throw new UserError(Path.GetFileName(path) + " could not be read: " + x.Message); }
    // Each list's i is its position in ImportParse's result, and that is the index ImportApply
    // expects back in "picks".
    return new
    {
      path,
      file = Path.GetFileName(path),
      lists = lists.Select((x, i) =>
      {
        // Only a heading exactly equal to "Company" or "Vendor", ignoring case, is used here.
        int c = x.Head.FindIndex(h => h.Equals("Company", StringComparison.OrdinalIgnoreCase) || h.Equals("Vendor", StringComparison.OrdinalIgnoreCase));
        // gcs counts distinct non-blank names in that column, so "Acme", "acme" and "" give 1.
        // Without such a column, gcs is the row count.
        return new
        {
          i, name = x.Name, kind = x.Kind, head = x.Head, rows = x.Rows.Count, sample = x.Rows.Take(4), hint = ImportHint(x),
          gcs = c >= 0 ? x.Rows.Select(r => c < r.Count ? r[c].Trim() : "").Where(n => n.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).Count() : x.Rows.Count
        };
      })
    };
  }

  /// <summary>Merge the ticked company lists; ticked vendor lists go back to the page as one grid.</summary>
  private object? ImportApply(JsonElement json)
  {
    // The edit check runs before the file is read.
    NeedEdit();
    string path = S(json, "path");
    if (path.Length == 0 || !File.Exists(path)) throw new UserError("Pick the file again: it is not there any more.");
    // The file is parsed again, so the indexes only mean the same lists if it has not changed
    // since ImportRead.
    var all = ImportParse(path);
    var picks = json.TryGetProperty("picks", out var pj) && pj.ValueKind == JsonValueKind.Array
      ? pj.EnumerateArray().Select(p => (i: p.GetProperty("i").GetInt32(), kind: S(p, "kind"))).ToList()
      : new List<(int i, string kind)>();
    if (picks.Count == 0) throw new UserError("Tick at least one list to bring in.");
    var reports = new List<object>();
    var vendorGrid = new List<List<string>>();
    var files = new List<string>();
    int total = 0;
    foreach (var (i, kind) in picks)
    {
      // Indexes out of range are ignored.
      if (i < 0 || i >= all.Count) continue;
      var x = all[i];
      // Vendor lists are not merged here. Each one's heading row and rows are appended to one
      // grid, so headings repeat between lists.
      if (kind == "vendor") { vendorGrid.Add(x.Head); vendorGrid.AddRange(x.Rows); files.Add(x.Name); continue; }
      // Any other kind, including the empty "not a company list", is skipped.
      if (kind is not ("gc" or "other" or "sub")) continue;
      var g = new List<List<string>> { x.Head };
      g.AddRange(x.Rows);
      // CiMerge gets the heading row first and then the data rows, and returns counts of added and
      // updated records.
      var (n, m) = CiMerge(kind, g);
      reports.Add(new { sheet = x.Name, kind, added = n, updated = m });
      files.Add(x.Name);
      total += n + m;
    }
    // The logged total covers merged company lists only, not vendor rows.
    ExportLog("import", string.Join(", ", files), Path.GetFileName(path), total);
    return new { imported = true, reports, vendors = vendorGrid };
  }

  /// <summary>Remember what went out or came in, newest first, capped at 500 entries.</summary>
  private void ExportLog(string format, string what, string file, int rows)
  {
    // Any failure, such as unparsable stored JSON, is logged as a warning and swallowed, so the
    // history never fails the operation that called it.
    try
    {
      // A missing setting starts an empty history, and a stored value that is not an array is
      // replaced by a new one.
      var log = JsonNode.Parse(core.Settings.Get("data.exports") ?? "[]") as JsonArray ?? new JsonArray();
      // The user is recorded by full name, else by username, else as "".
      log.Insert(0, new JsonObject { ["at"] = DateTime.Now.ToString("s"), ["by"] = core.User?.FullName ?? core.User?.Username ?? "", ["format"] = format, ["what"] = what, ["file"] = file, ["rows"] = rows });
      while (log.Count > 500) log.RemoveAt(log.Count - 1);
      core.Settings.Set("data.exports", log.ToJsonString());
    }
    catch (Exception x) { Serilog.Log.Warning(x, "Export log"); }
  }
}

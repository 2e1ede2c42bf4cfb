using System.Text.Json;
using Lorrazo.Contracts;
using Lorrazo.Data;
using Lorrazo.Licensing;

namespace Lorrazo.Api;

public sealed partial class ApiHost
{
    /// <summary>
    /// Brings the demo estimates' change orders into the Sales page's library. Orders the
    /// library lacks are added with their figured totals. A status changed in the estimate
    /// replaces the library's, unless the order was sold or un-sold here.
    /// </summary>
    private void SdPullCos(System.Text.Json.Nodes.JsonObject o)
    {
        var cos = o["cos"] as System.Text.Json.Nodes.JsonObject;
        // A missing or non-object cos is replaced with an empty object.
        if (cos == null) { o["cos"] = cos = new(); }

        foreach (var row in core.Estimates.AllFor(Me.Id))
        {
            var doc = core.Estimates.Load(row.Id); if (doc == null) { continue; }
            var theirs = EstimateStore.Cos(doc);
            if (theirs.Count == 0) { continue; }
            var key = row.Id.ToString();
            // Entries are keyed by the estimate's id. A value that isn't an array is replaced.
            if (cos[key] is not System.Text.Json.Nodes.JsonArray list) { cos[key] = list = new(); }

            // Figured at most once per estimate, and only when an entry has to be added.
            List<Lorrazo.Calc.SheetResult>? figured = null; // only if we have a change order to add
            foreach (var c in theirs)
            {
                var x = SdFind(list, c);
                // c.N is 1-based. An order beyond the figured list gets an amount of 0.
                if (x == null) { list.Add(SdCoEntry(c, (figured ??= SdCalcCos(doc)).ElementAtOrDefault(c.N - 1))); continue; }
                var ours = (string?)x["status"];
                if (ours == c.Status) { continue; }        // both sold, rejected or still open: nothing to fix
                // The sold flag agrees with the status only when the page hasn't changed the
                // order. For example, "Submitted" with accepted true was sold on the page; it is
                // left for SdPushCos.
                if (ours == null || SdAcc(x) == (ours == "Accepted"))
                { SdSetStatus(x, c, c.Status); }            // an order not changed here takes their status
            }
            // ours are never deleted
        }
    }

    private static void SdSetStatus(System.Text.Json.Nodes.JsonObject x, EstimateStore.CoInfo c, string status)
    {
        bool sold = status == "Accepted";
        // Only a generated name, still carrying " · ", is rewritten. A name changed on the page is
        // kept.
        if (((string?)x["name"] ?? "").Contains(" · ", System.StringComparison.Ordinal)) { x["name"] = SdCoName(c, status); }
        x["status"] = status;
        x["accepted"] = sold;
        // The same total rule as SdCoEntry: 0 once sold.
        x["total"] = sold ? 0m : c.Amount;
    }

    private List<Lorrazo.Calc.SheetResult> SdCalcCos(EstimateDocument d)
    {
        var lk = core.RateLookup(d.Get("mdr.set"));
        // A tax-exempt estimate figures with a tax of 0.
        decimal? tax = d.Header.TaxExempt == "Yes" ? 0m : null;
        // One result per change order, in order, so result N-1 belongs to order N.
        return d.ChangeOrders.Select(c => Lorrazo.Calc.EstimateCalculator.Calculate(c, lk, tax)).ToList();
    }

    /// <summary>
    /// The other direction: a change order sold or un-sold on the Sales page goes back to its
    /// demo estimate. Returns the library text, rewritten only when a status moved.
    /// </summary>
    private string SdPushCos(string v)
    {
        try
        {
            if (System.Text.Json.Nodes.JsonNode.Parse(v) is not System.Text.Json.Nodes.JsonObject o
                || o["cos"] is not System.Text.Json.Nodes.JsonObject cos) { return v; }
            bool changed = false;
            foreach (var (key, node) in cos)
            {
                // Keys that aren't estimate ids are skipped.
                if (node is not System.Text.Json.Nodes.JsonArray list || !Guid.TryParse(key, out var id)) { continue; }
                var doc = core.Estimates.Load(id); if (doc == null) { continue; }
                foreach (var c in EstimateStore.Cos(doc))
                {
                    var x = SdFind(list, c);
                    if (x == null) { continue; }
                    var ours = (string?)x["status"];
                    if (ours == null) { continue; }
                    bool acc = SdAcc(x);
                    // A sold flag that agrees with the status means nothing moved here.
                    if (acc == (ours == "Accepted")) { continue; }
                    // Sold on the page becomes "Accepted"; un-selling an accepted order sends it
                    // back to "Submitted".
                    string status = acc ? "Accepted" : ours == "Accepted" ? "Submitted" : ours;
                    core.Estimates.SetCoStatus(id, c.N, status);
                    // The entry is brought into agreement, so the next pull leaves it alone.
                    SdSetStatus(x, c, status);
                    Serilog.Log.Information("Sales Demo: {No} {Kind} {N} set to {Status} from BidWise Sales", key, SdKind(c), c.N, status);
                    changed = true;
                }
            }
            // When nothing moved, the text is kept exactly as the page sent it.
            return changed ? o.ToJsonString() : v;
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Sales Demo: change orders to the sample estimates");
            // On any failure the page's text is kept unchanged.
            return v;
        }
    }

    // ---------------------------------------------------------- app switch

    /// <summary>Which Sales page the demo shows: the connected one or the free one.</summary>
    private object SdView(JsonElement a)
    {
        var s = Demo ?? throw new UserError("The demo could not start.");
        // Any value other than "connected" shows the free page.
        s.SalesView = S(a, "view") == "connected" ? "connected" : "free";
        s.Save();
        Serilog.Log.Information("Sales Demo: view {View}", s.SalesView);
        return DemoInfo();
    }

    /// <summary>Opens the other demo app installed next to this one.</summary>
    private bool SdSwitchApp()
    {
        var dir = AppContext.BaseDirectory;
        bool here = AppPaths.SalesDemo;
        // Looked for only in this app's own folder.
        var other = System.IO.Path.Combine(dir, here ? "LORRAZO BidWise Demo.exe" : "BidWise Sales Demo.exe");
        if (!System.IO.File.Exists(other))
        { throw new UserError(here
            ? "BidWise Demo is not installed next to BidWise Sales Demo. Install the BidWise Demo download again: it puts both on your desktop."
            : "BidWise Sales Demo is not installed next to BidWise Demo. Install the BidWise Demo download again: it puts both on your desktop."); }
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(other)
        {
            UseShellExecute = true, WorkingDirectory = dir,
            Arguments = "--from-demo",
        });
        Serilog.Log.Information("Demo: opened {Other}", System.IO.Path.GetFileName(other));
        return true;
    }

    // ---------------------------------------------------------- check-in

    /// <summary>
    /// Checks in with the sales firm's server: who uses this copy, the office's details, the
    /// accepted EULA, and counts of its estimates and shared change orders. Only a Sales copy
    /// that is not the demo does this, one check-in at a time, and a server that cannot be
    /// reached is only logged.
    /// </summary>
    private async System.Threading.Tasks.Task SalesHello()
    {
        // A second call while a check-in runs returns at once.
        if (!AppPaths.Sales || AppPaths.SalesDemo || salesHelloBusy) { return; }
        if (core.License is not SalesLicense l || core.User is not { } u) { return; }
        salesHelloBusy = true;
        try
        {
            // The office's details come from the first admin, or from the signed-in user when
            // there is no admin.
            var me = core.Users.All().FirstOrDefault(x => x.Role == Role.Admin) ?? u;
            var est = core.Estimates.AllFor(u.Id);

            // the change orders in the library shared with the Sales page, counted
            int cos = 0;
            try
            {
                var shared = core.Settings.Get(SlKey, u.Id);
                if (!string.IsNullOrEmpty(shared))
                {
                    var s = System.Text.Json.JsonDocument.Parse(shared).RootElement;
                    if (s.ValueKind == JsonValueKind.Object && s.TryGetProperty("cos", out var cl) && cl.ValueKind == JsonValueKind.Object)
                        foreach (var p in cl.EnumerateObject()) if (p.Value.ValueKind == JsonValueKind.Array) cos += p.Value.GetArrayLength();
                }
            }
            catch (JsonException) { /* an unreadable library counts none */ }

            var acc = core.Users.LastAcceptance(u.Id); // the EULA the user accepted
            var body = new Dictionary<string, object?>
            {
                ["username"] = me.Username, ["firstName"] = me.FirstName, ["lastName"] = me.LastName, ["email"] = me.Email,
                ["user"] = u.Username,                        // the local account
                ["company"] = core.Settings.Get("company.name"), ["phone"] = core.Settings.Get("company.phone"),
                ["street"] = core.Settings.Get("company.street"), ["city"] = core.Settings.Get("company.city"),
                ["state"] = core.Settings.Get("company.state"), ["zip"] = core.Settings.Get("company.zip"),
                ["appVersion"] = "4.4.30", ["os"] = System.Environment.OSVersion.VersionString,
                ["pc"] = Lorrazo.Licensing.PcModel.Text,          // the PC's model name
                ["eulaVersion"] = acc?.EulaVersion, ["eulaAcceptedAt"] = acc == null ? (object?)null : new DateTimeOffset(acc.AcceptedAt).ToString("o"),
                ["link"] = l.LinkStatus, ["linkCompany"] = l.Company,
                ["bids"] = est.Count, ["won"] = est.Count(e => e.Status == "Won"), ["lost"] = est.Count(e => e.Status == "Lost"),
                ["cos"] = cos,
            };
            // Waits at most 8 seconds; a timeout lands in the catch and is only logged.
            await l.HelloAsync(body).WaitAsync(TimeSpan.FromSeconds(8));
        }
        catch (Exception ex) { Serilog.Log.Information("Sales check-in skipped: {Msg}", ex.Message); }
        finally { salesHelloBusy = false; }
    }

    // ---------------------------------------------------------- export dialogs

    /// <summary>
    /// The Save CSV, Excel and Email PDF buttons post here. The page sends the on-screen table
    /// as CSV text or as the data behind it; the host asks where to save, or mails the file.
    /// </summary>
    private object SheetCall(string method, JsonElement a) => method switch
    {
        "sheet.saveCsv" => SheetSaveCsv(a),
        "sheet.saveXlsx" => SheetSaveXlsx(a),
        "sheet.emailPdf" => SheetEmailPdf(a),
        "sheet.mailReady" => core.MailConfigured,
        _ => throw new UserError("Unknown action: " + method),
    };

    private object? SheetSaveCsv(JsonElement a)
    {
        // Characters not allowed in file names become '_', and .csv is added when missing.
        var safe = string.Concat(S(a, "fileName").Select(c => System.IO.Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
        if (!safe.EndsWith(".csv", System.StringComparison.OrdinalIgnoreCase)) { safe += ".csv"; }
        string? path = ui.SaveFile("Export CSV", "CSV (*.csv)|*.csv", safe, core.UserDir("Exports"));
        if (path == null) { return null; }
        // The byte order mark lets Excel read non-ASCII text in the CSV as UTF-8.
        System.IO.File.WriteAllText(path, S(a, "text"), new System.Text.UTF8Encoding(true));
        return path;
    }

    /// <summary>
    /// Saves the on-screen table as an Excel workbook under the name asked for, then opens it.
    /// Declining at the dialog ends the call before the opening.
    /// </summary>
    private object? SheetSaveXlsx(JsonElement a)
    {
        var safe = string.Concat(S(a, "fileName").Select(c => System.IO.Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
        if (!safe.EndsWith(".xlsx", System.StringComparison.OrdinalIgnoreCase)) { safe += ".xlsx"; }
        string? path = ui.SaveFile("Export Excel", "Excel workbook (*.xlsx)|*.xlsx", safe, core.UserDir("Exports"));
        if (path == null) { return null; }
        // The workbook is written before it is opened, so a failed write opens nothing.
        try { WriteXlsx(path, a); }
        catch (System.IO.IOException) // another program holds a workbook with the same name open
        { throw new UserError(System.IO.Path.GetFileName(path) + " is open in another program (Excel?). Close it and export again."); }
        ui.Open(path);
        return path;
    }

    /// <summary>
    /// Email PDF: sends the PDF the preview shows, followed by the files attached in the
    /// compose panel, through the app's own mail settings.
    /// </summary>
    private object SheetEmailPdf(JsonElement a)
    {
        string path = S(a, "path");
        if (path.Length == 0 || !System.IO.File.Exists(path)) { throw new UserError("The PDF to send is missing. Try Email PDF again."); }
        string to = S(a, "to").Trim();
        // Only checks that an @ is there; the mail settings do the rest.
        if (to.Length == 0 || !to.Contains('@')) { throw new UserError("Type who the email goes to (To)."); }
        var files = JfAttachPaths(a); // the compose panel's attachments, after the PDF
        // The PDF goes first, then the compose panel's files.
        var failed = core.SendMail(to, S(a, "subject"), WithAway(WithCoverLine(S(a, "subject"), S(a, "body"))), S(a, "cc"), [path, .. files]);
        if (failed != null) { throw new UserError(failed); }
        Serilog.Log.Information("Emailed {File} to {To}", System.IO.Path.GetFileName(path), to);
        return true;
    }

    /// <summary>Builds the workbook: the page's tab, the demo mark, then saves it.</summary>
    private void WriteXlsx(string path, JsonElement a)
    {
        using var wb = new ClosedXML.Excel.XLWorkbook();
        AddSheet(wb, a);
        DemoMark(wb);
        wb.SaveAs(path);
    }

    /// <summary>
    /// One tab for the page's table: the office's letterhead (logo, name, address), the page's
    /// title and notes, the header and rows with their number formats, the page's summary lines
    /// under them, print set-up with header and footer, and, when the page sent its estimate, a
    /// hidden data tab holding the estimate's file.
    /// </summary>
    private void AddSheet(ClosedXML.Excel.XLWorkbook wb, JsonElement a)
    {
        // Excel forbids these characters in tab names and caps them at 31 characters.
        string tabName = new string(S(a, "sheet").Where(c => c != '[' && c != ']' && c != ':' && c != '*' && c != '?' && c != '/' && c != '\\').ToArray()).Trim();
        tabName = tabName.Length == 0 ? "Sheet1" : tabName.Length > 31 ? tabName[..31] : tabName;
        var taken = wb.Worksheets.Select(w => w.Name).ToHashSet(System.StringComparer.OrdinalIgnoreCase);
        string Co(string k) => core.Settings.Get("company." + k) ?? "";
        var banner = Co("logo");
        { var root = tabName; for (int n = 2; taken.Contains(tabName); n++) { tabName = $"{root[..Math.Min(root.Length, 26)]} ({n})"; } }
        // A clash adds " (2)", " (3)" and so on. The root is cut to 26 characters so the name plus
        // " (99)" still fits in 31.
        var ws = wb.Worksheets.Add(tabName);

        // the letterhead: the logo, who made it, the address, then the page's heading and notes
        int r = 1;
        string company = core.Settings.CompanyName;
        int comma = banner.IndexOf(',');
        // The logo is a data URL; the base64 data follows its first comma.
        if (banner.StartsWith("data:image/") && comma > 0)
        {
            try
            {
                using var img = new System.IO.MemoryStream(Convert.FromBase64String(banner[(comma + 1)..]));
                var pic = ws.AddPicture(img).MoveTo(ws.Cell(1, 1), 2, 2);
                // Both directions use the height's factor, so the logo keeps its shape at 52
                // pixels tall. Logos smaller than that aren't enlarged; for example, 104 pixels
                // tall scales by 0.5.
                pic.ScaleHeight(Math.Min(1d, 52d / pic.OriginalHeight), true);
                pic.ScaleWidth(Math.Min(1d, 52d / pic.OriginalHeight), true);
                ws.Row(1).Height = 44;
                // The name moves down a row only when a logo was placed. A logo that can't be read
                // leaves the letterhead starting at row 1.
                r++;
            }
            catch (Exception ex) { Serilog.Log.Warning(ex, "Excel export: logo left out"); }
        }
        ws.Cell(r, 1).Value = company;
        ws.Cell(r, 1).Style.Font.SetBold().Font.SetFontSize(12).Font.SetFontColor(ClosedXML.Excel.XLColor.FromHtml("#222222"));
        r++;
        // The street, city and "state zip" are joined by commas, then the phone and email by " ·
        // ". Blank parts are dropped.
        string addr = string.Join(" · ", new[] { string.Join(", ", new[] { Co("street"), Co("city"), string.Join(" ", new[] { Co("state"), Co("zip") }.Where(x => x.Length > 0)) }.Where(x => x.Length > 0)),
            Co("phone"), Co("email") }.Where(x => x.Length > 0));
        if (addr.Length > 0) { ws.Cell(r, 1).Value = addr; ws.Cell(r, 1).Style.Font.SetFontColor(ClosedXML.Excel.XLColor.FromHtml("#56676F")); r++; }
        r++;
        ws.Cell(r, 1).Value = S(a, "title"); ws.Cell(r, 1).Style.Font.SetBold().Font.SetFontSize(14).Font.SetFontColor(ClosedXML.Excel.XLColor.FromHtml("#00354C")); r++;
        if (a.TryGetProperty("lines", out var ls) && ls.ValueKind == JsonValueKind.Array)
            foreach (var ln in ls.EnumerateArray()) { ws.Cell(r, 1).Value = ln.GetString(); ws.Cell(r, 1).Style.Font.SetFontColor(ClosedXML.Excel.XLColor.FromHtml("#56676F")); r++; }
        r++;

        // The header is required; without fmt every column is text.
        var head = a.GetProperty("head").EnumerateArray().Select(h => h.GetString() ?? "").ToList();
        var fmt = a.TryGetProperty("fmt", out var ft) && ft.ValueKind == JsonValueKind.Array ? ft.EnumerateArray().Select(x => x.GetString() ?? "text").ToList() : [];
        int headRow = r;
        for (int c = 0; c < head.Count; c++) { ws.Cell(r, c + 1).Value = head[c]; }
        ws.Range(r, 1, r, head.Count).Style.Font.SetBold().Font.SetFontColor(ClosedXML.Excel.XLColor.White)
            .Fill.SetBackgroundColor(ClosedXML.Excel.XLColor.FromHtml("#194F63")).Alignment.SetWrapText(true);
        foreach (var row in a.GetProperty("rows").EnumerateArray())
        {
            r++;
            int c = 1;
            foreach (var v in row.EnumerateArray())
            {
                var cell = ws.Cell(r, c);
                // Numbers go in as numbers. Empty strings and any other kind leave the cell blank.
                if (v.ValueKind == JsonValueKind.Number) { cell.Value = v.GetDouble(); }
                else if (v.ValueKind == JsonValueKind.String) { var s = v.GetString(); if (s is { Length: > 0 }) { cell.Value = s; } }
                var f = c - 1 < fmt.Count ? fmt[c - 1] : "text";
                // pct expects fractions: 0.125 shows as 12.50%.
                if (f == "money") { cell.Style.NumberFormat.Format = "$#,##0.00;[Red]-$#,##0.00"; }
                else if (f == "num") { cell.Style.NumberFormat.Format = "#,##0.##"; }
                else if (f == "pct") { cell.Style.NumberFormat.Format = "0.00%"; }
                c++;
            }
        }
        // A filter only when the table has at least one row.
        if (r > headRow) { ws.Range(headRow, 1, r, head.Count).SetAutoFilter(); } // a filter on the header and its rows
        // The table's last row. Column widths are fitted to the table only, so summary labels
        // don't widen columns.
        int sumTop = r;
        // the page's summary lines go under the table
        if (a.TryGetProperty("summary", out var se) && se.ValueKind == JsonValueKind.Array)
        {
            r++; // one empty row between the table and the summary
            foreach (var pr in se.EnumerateArray())
            {
                r++;
                // With 6 columns, the label goes in column 3 and the amount in column 6. With a
                // single column, the label goes in column 1 and the amount in column 2.
                var lab = ws.Cell(r, Math.Max(1, Math.Min(3, head.Count - 1))); lab.Value = pr[0].GetString();
                var cost = ws.Cell(r, Math.Max(2, head.Count));
                if (pr[1].ValueKind == JsonValueKind.Number) { cost.Value = pr[1].GetDouble(); cost.Style.NumberFormat.Format = "$#,##0.00;[Red]-$#,##0.00"; }
                else if (pr[1].ValueKind == JsonValueKind.String) { cost.Value = pr[1].GetString(); }
                // A true third element marks a total line. Otherwise a label starting with two
                // spaces is indented.
                if (pr.GetArrayLength() > 2 && pr[2].ValueKind == JsonValueKind.True)
                { lab.Style.Font.SetBold().Font.SetFontColor(ClosedXML.Excel.XLColor.FromHtml("#00354C")); cost.Style.Font.SetBold().Font.SetFontColor(ClosedXML.Excel.XLColor.FromHtml("#00354C")).Border.SetTopBorder(ClosedXML.Excel.XLBorderStyleValues.Medium); }
                else { var t = pr[0].GetString(); if (t != null && t.StartsWith("  ")) { lab.Style.Alignment.SetIndent(2); } }
            }
        }
        // The freeze also covers the letterhead rows above the header.
        ws.SheetView.FreezeRows(headRow); // the header stays in view, and repeats on every printed sheet
        ws.Columns(1, head.Count).AdjustToContents(headRow, sumTop);
        foreach (var col in ws.Columns(1, head.Count)) { if (col.Width > 60) { col.Width = 60; } } // a runaway text column, not a gigantic one
        ws.PageSetup.PageOrientation = ClosedXML.Excel.XLPageOrientation.Landscape;
        // One page wide, as many pages tall as the rows need.
        ws.PageSetup.FitToPages(1, 0);
        ws.PageSetup.SetRowsToRepeatAtTop(headRow, headRow);
        string title = S(a, "title");
        // The footer carries the first note line, or nothing.
        string footNote = a.TryGetProperty("lines", out var flines) && flines.ValueKind == JsonValueKind.Array ? flines.EnumerateArray().Select(x => x.GetString() ?? "").FirstOrDefault() ?? "" : "";
        ws.PageSetup.Header.Left.AddText(company, ClosedXML.Excel.XLHFOccurrence.AllPages).Bold = true;
        ws.PageSetup.Header.Center.AddText(title, ClosedXML.Excel.XLHFOccurrence.AllPages).Bold = true;
        ws.PageSetup.Header.Right.AddText("Page ", ClosedXML.Excel.XLHFOccurrence.AllPages);
        ws.PageSetup.Header.Right.AddText(ClosedXML.Excel.XLHFPredefinedText.PageNumber, ClosedXML.Excel.XLHFOccurrence.AllPages);
        ws.PageSetup.Header.Right.AddText(" of ", ClosedXML.Excel.XLHFOccurrence.AllPages);
        ws.PageSetup.Header.Right.AddText(ClosedXML.Excel.XLHFPredefinedText.NumberOfPages, ClosedXML.Excel.XLHFOccurrence.AllPages);
        ws.PageSetup.Footer.Left.AddText(string.Join(" · ", new[] { company, Co("phone") }.Where(x => x.Length > 0)), ClosedXML.Excel.XLHFOccurrence.AllPages);
        ws.PageSetup.Footer.Center.AddText(footNote, ClosedXML.Excel.XLHFOccurrence.AllPages);
        ws.PageSetup.Footer.Right.AddText($"Made with LORRAZO BidWise · {System.DateTime.Now:MM/dd/yyyy}", ClosedXML.Excel.XLHFOccurrence.AllPages);
        wb.Properties.Title = title;
        wb.Properties.Company = company;
        wb.Properties.Author = core.User?.FullName is { Length: > 0 } fullName ? fullName : core.User?.Username ?? company;
        wb.Properties.Manager = company;
        wb.Properties.Comments = $"Exported from LORRAZO BidWise {AppCore.VersionLabel} by {company}.";
        // The data tab is written only when the page sent its estimate.
        if (a.TryGetProperty("doc", out var docEl) && docEl.ValueKind == JsonValueKind.Object)
        {
            var doc = Doc(a);
            var sheet = wb.Worksheets.Add("LORRAZO data");
            sheet.Cell(1, 1).Value = "LORRAZO Estimating data v1";
            sheet.Cell(1, 2).Value = company;
            string jsonText = Lorrazo.Data.LorrazoFile.ToJson(doc);
            const int chunk = 30000; // one cell tops at roughly 32,767 characters; sized under it
            // The file's text is split in order down column A from row 2; joining those cells
            // gives it back.
            for (int zs = 0, row2 = 2; zs < jsonText.Length; zs += chunk, row2++)
            { sheet.Cell(row2, 1).Value = jsonText.Substring(zs, Math.Min(chunk, jsonText.Length - zs)); }
            // Very hidden: the tab can't be shown from Excel's own unhide menu.
            sheet.Visibility = ClosedXML.Excel.XLWorksheetVisibility.VeryHidden;
            // The workbook opens on the table, not on the data tab.
            ws.SetTabActive();
        }
    }

    private string SubQuotesDir => System.IO.Path.Combine(core.Paths.Root, "Sub Quotes");

    private static string NowText() => System.DateTime.Now.ToString("MM/dd/yyyy h:mm tt", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>The office's saved sub requirements, or the stock list when none are saved or they can't be read.</summary>
    public List<SubRequirement> SubRequirements()
    {
        try
        {
            var saved = core.Settings.Get("subs.requirements");
            // Longer than 2 skips an empty value and "[]".
            if (saved is { Length: > 2 })
            {
                var list = JsonSerializer.Deserialize<List<SubRequirement>>(saved, Json);
                if (list is { Count: > 0 }) { return list; }
            }
        }
        catch (JsonException) { }
        // A new list each call, so a caller's changes don't reach the stock list.
        return SubStore.DefaultRequirements.ToList();
    }
}

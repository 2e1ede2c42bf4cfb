/*
 * Covers reading a takeoff workbook, exporting and importing import rules and formats, and the Job
 * Bid Board: quoting a card into an estimate, reading a bid invite PDF, opening a delivered
 * takeoff from the Job Folder, and the team and guest calls that go to the licence server. Drop
 * sends a file in as the page uploads it, and the token it answers is what jf.add and bb.readPdf
 * take. Files are written and picked through the queued SavePaths and PickedFiles of app.Ui, and
 * each test has its own signed-in TestApp.
 */
using System.Text.Json;
using ClosedXML.Excel;
using Lorrazo.Api;
using Lorrazo.Stubs;
using QuestPDF.Fluent;
using Xunit;

namespace Lorrazo.Tests;

/// <summary>Takeoff import, rules and formats (xin.*, rules.*) and the Job Bid Board (bb.*) through the public entry.</summary>
public sealed class BoardImportTests
{
    /// <summary>Sends a file the way the page drops one: a token, then its bytes.</summary>
    private static async Task<string> Drop(TestApp app, string name, byte[] data)
    {
        // jf.upStart opens an upload for the name and answers its token; the whole file then goes
        // in one jf.upChunk as base64.
        var token = (await app.Call("jf.upStart", new { name })).GetString()!;
        await app.Call("jf.upChunk", new { token, data = Convert.ToBase64String(data) });
        return token;
    }

    [Fact]
    public async Task A_takeoff_spreadsheet_is_read_into_its_rows_as_Excel_shows_them()
    {
        using var app = await TestApp.SignedIn();
        using var wb = new XLWorkbook();
        var ws = wb.AddWorksheet("Takeoff");
        // Row 1 holds the headers; row 2 has a number and a fraction with display formats and row
        // 3 a formula, so the read must return text as Excel would show it.
        ws.Cell(1, 1).Value = "Area"; ws.Cell(1, 2).Value = "Item"; ws.Cell(1, 3).Value = "Qty"; ws.Cell(1, 4).Value = "Waste";
        ws.Cell(2, 1).Value = "Lobby"; ws.Cell(2, 2).Value = "Carpet tile"; ws.Cell(2, 3).Value = 1234.5; ws.Cell(2, 4).Value = 0.1;
        ws.Cell(3, 1).Value = "Corridor"; ws.Cell(3, 2).Value = "LVT"; ws.Cell(3, 3).FormulaA1 = "C2*2";
        ws.Range("C2:C3").Style.NumberFormat.Format = "#,##0.00";
        ws.Cell(2, 4).Style.NumberFormat.Format = "0%";
        // A hidden second sheet, which must not be in the reply.
        wb.AddWorksheet("Prices").Cell(1, 1).Value = "hidden";
        wb.Worksheet("Prices").Visibility = XLWorksheetVisibility.Hidden;
        using var ms = new MemoryStream();
        wb.SaveAs(ms);

        var book = await app.Call("xin.read", new { name = "Lake School takeoff.xlsx", data = Convert.ToBase64String(ms.ToArray()) });

        Assert.Equal("Excel", book.GetProperty("kind").GetString());
        var sheet = Assert.Single(book.GetProperty("sheets").EnumerateArray());
        Assert.Equal("Takeoff", sheet.GetProperty("name").GetString());
        var rows = sheet.GetProperty("rows").EnumerateArray().Select(r => r.EnumerateArray().Select(c => c.GetString()!).ToArray()).ToArray();
        // rows[0] is the header row. 1234.5 under "#,##0.00" reads "1,234.50", and 0.1 under "0%"
        // reads "10%".
        Assert.Equal(["Lobby", "Carpet tile", "1,234.50", "10%"], rows[1]);
        // C3 is worked out from C2*2 = 2469 and shown with its format as "2,469.00"; the empty
        // Waste cell reads as an empty string.
        Assert.Equal(["Corridor", "LVT", "2,469.00", ""], rows[2]);

        // An old .xls is refused with a message that mentions Save As.
        var old = await app.Reply("xin.read", new { name = "takeoff.xls", data = Convert.ToBase64String([1, 2, 3]) });
        Assert.Contains("Save As", TestApp.Error(old));
    }

    [Fact]
    public async Task Rules_and_formats_exported_then_imported_come_back_the_same_and_not_in_each_others_place()
    {
        using var app = await TestApp.SignedIn();
        // Rules and a format are built as raw JSON so the round trip can be compared on exact
        // text.
        var rules = JsonDocument.Parse("""{"skip":["Subtotal","Total"],"map":{"Qty":"quantity","Item":"description"},"waste":10}""").RootElement;
        var format = JsonDocument.Parse("""{"name":"PlanSwift","header":2,"columns":{"B":"description","D":"quantity"}}""").RootElement;
        var rulesFile = Path.Combine(app.Dir, "rules.cferules");
        var formatFile = Path.Combine(app.Dir, "PlanSwift.cfeformat");

        app.Ui.SavePaths.Enqueue(rulesFile);
        Assert.Equal(rulesFile, (await app.Call("rules.exportFile", new { rules })).GetString());
        app.Ui.SavePaths.Enqueue(formatFile);
        Assert.Equal(formatFile, (await app.Call("xin.exportFormat", new { name = "PlanSwift", format })).GetString());

        app.Ui.PickedFiles.Enqueue(rulesFile);
        // Import must give back the very JSON text that was exported, property order and spacing
        // included.
        Assert.Equal(rules.GetRawText(), (await app.Call("rules.importFile")).GetRawText());
        app.Ui.PickedFiles.Enqueue(formatFile);
        Assert.Equal(format.GetRawText(), (await app.Call("xin.importFormat")).GetRawText());

        // Each importer rejects the other kind of file with a message naming the kind it expects.
        app.Ui.PickedFiles.Enqueue(formatFile);
        Assert.Contains("is not a BidWise Import Rules file", TestApp.Error(await app.Reply("rules.importFile")));
        app.Ui.PickedFiles.Enqueue(rulesFile);
        Assert.Contains("is not a BidWise import format file", TestApp.Error(await app.Reply("xin.importFormat")));
    }

    [Fact]
    public async Task A_bid_quoted_into_an_estimate_shows_that_estimates_number_on_the_board()
    {
        using var app = await TestApp.SignedIn();
        // A card the admin adds for another salesman: its number is his, the quote is Pat's.
        var added = await app.Call("bb.save", new { bid = new { project = "Lake School", gc = "Acme Builders", sales = "Sam Ray", initials = "SR", due = "2030-05-01" } });
        var id = added.GetProperty("bid").GetProperty("id").GetGuid();
        // The card number is the salesman's initials, SR, then a number, 100001 here.
        Assert.Equal("SR-100001", added.GetProperty("bid").GetProperty("no").GetString());

        // bb.quote on a card with no quote yet answers a new estimate doc filled from the card's
        // project and GC.
        var quote = await app.Call("bb.quote", new { id });
        var doc = quote.GetProperty("doc");
        Assert.Equal("Lake School", doc.GetProperty("fields").GetProperty("project.name").GetString());
        Assert.Equal("Acme Builders", doc.GetProperty("fields").GetProperty("gc.company").GetString());
        // The page saves the estimate it was handed: it keeps the card's id.
        var saved = (await app.Call("est.save", new { id, doc })).GetProperty("doc");
        Assert.Equal(id, saved.GetProperty("estimateId").GetGuid());
        // The bid number the saved estimate got, which the board's quote.no must carry after a PL-
        // prefix.
        var number = saved.GetProperty("fields").GetProperty("project.bid_number").GetString();

        var bid = (await app.Call("bb.list")).GetProperty("bids").EnumerateArray().Single(b => b.GetProperty("id").GetGuid() == id);
        // The card is now linked to the estimate through quoteId.
        Assert.Equal(id, bid.GetProperty("quoteId").GetGuid());
        Assert.Equal("PL-" + number, bid.GetProperty("more").GetProperty("quote.no").GetString());
        // Quoting it again opens that estimate.
        Assert.Equal(id, (await app.Call("bb.quote", new { id })).GetProperty("id").GetGuid());
    }

    [Fact]
    public async Task A_dropped_bid_invite_PDF_is_read_into_its_project_due_date_and_company()
    {
        using var app = await TestApp.SignedIn();
        // Builds an invite PDF with labelled lines for project, contractor and due date, plus a
        // line with none of those labels.
        var pdf = Document.Create(c => c.Page(p => p.Content().Column(col =>
        {
            col.Item().Text("INVITATION TO BID");
            col.Item().Text("Project Name: Maple Court Clinic");
            col.Item().Text("General Contractor: Hollis Construction");
            col.Item().Text("Bids Due: September 17, 2030 at 2:00 PM");
            col.Item().Text("Section 09 65 13 Resilient base");
        }))).GeneratePdf();
        var token = await Drop(app, "Invitation to Bid.pdf", pdf);

        var fields = (await app.Call("bb.readPdf", new { token })).GetProperty("fields");

        Assert.Equal("Maple Court Clinic", fields.GetProperty("project").GetString());
        // The date "September 17, 2030" comes back as "2030-09-17", and the time "2:00 PM" in a
        // field of its own.
        Assert.Equal("2030-09-17", fields.GetProperty("bidDue").GetString());
        Assert.Equal("2:00 PM", fields.GetProperty("bidDueTime").GetString());
        Assert.Equal("Hollis Construction", fields.GetProperty("company").GetString());
    }

    [Fact]
    public async Task A_delivered_LORRAZO_takeoff_opens_from_its_bid_once_it_is_in_the_Job_Folder()
    {
        using var app = await TestApp.SignedIn();
        var id = (await app.Call("bb.save", new { bid = new { project = "Lake School", gc = "Acme Builders", due = "2030-05-01" } }))
            .GetProperty("bid").GetProperty("id").GetGuid();
        // With nothing delivered yet, readyPack answers JSON null.
        Assert.Equal(JsonValueKind.Null, (await app.Call("bb.readyPack", new { id })).ValueKind);

        // What the guest pull records once LORRAZO delivered (the licence server itself refuses here).
        new BidBoard(app.Core.Settings, app.Core.Db).MarkReady(id, "Lake School.pdf", 12, 3, "Dana", "PL-100001 BidWise-Ready takeoff.cfetakeoff");
        // MarkReady has recorded the delivery and its file name, but that file is not in the Job
        // Folder yet, so readyPack is refused.
        Assert.Contains("is not in its Job Folder on this PC yet", TestApp.Error(await app.Reply("bb.readyPack", new { id })));

        const string pack = """{"kind":"bidwise-ready-takeoff","file":"Lake School.pdf","rows":[{"description":"Carpet tile"}]}""";
        // The pack is dropped under the exact file name MarkReady recorded and added to the bid's
        // Job Folder, which lets readyPack find it.
        var token = await Drop(app, "PL-100001 BidWise-Ready takeoff.cfetakeoff", System.Text.Encoding.UTF8.GetBytes(pack));
        await app.Call("jf.add", new { id, token, folder = "Takeoff & seaming", source = "lorrazo-ready" });
        // The bid's Job Folder was made, and named, from the board card.
        Assert.Equal("PL-100001 · Lake School", Path.GetFileName((await app.Call("jf.list", new { id })).GetProperty("dir").GetString()));

        var ready = await app.Call("bb.readyPack", new { id });
        Assert.Equal("Carpet tile", ready.GetProperty("pack").GetProperty("rows")[0].GetProperty("description").GetString());
        // revision is a JSON string holding the delivery's details, such as the 12 lines passed to
        // MarkReady; nothing has been applied yet.
        Assert.Contains("\"lines\":12", ready.GetProperty("revision").GetString());
        Assert.Equal(JsonValueKind.Null, ready.GetProperty("appliedRevision").ValueKind);
        // Set up in the Estimate Quote, then taken back out (Undo): the delivery goes with it.
        await app.Call("bb.applied", new { id, applied = true });
        // Marking it applied stores the revision as appliedRevision.
        Assert.Equal(JsonValueKind.String, (await app.Call("bb.readyPack", new { id })).GetProperty("appliedRevision").ValueKind);
        await app.Call("bb.applied", new { id, applied = false });
        Assert.Equal(JsonValueKind.Null, (await app.Call("bb.readyPack", new { id })).ValueKind);
    }

    [Fact]
    public async Task Team_formats_and_guest_pages_stop_at_the_licence_server()
    {
        using var app = await TestApp.SignedIn();
        using var server = new RefusingLicenseServer();
        // From here on, licence-server requests go to the refusing server, which records each one.
        app.UseLicence(server.Url);

        var team = await app.Call("xin.teamGet");
        // teamGet does not fail outright: it answers ok false and says the user's own formats
        // still work.
        Assert.False(team.GetProperty("ok").GetBoolean());
        Assert.Contains("Your own formats still work", team.GetProperty("message").GetString());
        // teamSave, unlike teamGet, returns the server's refusal as an error reply.
        Assert.Equal(RefusingLicenseServer.Message, TestApp.Error(await app.Reply("xin.teamSave", new { format = new { name = "PlanSwift" } })));
        // Exactly the two team requests reached the server, in this order.
        Assert.Equal(["POST /v1/team/formats", "POST /v1/team/formats-save"], server.Requests.ToArray());
        // A seat with no licence key has no guest pages: they are refused before any request goes out.
        Assert.Contains("need your LORRAZO BidWise license key", TestApp.Error(await app.Reply("bb.guestPull")));
        // The count stays at two, so the guest pull sent nothing.
        Assert.Equal(2, server.Requests.Count);
    }
}

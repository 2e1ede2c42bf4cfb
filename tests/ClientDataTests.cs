/*
 * Drives the client, sub and data features through the same string-named calls the page uses. Each
 * test starts a signed-in TestApp over a new data folder. app.Call returns the reply's JSON;
 * app.Reply returns the raw reply, from which TestApp.Error reads an expected error message.
 * Export tests queue a save path on the fake UI before calling data.export, because the export
 * writes to the path the UI hands back. The import test opens a second TestApp to show the data
 * travels between folders.
 */
using System.IO.Compression;
using System.Text.Json;
using Lorrazo.Api;
using Lorrazo.Contracts;
using Lorrazo.Data;
using Xunit;

namespace Lorrazo.Tests;

/// <summary>
/// Client Info and its Don't-work-with list, the Sub Library and its quotes, and My data's export and import
/// (ci.*, subs.*, data.*), each through the public entry over a new data folder.
/// </summary>
public sealed class ClientDataTests
{
    /// <summary>
    /// Saves a general contractor through ci.save and returns the id assigned to its company, so
    /// later calls can address it.
    /// </summary>
    private static async Task<Guid> SaveGc(TestApp app, object company) =>
        (await app.Call("ci.save", new { kind = "gc", company })).GetProperty("company").GetProperty("id").GetGuid();

    [Fact]
    public async Task A_blocked_client_is_found_by_the_block_check_until_it_is_unblocked()
    {
        using var app = await TestApp.SignedIn();
        var id = await SaveGc(app, new { company = "Acme Builders", contacts = new[] { new { name = "Jo Park", email = "jo@acme.example" } } });

        // A reason list holding only blank text counts as no reason. The block is refused, and the
        // check on the next line shows the client is still unblocked.
        Assert.Equal("Pick at least one reason, or type your own.",
            TestApp.Error(await app.Reply("ci.block", new { kind = "gc", id, reasons = new[] { " " } })));
        // blockCheck answers with JSON null when no blocked client matches the name.
        Assert.Equal(JsonValueKind.Null, (await app.Call("ci.blockCheck", new { name = "Acme Builders" })).ValueKind);

        // The two reasons differ only in case and are kept as one, as the reasons check below
        // shows.
        await app.Call("ci.block", new { kind = "gc", id, reasons = new[] { "Slow pay", "slow pay" }, note = "Paid 120 days late" });
        // The looked-up name has extra spaces and different case, so matching must trim and ignore
        // case.
        var check = await app.Call("ci.blockCheck", new { name = " acme builders " });
        Assert.Equal(id, check.GetProperty("id").GetGuid());
        Assert.Equal(["Slow pay"], check.GetProperty("reasons").EnumerateArray().Select(r => r.GetString()));
        // The note given with the block comes back as the first entry of a notes list, under text.
        Assert.Equal("Paid 120 days late", check.GetProperty("notes")[0].GetProperty("text").GetString());

        // Kept on the list without the warning: the estimate screen is not stopped.
        await app.Call("ci.block", new { kind = "gc", id, reasons = new[] { "Slow pay" }, warn = false });
        Assert.Equal(JsonValueKind.Null, (await app.Call("ci.blockCheck", new { name = "Acme Builders" })).ValueKind);

        // Blocking again without warn turns the warning back on before the unblock. That way the
        // final null comes from ci.unblock, not from the warning being off.
        await app.Call("ci.block", new { kind = "gc", id, reasons = new[] { "Slow pay" } });
        await app.Call("ci.unblock", new { kind = "gc", id });
        Assert.Equal(JsonValueKind.Null, (await app.Call("ci.blockCheck", new { name = "Acme Builders" })).ValueKind);
    }

    [Fact]
    public async Task A_sub_quote_file_is_added_listed_and_opened()
    {
        using var app = await TestApp.SignedIn();
        // A sub is saved through the same ci.save call as a client, and its id comes back under
        // sub instead of company.
        var subId = (await app.Call("ci.save", new { kind = "sub", company = new { company = "Best Tile", trade = "Tile" } }))
            .GetProperty("sub").GetProperty("id").GetGuid();
        var pdf = Path.Combine(app.Dir, "quote 17.pdf");
        // The file's text is compared with the opened file later, so the content marks which file
        // was opened.
        File.WriteAllText(pdf, "%PDF-1.4 quote 17");

        // A quote number of only spaces is refused with this message.
        Assert.Equal("Type the Quote # from the sub's quote.",
            TestApp.Error(await app.Reply("subs.addQuote", new { subId, quoteNumber = " ", path = pdf })));
        var doc = Path.Combine(app.Dir, "quote.docx");
        File.WriteAllText(doc, "not a pdf");
        // The .docx is refused even with a valid quote number, so the refusal comes from the file
        // alone.
        Assert.Equal("Only the sub's quote PDF is kept here (a .pdf file).",
            TestApp.Error(await app.Reply("subs.addQuote", new { subId, quoteNumber = "Q-17", path = doc })));

        await app.Call("subs.addQuote", new { subId, quoteNumber = "Q-17", path = pdf, project = "Dental office", amount = 1200.50m });
        // Exactly one quote must exist, which shows the two refused calls stored nothing.
        var quote = Assert.Single((await app.Call("subs.get", new { id = subId })).GetProperty("quotes").EnumerateArray());
        Assert.Equal("Q-17", quote.GetProperty("quoteNumber").GetString());
        Assert.Equal(1200.50m, quote.GetProperty("amount").GetDecimal());
        Assert.True(quote.GetProperty("hasFile").GetBoolean());

        // Opening a quote hands a path to the fake UI, which records it in Opened.
        await app.Call("subs.openQuote", new { id = quote.GetProperty("id").GetGuid() });
        var opened = Assert.Single(app.Ui.Opened);
        Assert.Equal("%PDF-1.4 quote 17", File.ReadAllText(opened));
        // The opened path contains the sub's company name, yet its text equals the PDF that was
        // sent.
        Assert.Contains("Best Tile", opened);
    }

    [Fact]
    public async Task Data_exported_as_a_zip_and_imported_into_a_new_data_folder_brings_the_clients_back()
    {
        using var app = await TestApp.SignedIn();
        // The first client has a main and a non-main contact, a city with a comma, and a note; all
        // of these must survive the CSV round trip.
        await SaveGc(app, new
        {
            company = "Acme Builders", city = "Austin, TX 78701", notes = new[] { "Pays on the 10th" },
            contacts = new[] { new { name = "Jo Park", email = "jo@acme.example", main = true }, new { name = "Sam Ray", email = "sam@acme.example", main = false } },
        });
        // This name holds a comma and double quotes, which the CSV must quote and escape for the
        // name to come back whole.
        await SaveGc(app, new { company = "Birch, \"North\" GC", phone = "555-0100" });
        var zip = Path.Combine(app.Dir, "my data.zip");
        // data.export writes to the next path the fake UI hands back, so the path is queued first.
        app.Ui.SavePaths.Enqueue(zip);
        Assert.Equal(3, (await app.Call("data.export", new { format = "csv" })).GetProperty("rows").GetInt32());

        var csv = Path.Combine(app.Dir, "General Contractors.csv");
        // The export is a zip, and only the General Contractors CSV is pulled out, matched by the
        // end of its entry name.
        using (var z = ZipFile.OpenRead(zip))
            z.Entries.Single(e => e.Name.EndsWith("General Contractors.csv")).ExtractToFile(csv);

        // A second signed-in app has a new data folder, so the import starts with no clients.
        using var other = await TestApp.SignedIn();
        // importRead only reads the file and reports the lists it holds: here one list, recognized
        // as general contractors.
        var read = await other.Call("data.importRead", new { path = csv });
        var list = Assert.Single(read.GetProperty("lists").EnumerateArray());
        Assert.Equal("gc", list.GetProperty("kind").GetString());
        // Each pick names a list by its index in the importRead reply, together with the kind to
        // import it as.
        var picks = new[] { new { i = 0, kind = "gc" } };
        var report = (await other.Call("data.import", new { path = csv, picks })).GetProperty("reports")[0];
        Assert.Equal(2, report.GetProperty("added").GetInt32());

        var gcs = (await other.Call("ci.list", new { kind = "gc" })).EnumerateArray().ToList();
        // The name with a comma and quotes comes back exactly.
        Assert.Equal(["Acme Builders", "Birch, \"North\" GC"], gcs.Select(g => g.GetProperty("company").GetString()));
        var acme = (await other.Call("ci.get", new { kind = "gc", id = gcs[0].GetProperty("id").GetGuid() })).GetProperty("company");
        // Both contacts return in their saved order, along with the city and the note.
        Assert.Equal(["jo@acme.example", "sam@acme.example"], acme.GetProperty("contacts").EnumerateArray().Select(c => c.GetProperty("email").GetString()));
        Assert.Equal("Austin, TX 78701", acme.GetProperty("city").GetString());
        Assert.Equal(["Pays on the 10th"], acme.GetProperty("notes").EnumerateArray().Select(n => n.GetString()));

        // The same file again merges into what is there: nothing is added twice.
        report = (await other.Call("data.import", new { path = csv, picks })).GetProperty("reports")[0];
        // A second import of the same file matches each row to the client already there, so it
        // reports nothing added or updated.
        Assert.Equal((0, 0), (report.GetProperty("added").GetInt32(), report.GetProperty("updated").GetInt32()));
        Assert.Equal(2, (await other.Call("ci.list", new { kind = "gc" })).GetArrayLength());
    }

    [Fact]
    public async Task The_iif_export_holds_the_client_names_cleaned_of_tabs_and_quotes()
    {
        using var app = await TestApp.SignedIn();
        // The company holds a tab and double quotes, and the contact name holds quotes and a CR
        // LF; each of these would break the tab-separated IIF row.
        await SaveGc(app, new { company = "Acme\t\"Best\" Builders", contacts = new[] { new { name = "Jo \"JJ\"\r\nPark", email = "jo@acme.example" } } });
        var iif = Path.Combine(app.Dir, "my data.iif");
        app.Ui.SavePaths.Enqueue(iif);
        await app.Call("data.export", new { format = "iif" });

        // The CUST row is split on tabs, so any tab left inside a value would add a column and
        // fail the comparison.
        var cust = File.ReadAllLines(iif).Single(l => l.StartsWith("CUST\t")).Split('\t');
        // The tab became a space, double quotes became single quotes, and CR LF became two spaces.
        // The three empty fields sit between the name and the email.
        Assert.Equal(["CUST", "Acme 'Best' Builders", "", "", "", "jo@acme.example", "Jo 'JJ'  Park"], cust);
    }

    [Fact]
    public async Task The_period_limits_the_exported_estimates()
    {
        using var app = await TestApp.SignedIn();
        // One estimate is due today and one two years back, so a period filter can keep only one
        // of them.
        foreach (var (project, due) in new[] { ("This month job", DateTime.Today), ("Old job", DateTime.Today.AddYears(-2)) })
            await app.SavedEstimate(project, d => d.Header.BidDueDate = due);
        // Reads the project names from the exported JSON's estimates list, in file order.
        string[] Projects(string path) => JsonDocument.Parse(File.ReadAllText(path)).RootElement.GetProperty("lists").GetProperty("estimates")
            .EnumerateArray().Select(e => e.GetProperty("Project").GetString()!).ToArray();

        var month = Path.Combine(app.Dir, "month.json");
        app.Ui.SavePaths.Enqueue(month);
        await app.Call("data.export", new { format = "json", period = "This month" });
        Assert.Equal(["This month job"], Projects(month));

        var all = Path.Combine(app.Dir, "all.json");
        app.Ui.SavePaths.Enqueue(all);
        await app.Call("data.export", new { format = "json", period = "All dates" });
        // All dates lists both estimates, the older job first.
        Assert.Equal(["Old job", "This month job"], Projects(all));
    }
}

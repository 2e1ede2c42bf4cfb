/*
 * Exercises job records, payments, document numbering, the online-services passthrough, the
 * accounting export and password lock, My day, sheet exports and email through TestApp's Call and
 * Error. Each test starts from a fresh signed-in app. The mail tests point the app's SMTP settings
 * at a local server and read delivered messages back from its Maildir, telling each test's mail
 * apart by a unique From address. WonJob saves an estimate and marks it Won with an award, so that
 * job and payment calls accept it.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using ClosedXML.Excel;
using Lorrazo.Api;
using Lorrazo.Contracts;
using Lorrazo.Data;
using Lorrazo.Stubs;
using Xunit;

namespace Lorrazo.Tests;

/// <summary>
/// Won jobs, payments, invoice numbers, Accounting, My day, sheet exports and email, each through the
/// public entry. Mail goes to the local SMTP server that .ci/run starts (LORRAZO_TEST_SMTP_PORT) and
/// is read back from its Maildir (LORRAZO_TEST_MAILDIR).
/// </summary>
public sealed class JobMoneyTests : IAsyncLifetime
{
    /// <summary>
    /// Set in InitializeAsync; xUnit builds a new instance for each test, so each test gets its own
    /// app.
    /// </summary>
    private TestApp app = null!;

    public async Task InitializeAsync() => app = await TestApp.SignedIn();

    public Task DisposeAsync()
    {
        app.Dispose();
        return Task.CompletedTask;
    }

    private Task<JsonElement> Call(string method, object? args = null) => app.Call(method, args);

    /// <summary>
    /// Gives the refusal text of a reply, for calls that are expected to fail.
    /// </summary>
    private async Task<string?> Error(string method, object? args = null) => TestApp.Error(await app.Reply(method, args));

    /// <summary>A saved estimate for <paramref name="project"/>, its status set to Won with the award amount.</summary>
    private async Task<EstimateDocument> WonJob(string project, string award)
    {
        var d = await app.SavedEstimate(project);
        // The award travels as text in the status change's outcome under bid.award.amount; the
        // payment test passes "10,000" and reads back 10000.
        await Call("dash.setStatus", new { id = d.Id, status = "Won", outcome = new Dictionary<string, string> { ["bid.award.amount"] = award } });
        return d;
    }

    // ---------------------------------------------------------------- won jobs

    [Fact]
    public async Task A_won_estimates_job_record_is_set_and_read_back()
    {
        // The first job.set comes before the bid is Won and must be refused.
        var d = await app.SavedEstimate("Maple Court Clinic");
        const string invoices = """[{"no":"INV-1001","amount":2500}]""";

        // Job records are kept on Won bids only.
        Assert.Contains("Won bid", await Error("job.set", new { id = d.Id, key = "inv.list", value = invoices }));

        await Call("dash.setStatus", new { id = d.Id, status = "Won", outcome = new Dictionary<string, string> { ["bid.award.amount"] = "5000" } });
        await Call("job.set", new { id = d.Id, key = "inv.list", value = invoices });

        // job.one returns the project, the award amount, the requested record values under
        // "values", and the job detail under "detail".
        var job = await Call("job.one", new { id = d.Id, keys = new[] { "inv.list" } });
        Assert.Equal("Maple Court Clinic", job.GetProperty("project").GetString());
        Assert.Equal(5000m, job.GetProperty("amount").GetDecimal());
        Assert.Equal(invoices, job.GetProperty("values").GetProperty("inv.list").GetString());
        // The proposal's unit price is the line's sell price over its quantity (100 sf).
        var line = Assert.Single(job.GetProperty("detail").GetProperty("proposal").EnumerateArray());
        // A unit price of 3 over 100 sf means the saved estimate's single line sells for 300.
        Assert.Equal(3m, line.GetProperty("unitPrice").GetDecimal());
        var all = await Call("job.all", new { keys = new[] { "inv.list" } });
        Assert.Equal(d.Id, Assert.Single(all.GetProperty("jobs").EnumerateArray()).GetProperty("id").GetGuid());

        // Keys outside the job record set are refused even on a Won bid.
        Assert.Equal("Unknown job record.", await Error("job.set", new { id = d.Id, key = "est.notes", value = "{}" }));
    }

    [Fact]
    public async Task Saving_the_estimate_from_an_older_copy_keeps_the_newer_job_record()
    {
        var d = await WonJob("Harbor Lofts", "8000");
        // This copy is taken before the note is written, so it holds no jn.list entry.
        var opened = TestApp.DocOf(await Call("est.open", new { id = d.Id }));
        await Call("job.set", new { id = d.Id, key = "jn.list", value = """[{"note":"Site walk done"}]""" });

        // The estimate tab still holds the copy it opened before the note was written.
        opened.Header.Project = "Harbor Lofts, phase 2";
        // Saving the stale copy must change the project while leaving jn.list as job.set wrote it.
        await Call("est.save", new { doc = TestApp.Sent(opened) });

        var job = await Call("job.one", new { id = d.Id, keys = new[] { "jn.list" } });
        Assert.Equal("Harbor Lofts, phase 2", job.GetProperty("project").GetString());
        Assert.Equal("""[{"note":"Site walk done"}]""", job.GetProperty("values").GetProperty("jn.list").GetString());
    }

    [Fact]
    public async Task Two_payments_make_the_jobs_balance_and_one_of_nothing_or_in_the_future_is_refused()
    {
        var d = await WonJob("Cedar Point School", "10,000");
        var today = DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // A zero amount is refused, and so is a date five days ahead.
        Assert.Equal("Please enter the amount received (more than $0.00).",
            await Error("pay.add", new { id = d.Id, date = today, amount = "0" }));
        Assert.Equal("The date received can't be in the future.",
            await Error("pay.add", new { id = d.Id, date = DateTime.Today.AddDays(5).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), amount = "10" }));

        // "$2,500.00" is read as 2500, currency sign and separators included, and the method text
        // is normalized: "ach / bank transfer" comes back as "ACH / bank transfer".
        await Call("pay.add", new { id = d.Id, date = today, amount = "$2,500.00", method = "Check", @ref = "1041" });
        var after = await Call("pay.add", new { id = d.Id, date = today, amount = "1500", method = "ach / bank transfer" });

        // Balance: 10,000 − (2,500 + 1,500) = 6,000.
        Assert.Equal(10000m, after.GetProperty("award").GetDecimal());
        Assert.Equal(4000m, after.GetProperty("paid").GetDecimal());
        Assert.Equal(6000m, after.GetProperty("outstanding").GetDecimal());
        Assert.Equal(["Check", "ACH / bank transfer"],
            after.GetProperty("payments").EnumerateArray().Select(p => p.GetProperty("method").GetString()));

        var row = Assert.Single((await Call("pay.all")).GetProperty("rows").EnumerateArray());
        Assert.Equal(6000m, row.GetProperty("balance").GetDecimal());

        // Deleting one gives its amount back to the balance.
        var pid = after.GetProperty("payments")[0].GetProperty("id").GetString();
        // Deleting the first payment (2,500) leaves 1,500 paid, so outstanding becomes 10,000 −
        // 1,500 = 8,500.
        var deleted = await Call("pay.delete", new { id = d.Id, pid });
        Assert.Equal(8500m, deleted.GetProperty("outstanding").GetDecimal());
    }

    [Fact]
    public async Task An_invoice_number_is_the_next_in_its_series()
    {
        Assert.Equal("INV-1001", (await Call("inv.number")).GetProperty("number").GetString());
        // peek shows the next number without using it up, so the following call still gives
        // INV-1002.
        Assert.Equal("INV-1002", (await Call("inv.number", new { peek = true })).GetProperty("number").GetString());
        Assert.Equal("INV-1002", (await Call("inv.number")).GetProperty("number").GetString());

        // Purchase orders count on their own.
        Assert.Equal("PO-2001", (await Call("ord.number")).GetProperty("number").GetString());
        // Invoices carry on at 1003 after the PO; the two series do not share a counter.
        Assert.Equal("INV-1003", (await Call("inv.number")).GetProperty("number").GetString());

        // A new series set in the company's invoice settings starts from its own first number;
        // a first number below what was already given out does not go back.
        await Call("co.set", new { key = "inv.settings", value = """{"prefix":"LZ-","next":5000}""" });
        Assert.Equal("LZ-5000", (await Call("inv.number")).GetProperty("number").GetString());
        Assert.Equal("LZ-5001", (await Call("inv.number")).GetProperty("number").GetString());
        // A lower first number is stored as given, yet numbering carries on from 5002.
        await Call("co.set", new { key = "inv.settings", value = """{"prefix":"LZ-","next":10}""" });
        Assert.Equal("LZ-5002", (await Call("inv.number")).GetProperty("number").GetString());
        Assert.Equal("""{"prefix":"LZ-","next":10}""",
            (await Call("co.get", new { keys = new[] { "inv.settings" } })).GetProperty("inv.settings").GetString());
    }

    [Fact]
    public async Task The_online_services_passthrough_goes_to_the_licence_server_and_shows_its_refusal()
    {
        // The passthrough is pointed at a server that refuses everything. Its message must reach
        // the caller unchanged, and the request must go to /v1/team/ plus the route.
        using var server = new RefusingLicenseServer();
        app.UseLicence(server.Url);

        Assert.Equal(RefusingLicenseServer.Message, await Error("job.net", new { route = "pay/status", args = new { job = "PL-100001" } }));
        Assert.Contains("POST /v1/team/pay/status", server.Requests);

        // Only the online-services routes pass through.
        var before = server.Requests.Count;
        // A route outside the allowed set is refused locally: the server's request count stays the
        // same.
        Assert.Equal("Unknown request.", await Error("job.net", new { route = "team/remove" }));
        Assert.Equal(before, server.Requests.Count);
    }

    // ---------------------------------------------------------------- accounting

    [Fact]
    public async Task The_accountant_pack_is_a_workbook_with_the_companys_bids()
    {
        // The company name is set so it can be looked for on the written sheet.
        await Call("settings.save", new { values = new Dictionary<string, string> { ["company.name"] = "Lee Flooring Co" } });
        await WonJob("Maple Court Clinic", "12500");
        await app.SavedEstimate("Harbor Lofts");

        // Two bids: one Won with an award and one only saved.
        var bids = (await Call("acct.bids")).EnumerateArray().ToList();
        Assert.Equal(2, bids.Count);
        var won = bids.Single(b => b.GetProperty("project").GetString() == "Maple Court Clinic");
        Assert.Equal("Won", won.GetProperty("status").GetString());
        Assert.Equal(12500m, won.GetProperty("amount").GetDecimal());
        // The owner is the signed-in test user.
        Assert.Equal("Pat Lee", won.GetProperty("owner").GetString());

        // The page lays the bids out as the pack's Bids tab; the host writes the workbook.
        var pack = new
        {
            period = new { label = "This year", range = "01/01 – 12/31", made = "today", by = "Pat Lee", basis = "Cash basis" },
            sheets = new[]
            {
                new
                {
                    // Rows carry a decimal award when the amount is a number and null otherwise,
                    // so the unawarded bid gets an empty money cell.
                    sheet = "Bids", title = "Bids", intro = "Every bid of the period.",
                    head = new[] { "Bid", "Project", "Status", "Award" },
                    fmt = new[] { "text", "text", "text", "money" },
                    rows = bids.Select(b => new object?[]
                    {
                        b.GetProperty("no").GetString(), b.GetProperty("project").GetString(), b.GetProperty("status").GetString(),
                        b.GetProperty("amount").ValueKind == JsonValueKind.Number ? b.GetProperty("amount").GetDecimal() : null,
                    }).ToArray(),
                },
            },
        };
        var path = Path.Combine(app.Dir, "pack.xlsx");
        // The queued path answers the save dialog, and the reply must return that path and show it
        // was opened.
        app.Ui.SavePaths.Enqueue(path);
        var saved = await Call("acct.pack", new { sheets = pack.sheets, pack, fileName = "Accountant pack", period = "This year" });
        Assert.Equal(path, saved.GetProperty("path").GetString());
        Assert.Contains(path, app.Ui.Opened);

        using var wb = new XLWorkbook(path);
        // A Contents sheet is put ahead of the given Bids sheet.
        Assert.Equal(["Contents", "Bids"], wb.Worksheets.Select(w => w.Name));
        var ws = wb.Worksheet("Bids");
        var text = ws.CellsUsed().Select(c => c.GetFormattedString()).ToList();
        Assert.Contains("Lee Flooring Co", text);
        Assert.Contains("Maple Court Clinic", text);
        Assert.Contains("Harbor Lofts", text);
        // The award must land as a numeric cell, not as text.
        Assert.Contains(ws.CellsUsed(), c => c.DataType == XLDataType.Number && c.GetValue<decimal>() == 12500m);

        // Saving the pack is written to the company's accounting log with its period.
        var log = (await Call("co.get", new { keys = new[] { "acct.log" } })).GetProperty("acct.log").GetString()!;
        Assert.Contains("Saved the accountant pack (This year)", log);
    }

    [Fact]
    public async Task Five_wrong_accounting_passwords_lock_it_even_for_the_right_one()
    {
        var set = await Call("acct.pwSet", new { password = "books2024", confirm = "books2024" });
        // The recovery key is five groups of four characters drawn from A–Z and 2–9.
        Assert.Matches("^([A-Z2-9]{4}-){4}[A-Z2-9]{4}$", set.GetProperty("recovery").GetString());
        Assert.True((await Call("acct.unlock", new { password = "books2024" })).GetProperty("ok").GetBoolean());

        // Each wrong try reports the tries left, 4 down to 1, and the fifth wrong try locks.
        for (var i = 4; i >= 1; i--)
            Assert.Equal(i, (await Call("acct.unlock", new { password = "wrong" })).GetProperty("left").GetInt32());
        Assert.True((await Call("acct.unlock", new { password = "wrong" })).GetProperty("locked").GetBoolean());
        // Once locked, even the right password is refused and the reply still says locked.
        var right = await Call("acct.unlock", new { password = "books2024" });
        Assert.False(right.GetProperty("ok").GetBoolean());
        Assert.True(right.GetProperty("locked").GetBoolean());

        // The recovery key sets a new password and opens the lock.
        var reset = await Call("acct.recover", new { key = set.GetProperty("recovery").GetString()!.ToLowerInvariant(), password = "ledger99", confirm = "ledger99" });
        // The key was sent in lower case, so it is matched regardless of case; it both replaces
        // the password and clears the lock.
        Assert.True(reset.GetProperty("ok").GetBoolean());
        Assert.True((await Call("acct.unlock", new { password = "ledger99" })).GetProperty("ok").GetBoolean());
    }

    // ---------------------------------------------------------------- my day

    [Fact]
    public async Task A_my_day_task_is_saved_and_logged()
    {
        const string day = """{"tasks":[{"id":"t1","text":"Call Harbor Builders about the deposit","done":false}]}""";
        await Call("md.set", new { value = day });
        var got = await Call("md.get");
        var me = got.GetProperty("me").GetString()!;
        // md.get returns each person's day under "people", keyed by the name given in "me", and
        // "boss" is set for this user.
        Assert.Equal(day, got.GetProperty("people").GetProperty(me).GetString());
        Assert.True(got.GetProperty("boss").GetBoolean());

        await Call("md.log", new { items = new[] { new { kind = "done", text = "Call Harbor Builders about the deposit" } } });
        // Logs are fetched by month, and each person's log is a JSON array held as a string.
        var logs = await Call("md.logs", new { month = DateTime.Now.ToString("yyyy-MM", CultureInfo.InvariantCulture) });
        var entry = Assert.Single(JsonDocument.Parse(logs.GetProperty(me).GetString()!).RootElement.EnumerateArray());
        Assert.Equal("Call Harbor Builders about the deposit", entry.GetProperty("text").GetString());
        Assert.StartsWith(DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), entry.GetProperty("at").GetString());

        // Text that is not JSON is refused.
        Assert.Equal("My day could not be saved.", await Error("md.set", new { value = "{not json" }));
    }

    // ---------------------------------------------------------------- sheets and email

    [Fact]
    public async Task A_table_is_saved_as_csv_and_as_an_excel_workbook()
    {
        var csv = Path.Combine(app.Dir, "bids.csv");
        app.Ui.SavePaths.Enqueue(csv);
        // The CSV text is written exactly, CRLF endings included, and the saved path is returned.
        Assert.Equal(csv, (await Call("sheet.saveCsv", new { fileName = "bids", text = "Bid,Project\r\nPL-100001,Maple Court\r\n" })).GetString());
        Assert.Equal("Bid,Project\r\nPL-100001,Maple Court\r\n", File.ReadAllText(csv));

        var xlsx = Path.Combine(app.Dir, "bids.xlsx");
        app.Ui.SavePaths.Enqueue(xlsx);
        await Call("sheet.saveXlsx", new
        {
            fileName = "bids", sheet = "Bids", title = "Open bids",
            head = new[] { "Bid", "Project", "Total" }, fmt = new[] { "text", "text", "money" },
            rows = new[] { new object[] { "PL-100001", "Maple Court", 736.5 } },
        });
        using (var wb = new XLWorkbook(xlsx))
        {
            var ws = wb.Worksheet("Bids");
            // The only numeric cell is the total. The header above it must read Total, and the
            // title must appear somewhere on the sheet.
            var total = ws.CellsUsed().Single(c => c.DataType == XLDataType.Number);
            Assert.Equal(736.5, total.GetDouble());
            Assert.Equal("Total", ws.Cell(total.Address.RowNumber - 1, total.Address.ColumnNumber).GetString());
            Assert.Contains(ws.CellsUsed(), c => c.GetString() == "Open bids");
        }

        // Cancelling the dialog writes nothing.
        Assert.Equal(JsonValueKind.Null, (await Call("sheet.saveXlsx", new { fileName = "x", head = new[] { "A" }, rows = Array.Empty<object>() })).ValueKind);
    }

    /// <summary>The SMTP settings of the local test server, From an address of this test alone.</summary>
    private async Task<string> UseLocalSmtp()
    {
        var port = Environment.GetEnvironmentVariable("LORRAZO_TEST_SMTP_PORT");
        // Both variables must be set; otherwise the test fails and shows the command that starts
        // the server.
        if (string.IsNullOrEmpty(port) || string.IsNullOrEmpty(Environment.GetEnvironmentVariable("LORRAZO_TEST_MAILDIR")))
            Assert.Fail("Set LORRAZO_TEST_SMTP_PORT and LORRAZO_TEST_MAILDIR and start the local SMTP server: " +
                        "/usr/bin/python3 -m aiosmtpd -n -l 127.0.0.1:$LORRAZO_TEST_SMTP_PORT -c aiosmtpd.handlers.Mailbox $LORRAZO_TEST_MAILDIR (as .ci/run does).");
        // A Maildir is its three folders; a folder made empty beforehand (mkdir -p) gets them here.
        foreach (var sub in new[] { "tmp", "new", "cur" })
            Directory.CreateDirectory(Path.Combine(Environment.GetEnvironmentVariable("LORRAZO_TEST_MAILDIR")!, sub));
        // A fresh From address on each call lets MailFrom pick out this test's messages even when
        // the Maildir holds others.
        var from = $"office-{Guid.NewGuid():N}@example.com";
        // SSL is off for the plain local server; the From address doubles as the user name.
        await Call("settings.save", new
        {
            values = new Dictionary<string, string>
            {
                ["smtp.host"] = "127.0.0.1", ["smtp.port"] = port!, ["smtp.ssl"] = "0",
                ["smtp.user"] = from, ["smtp.from"] = from, ["smtp.fromName"] = "Lee Flooring",
            },
        });
        return from;
    }

    /// <summary>The messages from <paramref name="from"/> in the test server's Maildir, waiting a moment for them.</summary>
    private static async Task<List<string>> MailFrom(string from, int count)
    {
        // Delivered messages are files in the Maildir's "new" folder.
        var dir = Path.Combine(Environment.GetEnvironmentVariable("LORRAZO_TEST_MAILDIR")!, "new");
        for (var tries = 0; ; tries++)
        {
            var mine = Directory.Exists(dir)
                ? Directory.GetFiles(dir).Select(File.ReadAllText).Where(m => m.Contains(from, StringComparison.Ordinal)).ToList()
                : new List<string>();
            // Polls every 100 ms for up to 51 looks (about five seconds) and returns what it found
            // even if fewer than count, leaving the caller's assertions to fail.
            if (mine.Count >= count || tries == 50) return mine;
            await Task.Delay(100);
        }
    }

    [Fact]
    public async Task The_test_email_reaches_the_smtp_server()
    {
        var from = await UseLocalSmtp();
        var test = await Call("settings.testMail");
        Assert.True(test.GetProperty("ok").GetBoolean(), test.GetProperty("reason").GetString());
        // The test mail goes to the signed-in user's address.
        Assert.Equal("pat@example.com", test.GetProperty("to").GetString());

        var mail = Assert.Single(await MailFrom(from, 1));
        Assert.Contains("Subject: LORRAZO BidWise test email", mail);
        // The To header must hold exactly that address, optionally followed by a CR.
        Assert.Matches(@"(?m)^To: pat@example\.com\r?$", mail);
        Assert.True((await Call("settings.get")).GetProperty("mail").GetProperty("tested").GetBoolean());

        // Another server is another test: what passed before counts no more, and a refused
        // connection is told in plain words.
        await Call("settings.save", new { values = new Dictionary<string, string> { ["smtp.port"] = "1" } });
        // Changing the port clears the tested flag.
        Assert.False((await Call("settings.get")).GetProperty("mail").GetProperty("tested").GetBoolean());
        var refused = await Call("settings.testMail");
        Assert.False(refused.GetProperty("ok").GetBoolean());
        // Port 1 has no listener, so the connection is refused and the reason names host and port.
        Assert.Equal("127.0.0.1 refused the connection on port 1.", refused.GetProperty("reason").GetString());
    }

    [Fact]
    public async Task An_emailed_pdf_arrives_with_the_pdf_attached()
    {
        var from = await UseLocalSmtp();
        var pdf = Path.Combine(app.Dir, "Quote PL-100001.pdf");
        // A minimal PDF header is enough for the attachment check.
        File.WriteAllBytes(pdf, "%PDF-1.4\n%quote\n"u8.ToArray());
        await Call("sheet.emailPdf", new { path = pdf, to = "gc@harbor.example", cc = "pm@harbor.example", subject = "Quote PL-100001", body = "Please find our quote attached." });

        var mail = Assert.Single(await MailFrom(from, 1));
        Assert.Contains("Subject: Quote PL-100001", mail);
        Assert.Contains("gc@harbor.example", mail);
        Assert.Contains("pm@harbor.example", mail);
        Assert.Contains("Content-Type: application/pdf; name=\"Quote PL-100001.pdf\"", mail);
        // The attachment body must be the file's bytes in base64.
        Assert.Contains(Convert.ToBase64String(File.ReadAllBytes(pdf)), mail);

        // "nobody" is not accepted as a To address.
        Assert.Equal("Type who the email goes to (To).", await Error("sheet.emailPdf", new { path = pdf, to = "nobody" }));
    }

    [Fact]
    public async Task A_job_email_in_html_carries_the_company_logo_inline()
    {
        var from = await UseLocalSmtp();
        var logo = Convert.ToBase64String(Convert.FromHexString(
            "89504E470D0A1A0A0000000D49484452000000010000000108060000001F15C4890000000D4944415478DA63F8FFFF3F0005FE02FEA7D6A4EB0000000049454E44AE426082"));
        // The logo goes as a data URL and must come back as the inline part that the HTML's cid
        // reference names.
        await Call("job.mail", new
        {
            to = "ap@harbor.example", subject = "Invoice INV-1001", body = "Invoice INV-1001 is attached.",
            html = "<p>Invoice INV-1001 is attached.</p><img src=\"cid:lorrazo-logo\">", logo = "data:image/png;base64," + logo,
        });

        var mail = Assert.Single(await MailFrom(from, 1));
        Assert.Contains("Subject: Invoice INV-1001", mail);
        Assert.Contains("Content-Type: text/html", mail);
        Assert.Contains("Content-ID: <lorrazo-logo>", mail);
        // Line breaks are removed because the base64 part is wrapped across lines in the message.
        Assert.Contains(logo, mail.Replace("\r", "").Replace("\n", ""));
    }

    [Fact]
    public async Task The_weekly_owner_email_goes_once_a_week_unless_sent_again_on_purpose()
    {
        var from = await UseLocalSmtp();
        var args = new { to = "owner@example.com", subject = "Your week in numbers", body = "Invoiced $12,500.00 this week." };
        // The first send goes out; a second in the same week reports already and sends nothing, so
        // only one message arrives.
        Assert.False((await Call("acct.weekly", args)).GetProperty("already").GetBoolean());
        Assert.True((await Call("acct.weekly", args)).GetProperty("already").GetBoolean());
        Assert.Single(await MailFrom(from, 1));

        // force sends again within the week, making two messages in all.
        Assert.False((await Call("acct.weekly", new { args.to, args.subject, args.body, force = true })).GetProperty("already").GetBoolean());
        Assert.Equal(2, (await MailFrom(from, 2)).Count);
    }

    [Fact]
    public async Task Mail_sign_in_needs_the_providers_app_and_sign_out_goes_back_to_smtp()
    {
        // Microsoft sign-in is not switched on here and an unknown provider is refused; neither
        // one opens anything in the UI.
        Assert.StartsWith("Sign in with Microsoft is not switched on in this copy",
            await Error("mail.signIn", new { provider = "microsoft" }));
        Assert.Equal("Choose Microsoft or Google.", await Error("mail.signIn", new { provider = "yahoo" }));
        Assert.Empty(app.Ui.Opened);

        // Signing out returns the mail mode to smtp.
        var info = await Call("mail.signOut");
        Assert.Equal("smtp", info.GetProperty("mode").GetString());
        Assert.False(info.GetProperty("microsoft").GetBoolean());
    }

    [Fact]
    public async Task An_accounting_reset_code_goes_by_email_once_email_has_been_tested()
    {
        await Call("acct.pwSet", new { password = "books2024", confirm = "books2024" });
        var from = await UseLocalSmtp();
        // Saved SMTP settings alone are not enough; the reset code needs a passed test mail first.
        Assert.StartsWith("Email is not set up yet (Settings › Email › Send test).", await Error("acct.sendCode"));

        await Call("settings.testMail");
        var sent = await Call("acct.sendCode");
        Assert.Equal("pat@example.com", sent.GetProperty("to").GetString());
        // Two messages arrive, the test mail and the reset mail; the reset mail is picked out by
        // its text.
        var mail = (await MailFrom(from, 2)).Single(m => m.Contains("reset code", StringComparison.Ordinal));
        var code = Regex.Match(mail, @"code is (\d{6})\.").Groups[1].Value;

        Assert.Equal("That code is not right or ran out (15 minutes). Send a new one.",
            await Error("acct.recover", new { code = code == "000000" ? "111111" : "000000", password = "ledger99", confirm = "ledger99" }));
        await Call("acct.recover", new { code, password = "ledger99", confirm = "ledger99" });
        Assert.True((await Call("acct.unlock", new { password = "ledger99" })).GetProperty("ok").GetBoolean());
    }
}

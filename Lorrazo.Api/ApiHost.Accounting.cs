/*
 * Handles the Accounting, AI-helper and away-from-office requests of the API host, plus a few Bid
 * Board helpers. AcctCall guards the Accounting area with its own password: a password hash and a
 * recovery-key hash are read and written through AcctLoad and AcctSave, wrong tries count toward a
 * timed lockout, and emailed reset codes wait in AcctCodes by user id for 15 minutes. AcctCall
 * also lists bids, sends the weekly owner mail once per week and builds the accountant pack
 * workbook. AiCall forwards questions to Gateway.AiAsync with most text arguments clipped to fixed
 * lengths. AwayCall stores away preferences as JSON in the user's "me.away" setting, which
 * WithAway and WithCoverLine read back to put a line in front of outgoing mail bodies.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Lorrazo.Data;
using Lorrazo.Licensing;
using ClosedXML.Excel;

namespace Lorrazo.Api;

public sealed partial class ApiHost
{
    // Bid Board.
    private BidBoard Board => board ??= new BidBoard(core.Settings, core.Db);

    /// <summary>The signed-in identity the Bid Board books notes and shows under.</summary>
    BidBoard.Person BbMe
    {
        // Builds a new Person on every read from MdMe and the signed-in user. Trim turns a blank
        // first and last name into an empty string, so the display name then falls back to
        // Username.
        get
        {
            var id = MdMe;
            var nm = (Me.FirstName + " " + Me.LastName).Trim();
            return new BidBoard.Person(id, nm is { Length: > 0 } ? nm : Me.Username,
                BidBoard.CleanInitials(Me.Initials), MdBoss);
        }
    }

    /// <summary>
    /// Returns the highest bid number this user has already taken: one below the user's next number
    /// (or 100000 when that is not numeric), raised to one below the central "defaults.next_bid"
    /// setting when that is higher. Example: next "1042" and central "1100" give max(1041, 1099) =
    /// 1099.
    /// </summary>
    int BbOwnHighest()
    {
        var n = core.Estimates.NextBidNumber(Me.Id);
        var high = int.TryParse(n, out var v) ? v - 1 : 100000;
        if (int.TryParse(core.Settings.Get("defaults.next_bid"), out var central))
            high = Math.Max(high, central - 1);
        return high;
    }

    static object BbOut(BidBoard.Bid b) => b;

    /// <summary>
    /// Anonymous object carrying only seven of the bid's fields, not the whole bid that BbOut
    /// returns.
    /// </summary>
    static object BbShort(BidBoard.Bid b) => new
    {
        b.Id, b.No, b.Sales, b.Project, b.Gc, b.Status, b.Estimator
    };

    /// <summary>
    /// Dispatches one Accounting request by its method name; any name not listed here throws
    /// UserError.
    /// </summary>
    object AcctCall(string method, JsonElement a)
    {
        switch (method)
        {
            case "acct.pwState": return AcctState(AcctLoad());
            case "acct.pwSet":
            {
                // Changing an existing password needs the old one, but a first setup (no record,
                // or an empty hash) skips that check.
                var cur = AcctLoad();
                var pw = S(a, "password");
                if (cur is not null && cur.Hash is { Length: > 0 } && !Passwords.Verify(S(a, "old"), cur.Hash))
                    throw new UserError("The current Accounting password is not right.");
                // The strength check runs before the confirm match, so a weak password reports its
                // strength problem even when the two entries also differ.
                var problem = AcctPwProblem(pw);
                if (problem is not null) throw new UserError(problem);
                if (pw != S(a, "confirm")) throw new UserError("The two passwords are not the same.");
                // Each set or change issues a new recovery key. Only the hash of its AcctNorm form
                // is stored, so the plain key in this reply is the only copy the user gets. The
                // new record does not carry over Tries or LockedUntil from the old one.
                var key = AcctNewRecovery();
                AcctSave(new AcctPw { Hash = Passwords.Hash(pw), Recovery = Passwords.Hash(AcctNorm(key)), SetAt = DateTime.Now.ToString("s") });
                AcctLog(cur is null ? "Set up an Accounting password" : "Changed the Accounting password");
                return new { ok = true, recovery = key };
            }
            case "acct.unlock":
            {
                var pw = AcctLoad() ?? throw new UserError("Set up your Accounting password first.");
                // A lock still in force returns before the password is checked, so typing during a
                // lockout neither counts as a try nor unlocks.
                if (pw.LockedUntil is { } lu && DateTime.TryParse(lu, out var until) && until > DateTime.Now)
                    return new { ok = false, locked = true, until = until.ToString("s"), left = 0 };
                if (Passwords.Verify(S(a, "password"), pw.Hash))
                {
                    // A right password clears both the try counter and any expired lock before
                    // saving.
                    pw.Tries = 0;
                    pw.LockedUntil = null;
                    AcctSave(pw);
                    AcctLog("Opened Accounting");
                    return new { ok = true };
                }
                // Each wrong password counts. Reaching AcctTries sets LockedUntil to now plus
                // AcctLockFor and zeroes the counter, so a full set of tries is available once the
                // lock ends. Example with AcctTries 5: the third wrong try returns left = 2.
                pw.Tries++;
                var locked = pw.Tries >= AcctTries;
                if (locked)
                {
                    pw.LockedUntil = DateTime.Now.Add(AcctLockFor).ToString("s");
                    pw.Tries = 0;
                }
                AcctSave(pw);
                AcctLog(locked ? $"Accounting locked for 15 minutes after {AcctTries} wrong passwords" : "Wrong Accounting password");
                if (locked)
                {
                    // The alert mail goes out only when the page sent an address longer than three
                    // characters that contains '@' and mail has been tested. A send failure is
                    // only logged, so the locked reply still returns.
                    var alertTo = S(a, "alertTo");
                    if (alertTo is { Length: > 3 } && alertTo.Contains('@') && core.MailTested)
                    {
                        var who = Me.FullName is { Length: > 0 } fn ? fn : Me.Username;
                        var err = core.SendMail(alertTo, "BidWise Accounting locked after 5 wrong passwords",
                            $"Someone typed a wrong Accounting password 5 times as {who} ({Me.Email}) on {Environment.MachineName}, {DateTime.Now:MM/dd/yyyy h:mm tt}.\r\nAccounting is locked for 15 minutes on that PC.\r\nIf it was not {who}, change their access in Accounting › Settings › Password & access.");
                        if (err is not null) Serilog.Log.Warning("Accounting lock email not sent: {Err}", err);
                    }
                }
                return new { ok = false, locked, until = pw.LockedUntil, left = locked ? 0 : AcctTries - pw.Tries };
            }
            case "acct.recover":
            {
                var pw = AcctLoad() ?? throw new UserError("No Accounting password is set up yet.");
                var key = S(a, "key");
                // The lock blocks only the emailed-code path; a recovery key is still checked
                // while Accounting is locked.
                if (key.Length == 0 && pw.LockedUntil is { } lu && DateTime.TryParse(lu, out var until) && until > DateTime.Now)
                    throw new UserError("Accounting is locked for 15 minutes after too many wrong tries. Try again later.");
                var code = S(a, "code");
                var ok = false;
                // A key, when given, wins over a code. A code only counts when this user has an
                // entry in AcctCodes that has not run out, and the trimmed code is verified
                // against its stored hash.
                if (key.Length > 0)
                    ok = Passwords.Verify(AcctNorm(key), pw.Recovery);
                else if (code.Length > 0 && AcctCodes.TryGetValue(Me.Id, out var sent) && sent.Item2 > DateTime.Now)
                    ok = Passwords.Verify(code.Trim(), sent.Item1);
                if (!ok)
                {
                    // Wrong keys and codes share the same counter and lockout as wrong passwords
                    // in acct.unlock.
                    pw.Tries++;
                    if (pw.Tries >= AcctTries)
                    {
                        pw.LockedUntil = DateTime.Now.Add(AcctLockFor).ToString("s");
                        pw.Tries = 0;
                    }
                    AcctSave(pw);
                    AcctLog("A wrong recovery key or code was typed");
                    throw new UserError(key.Length > 0 ? "That recovery key is not right." : "That code is not right or ran out (15 minutes). Send a new one.");
                }
                var password = S(a, "password");
                var problem = AcctPwProblem(password);
                if (problem is not null) throw new UserError(problem);
                if (password != S(a, "confirm")) throw new UserError("The two passwords are not the same.");
                // After a successful reset the emailed code is dropped, and a fresh recovery key
                // hash replaces the old one, so neither the used code nor the used key can work
                // again.
                AcctCodes.Remove(Me.Id);
                var fresh = AcctNewRecovery();
                AcctSave(new AcctPw { Hash = Passwords.Hash(password), Recovery = Passwords.Hash(AcctNorm(fresh)), SetAt = DateTime.Now.ToString("s") });
                AcctLog(key.Length > 0 ? "Reset the Accounting password with the recovery key" : "Reset the Accounting password with an emailed code");
                return new { ok = true, recovery = fresh };
            }
            case "acct.sendCode":
            {
                if (string.IsNullOrWhiteSpace(Me.Email))
                    throw new UserError("Your BidWise account has no email address. Use the recovery key instead.");
                // Six digits from the cryptographic generator, zero-padded by "D6": 4821 becomes
                // "004821".
                var code = System.Security.Cryptography.RandomNumberGenerator.GetInt32(0, 1000000).ToString("D6");
                var err = core.SendCode(Me.Email, code, "Accounting password reset");
                if (err is not null)
                    throw new UserError(err + " Use the recovery key instead, or ask LORRAZO BidWise support.");
                // Stored only after the mail went out, as a hash with its expiry. A new request
                // replaces this user's earlier code.
                AcctCodes[Me.Id] = (Passwords.Hash(code), DateTime.Now.AddMinutes(15));
                AcctLog("Asked for an Accounting reset code by email");
                return new { sent = true, to = Me.Email };
            }
            case "acct.note":
            {
                var what = S(a, "what").Trim();
                // A blank note is ignored, and a longer one is cut to its first 300 characters;
                // the reply is true either way.
                if (what.Length > 0) AcctLog(what.Length <= 300 ? what : what[..300]);
                return true;
            }
            case "acct.bids":
            {
                var me = Me;
                // Sample estimates are left out. The four fields for every listed estimate come
                // back from one Fields call, and a missing estimate or field becomes an empty
                // string below.
                var list = core.Estimates.AllFor(me.Id).Where(e => !e.IsSample).ToList();
                var f = core.Estimates.Fields(list.Select(r => r.Id), "bid.award.amount", "bid.award.date",
                                              BidWindow.StatusField, BidWindow.ContractField);
                return list.Select(e => new
                {
                    id = e.Id,
                    no = e.BidNumber ?? "",
                    project = e.ProjectName ?? "",
                    owner = me.FullName,
                    status = (f.TryGetValue(e.Id, out var b0) ? b0 : null)?.TryGetValue(BidWindow.StatusField, out var v0) == true ? v0 : "",
                    stage = (f.TryGetValue(e.Id, out var b1) && b1.TryGetValue(BidWindow.StatusField, out var v1) ? v1 : null) is { Length: > 0 } s ? s : "",
                    amount = ParseAmount(f.TryGetValue(e.Id, out var b) ? b : null),
                    bidDate = f.TryGetValue(e.Id, out b) && b.TryGetValue(BidWindow.ContractField, out var bd) ? (bd ?? "") : "",
                    awardDate = f.TryGetValue(e.Id, out b) && b.TryGetValue(BidWindow.AwardedField, out var ad) ? (ad ?? "") : "",
                }).ToList();
            }
            case "acct.weekly":
            {
                // "acct.weekly.last" holds, per user, the week key from AcctWeek. The same week
                // without "force" returns already = true and sends nothing. The key is saved only
                // after a successful send, so a failed send can be tried again.
                var to = S(a, "to").Trim();
                if (!to.Contains('@')) throw new UserError("Type the email address to send it to.");
                var week = AcctWeek(DateTime.Today);
                if (!Arg<bool>(a, "force") && core.Settings.Get("acct.weekly.last", Me.Id) == week)
                    return new { sent = true, already = true, week };
                var err = core.SendMail(to, S(a, "subject"), S(a, "body"));
                if (err is not null) throw new UserError(err);
                core.Settings.Set("acct.weekly.last", week, Me.Id);
                AcctLog("Sent the weekly owner email to " + to);
                return new { sent = true, already = false, week };
            }
            case "acct.pack":
            {
                // A non-empty "sheets" array is required even when the "pack" object drives the
                // writer further down.
                if (!a.TryGetProperty("sheets", out var sheets) || sheets.ValueKind != JsonValueKind.Array || sheets.GetArrayLength() == 0)
                    throw new UserError("Pick at least one report.");
                // Characters not allowed in file names become '_', an empty name becomes
                // "Accountant pack", and ".xlsx" is added when missing. Example: "Q1/March" gives
                // "Q1_March.xlsx".
                var name = new string(S(a, "fileName").Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
                if (name.Length == 0) name = "Accountant pack";
                if (!name.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase)) name += ".xlsx";

                var to = S(a, "to").Trim();
                // Demo mode blocks only emailing; saving the pack is still allowed.
                if (to.Length > 0 && IsDemo) throw new UserError(DemoMode.Off("Emailing the accountant pack"));
                string? path;
                // With a recipient the file goes straight into Exports/Accountant packs with no
                // dialog. Otherwise the user picks a path in a save dialog, which is taken from
                // the inner ui when DemoUi wraps it.
                if (to.Length > 0)
                {
                    var outDir = Path.Combine(core.UserDir("Exports"), "Accountant packs");
                    Directory.CreateDirectory(outDir);
                    path = Path.Combine(outDir, name);
                }
                else
                    path = ((ui as DemoUi)?.Inner ?? ui).SaveFile("Save the accountant pack", "Excel workbook (*.xlsx)|*.xlsx", name, core.UserDir("Exports"));
                // A null path means the save dialog was cancelled, and the request returns null.
                if (path is null) return null;

                try
                {
                    // A "pack" object goes to AccountantPackWriter with the company cover and, in
                    // demo mode, a sample footer line. Without one, each "sheets" element becomes
                    // a tab in a plain workbook, the first tab is made active and DemoMark is
                    // applied.
                    if (a.TryGetProperty("pack", out var p) && p.ValueKind == JsonValueKind.Object)
                        AccountantPackWriter.Write(path, p, PackCompany(),
                            IsDemo ? "SAMPLE · made with LORRAZO BidWise Demo (a made-up company). Get the real LORRAZO BidWise at bidwise.example" : null);
                    else
                    {
                        using var wb = new XLWorkbook();
                        foreach (var sh in sheets.EnumerateArray()) AddSheet(wb, sh);
                        wb.Worksheets.First().SetTabActive();
                        DemoMark(wb);
                        wb.SaveAs(path);
                    }
                }
                catch (IOException) { throw new UserError(Path.GetFileName(path) + " is open in another program (Excel?). Close it and try again."); }

                // The save-only path opens the finished file and returns its path.
                if (to.Length == 0)
                {
                    AcctLog("Saved the accountant pack (" + S(a, "period") + ")");
                    ui.Open(path);
                    return new { saved = true, path };
                }
                // The address is checked after the file is written, so a rejected address still
                // leaves the file in the export folder.
                if (!to.Contains('@')) throw new UserError("Type the accountant's email address.");
                var err = core.SendMail(to, S(a, "subject"), S(a, "body"), S(a, "cc"), attach: new[] { path });
                if (err is not null) throw new UserError(err);
                AcctLog("Emailed the accountant pack (" + S(a, "period") + ") to " + to);
                return new { emailed = true, path, to };
            }
            default: throw new UserError("Unknown request: " + method);
        }
    }

    /// <summary>The accountant pack's cover: the company block, gathered off Settings like the proposal cover.</summary>
    AccountantPackWriter.Company PackCompany()
    {
        // Co reads one company field from Settings. The cover line joins address, phone and email,
        // and empty pieces are dropped at each level. Example: street "1 Main", city "Reno", state
        // "NV", zip "" gives "1 Main, Reno, NV".
        string Co(string k) => CompanyField(Settings, k);
        var parts = new[] { string.Join(", ", new[] { Co("street"), Co("city"), string.Join(" ", new[] { Co("state"), Co("zip") }.Where(x => x.Length > 0)) }.Where(x => x.Length > 0)),
            Co("phone"), Co("email") }.Where(x => x.Length > 0);
        byte[]? logo = null;
        // Only a data:image/ address is decoded, from the text after its first comma; bad base64
        // leaves the cover without a logo instead of failing.
        var du = Co("logo"); var c = du.IndexOf(','); // a data: address, the way the page sends it
        if (du.StartsWith("data:image/") && c > 0)
            try { logo = Convert.FromBase64String(du[(c + 1)..]); } catch { logo = null; }
        var det = new List<(string, string)>();
        // For Canada the address gains the country, the licence expiry uses yyyy-MM-dd, and the
        // GST/HST, PST/QST and WCB lines are added.
        var canada = Co("country") == "Canada";
        // Det drops blank values, so the details list holds only filled fields, in the order they
        // are added below.
        void Det(string k, string v) { if (!string.IsNullOrWhiteSpace(v)) det.Add((k, v)); }
        // The Settings company name is used first, and the "name" company field only when it is
        // null.
        Det("Company name", core.Settings.CompanyName ?? Co("name"));
        Det("DBA", Co("dba"));
        Det("Address", string.Join(", ", new[] { Co("street"), Co("city"), string.Join(" ", new[] { Co("state"), Co("zip") }.Where(x => x.Length > 0)), canada ? "Canada" : "" }.Where(x => x.Length > 0)));
        Det("Phone", Co("phone")); Det("Mobile", Co("mobile")); Det("Fax", Co("fax"));
        Det("Main email", Co("email")); Det("Website", Co("website"));
        Det("Contact person", string.Join(", ", new[] { Co("contact"), Co("title") }.Where(x => x.Length > 0)));
        // The classification is added in parentheses whenever it is set, even when the licence
        // number itself is blank.
        Det("License #", Co("license") + (Co("classification").Length > 0 ? " (" + Co("classification") + ")" : ""));
        var le = Co("licenseExpires");
        // An expiry that parses with the invariant culture is reformatted; anything else is shown
        // as typed.
        Det("License expires", DateTime.TryParse(le, CultureInfo.InvariantCulture, DateTimeStyles.None, out var led) ? led.ToString(canada ? "yyyy-MM-dd" : "MM/dd/yyyy", CultureInfo.InvariantCulture) : le);
        Det("DIR #", Co("dir"));
        Det("DBE / SBE", Co("dbe"));
        if (canada) { Det("GST/HST number", Co("gstNo")); Det("PST / QST number", Co("pstNo")); Det("WCB account", Co("wcbNo")); }
        return new AccountantPackWriter.Company(core.Settings.CompanyName ?? "",
            string.Join(" · ", parts), logo, det);
    }

    /// <summary>
    /// Routes the ai.* requests to Gateway.AiAsync; any name not listed here throws UserError.
    /// </summary>
    private async Task<object> AiCall(string method, JsonElement a)
    {
        switch (method)
        {
            case "ai.state":
            case "ai.packs":
            {
                // method[3..] drops the "ai." prefix, so "ai.state" sends "state". A failure
                // returns ok = false with an offline flag and a message instead of throwing.
                var r = await Gateway.AiAsync(method[3..], new Dictionary<string, object?>());
                return r.Ok ? r.Data : (object)new { ok = false, offline = r.ErrorCode == "offline", error = r.Message ?? "Ask BidWise AI is not available right now." };
            }
            case "ai.ask":
            {
                // On the Accounting page, buttons, bid, data and map are not sent, only the
                // question and screen context. Elsewhere at most 120 button labels go out, each
                // cut to 50 characters.
                var page = S(a, "tab") == "Accounting" || S(a, "screen").StartsWith("Accounting", StringComparison.OrdinalIgnoreCase);
                var args = new Dictionary<string, object?>
                {
                    ["question"] = Clip(S(a, "question"), 1000),
                    ["lang"] = S(a, "lang") == "es" ? "es" : "en",
                    ["screen"] = Clip(S(a, "screen"), 80),
                    ["tab"] = Clip(S(a, "tab"), 40),
                    ["edition"] = Clip(S(a, "edition"), 40),
                    ["buttons"] = page ? new List<string>() : (Arg<List<string>>(a, "buttons") ?? new List<string>()).Take(120).Select(b => Clip(b, 50)).ToList(),
                    ["topics"] = Arg<JsonElement?>(a, "topics"),
                    ["history"] = Arg<JsonElement?>(a, "history"),
                    ["bid"] = page ? null : Clip(S(a, "bid"), 7000),
                    ["data"] = page ? null : Clip(S(a, "data"), 60000),
                    ["map"] = page ? null : Clip(S(a, "map"), 30000),
                    ["error"] = Clip(S(a, "error"), 600),
                    ["retry"] = Arg<bool>(a, "retry"),
                    ["canMore"] = true,
                    ["today"] = DateTime.Now.ToString("yyyy-MM-dd dddd", CultureInfo.InvariantCulture),
                    ["appVersion"] = AppCore.Version,
                };
                var ask = await Gateway.AiAsync("ask", args);
                // A failed ask still replies ok = true, carrying the offline flag and a message.
                if (!ask.Ok) return new { ok = true, offline = ask.ErrorCode == "offline", message = ask.Message ?? "Ask BidWise AI could not answer just now." };
                return ask.Data;
            }
            case "ai.local":
            {
                try
                {
                    // The count is best-effort. The wait is capped at six seconds, and any error
                    // or timeout is logged at debug level, so the reply is always true.
                    await Gateway.AiAsync("local", new Dictionary<string, object?>
                    {
                        ["topic"] = Clip(S(a, "topic"), 60)
                    }).WaitAsync(TimeSpan.FromSeconds(6));
                }
                catch (Exception ex) { Serilog.Log.Debug(ex, "AI local count"); }
                return true;
            }
            case "ai.buy":
            {
                var r = await Gateway.AiAsync("buy", new Dictionary<string, object?>
                {
                    ["packs"] = Math.Clamp(Arg<int?>(a, "packs") ?? 1, 1, 20)
                });
                var result = Reply(r);
                if (result is JsonElement je && je.ValueKind == JsonValueKind.Object
                    && je.TryGetProperty("checkoutUrl", out var url) && url.GetString() is { Length: > 0 } u
                    && u.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                    ui.Open(u);
                Serilog.Log.Information("Ask BidWise AI: Add questions pressed");
                return result;
            }
            case "ai.assign":
            {
                // A missing pack count becomes 0, and negative counts are raised to 0.
                var r = await Gateway.AiAsync("assign", new Dictionary<string, object?>
                {
                    ["memberId"] = S(a, "memberId"),
                    ["packs"] = Math.Max(0, Arg<int?>(a, "packs") ?? 0),
                });
                return Reply(r);
            }
            default: throw new UserError("Unknown request: " + method);
        }
    }

    /// <summary>
    /// Cuts a string to its first n characters: Clip("abcdef", 4) gives "abcd".
    /// </summary>
    static string Clip(string s, int n) => s.Length <= n ? s : s[..n];

    /// <summary>What's set aside for you while you're out. Null until it has ever been set.</summary>
    ApiHost.AwayPrefs? AwayOf()
    {
        try
        {
            // Returns null when no user is signed in, when the setting was never saved, or when
            // its JSON does not parse.
            return Me is not null && core.Settings.Get("me.away", Me.Id) is { } json
                ? JsonSerializer.Deserialize<ApiHost.AwayPrefs>(json) : null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>The away line, but only inside your days away — never before.</summary>
    string WithAway(string body)
    {
        var p = AwayOf();
        // The line is added only when away is on, the line option is chosen and the text is not
        // blank.
        if (p is null || !p.On || !p.Line || string.IsNullOrWhiteSpace(p.Text)) return body;
        var today = DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // From and To are zero-padded yyyy-MM-dd strings, so ordinal comparison orders them like
        // dates, and both ends count as away days.
        if (string.CompareOrdinal(today, p.From) < 0 || string.CompareOrdinal(today, p.To) > 0) return body;
        return p.Text.Trim() + "\n\n" + body;
    }

    /// <summary>
    /// The owner email's "who covers" line, but only for a rep who has set themselves away
    /// and named a rep who is walking into the file. An owner who set no one out gets the
    /// mail exactly as it was.
    /// </summary>
    string WithCoverLine(string subject, string body)
    {
        try
        {
            // Covers must be a JSON array. outOf maps each bid id, in the Guid "N" form, to the
            // name of the rep who is out; an empty map leaves the mail unchanged.
            var covers = core.License?.Current.Status?.Team?.Covers;
            if (covers is not { ValueKind: JsonValueKind.Array }) return body;
            var outOf = Hub.CoveringAll();          // bid id → name of the rep who is out
            if (outOf.Count == 0) return body;
            var text = subject + "\n" + body;
            foreach (var c in covers.Value.EnumerateArray())
            {
                // Cover entries that are not active, are marked not live, or have the mail line
                // switched off are skipped.
                if (c.TryGetProperty("status", out var st) && st.GetString() != "active") continue;
                if (c.TryGetProperty("live", out var lv) && lv.ValueKind == JsonValueKind.False) continue;
                if (c.TryGetProperty("opts", out var lo) && lo.TryGetProperty("mailLine", out var ml)
                    && ml.ValueKind == JsonValueKind.False) continue;
                var name = c.TryGetProperty("name", out var nv) ? nv.GetString() ?? "" : "";
                // Only when this mail is about one of their own jobs: the proposal's
                // project name, or the bid number it carries.
                if (!outOf.Where(h => h.Value == name)
                    .Select(h => core.Estimates.Row(Guid.ParseExact(h.Key, "N")))
                    .Where(r => r is not null)
                    .Any(r => !string.IsNullOrWhiteSpace(r.ProjectName) && text.Contains(r.ProjectName, StringComparison.OrdinalIgnoreCase)
                        || !string.IsNullOrWhiteSpace(r.BidNumber) && text.Contains(r.BidNumber, StringComparison.OrdinalIgnoreCase))) continue;
                // The first cover entry whose rep's bid shows up in the subject or body wins, so
                // at most one line is added. Its "to" date, when it parses, is shown as MM/dd, and
                // the signed-in user is named as the one covering.
                var until = c.TryGetProperty("to", out var tv) && tv.ValueKind == JsonValueKind.String
                    && DateTime.TryParse(tv.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var td)
                    ? $" until {td:MM/dd}" : "";
                var me = Me;
                var nm = me!.FullName;
                return $"{name} is out of the office{until}. {(nm is { Length: > 0 } ? nm : me.Username)} is covering"
                    + $"{(string.IsNullOrWhiteSpace(me.Email) ? "" : ": " + me.Email)}.\n\n" + body;
            }
            return body;
        }
        catch (Exception ex) when (ex is InvalidOperationException or FormatException or KeyNotFoundException)
        {
            // A bid id that is not a Guid, or a JSON value of the wrong kind, leaves the body
            // unchanged so the mail can still go out.
            return body;
        }
    }

    /// <summary>What the Account screen's away block sends: the set-aside line and every choice.</summary>
    object? AwayCall(string method, JsonElement a)
    {
        // "me.away" returns the saved choices; any method other than the two away ones returns
        // null.
        if (method == "me.away") return AwayOf();
        if (method != "me.awaySet") return null;
        var prefs = new ApiHost.AwayPrefs(
            Arg<bool>(a, "on"), S(a, "from"), S(a, "to"), Arg<bool>(a, "pause"),
            Arg<bool>(a, "line"), Arg<bool>(a, "move"), Arg<bool>(a, "show"), Arg<string>(a, "text"));
        // Dates are checked only when away is on, and they must match yyyy-MM-dd exactly, so the
        // ordinal comparison below follows date order.
        if (prefs.On)
        {
            if (!DateTime.TryParseExact(prefs.From, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _)
                || !DateTime.TryParseExact(prefs.To, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
                throw new UserError("Pick the first and last day you are away.");
        }
        if (prefs.On && string.CompareOrdinal(prefs.To, prefs.From) < 0)
            throw new UserError("The last day away is before the first day.");
        // A null text counts as empty. The choices are saved per user and returned as saved.
        if ((prefs.Text ?? "").Length > 400) throw new UserError("Keep the away line under 400 characters.");
        core.Settings.Set("me.away", JsonSerializer.Serialize(prefs), Me!.Id);
        return prefs;
    }
}

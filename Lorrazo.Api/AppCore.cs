using System.Globalization;
using System.Text;
using Lorrazo.Calc;
using Lorrazo.Contracts;
using Lorrazo.Data;
using Lorrazo.Licensing;
using Lorrazo.Pdf;
using Microsoft.EntityFrameworkCore;
using Serilog;

namespace Lorrazo.Api;

/// <summary>LORRAZO BidWise: the app's single source of truth. One instance per running copy.</summary>
public sealed class AppCore
{
    public const string Version = "4.4.30";
    public const string VersionLabel = "V4.4.30";
    public const string SupportEmail = "support@bidwise.example";

    ILicenseGateway license;
    public ILicenseGateway License
    {
        get => license;
        set
        {
            license = value;
            // Keep built-in checks in step with the PC lock. We pass a way in rather
            // than the hub itself, so lorrazo.licensing still knows nothing about lorrazo.sync.
            if (license is LicenseGateway gw)
                gw.LockKeys = route => Hub.LockKeysFor(route);
        }
    }
    public ISecretBox Secrets { get; }
    public UserRow? User { get; set; }
    /// <summary>Test edition: per-copy override to edit with the trial expired.</summary>
    public bool ForceEdit { get; set; }

    public AppPaths Paths { get; }
    public LorrazoDb Db { get; }
    public UserService Users { get; }
    public SettingsService Settings { get; }
    public EstimateStore Estimates { get; }
    public SubStore Subs { get; }      // Contractors
    public CompanyStore Companies { get; }  // Clients

    public AppCore(AppPaths paths, ISecretBox secrets)
    {
        Paths = paths;
        Secrets = secrets;
        JfMail.Init();
        // This runs before LorrazoDb.Open, so whatever it finishes is complete before the database
        // file is opened.
        Backup.FinishRestore(paths);
        Db = LorrazoDb.Open(paths.DbFile);
        Users = new UserService(Db);
        Settings = new SettingsService(Db);
        Estimates = new EstimateStore(Db);
        Subs = new SubStore(Db);
        Companies = new CompanyStore(Db);
    }

    /// <summary>Start the support log: lorrazo-*.log in the logs folder, one file a day, the last 30 kept.</summary>
    public static void StartLog(AppPaths paths) => Serilog.Log.Logger = new LoggerConfiguration()
        .WriteTo.File(System.IO.Path.Combine(paths.Logs, "lorrazo-.log"),
            outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
            rollingInterval: RollingInterval.Day, retainedFileCountLimit: 30,
            fileSizeLimitBytes: 1L << 30,
            flushToDiskInterval: TimeSpan.FromSeconds(2))
        .CreateLogger();

    // -- License gate (tests + first-run without a gateway both edit freely) --
    public bool CanEdit => ForceEdit || License is null || License.Current.CanEdit;
    /// <summary>
    /// With ForceEdit on, or no gateway at all, the copy is never Limited.
    /// </summary>
    public bool Limited => !ForceEdit && License is not null && License.Current.IsLimited;
    /// <summary>Limited accounts: Save is mangled (hollow bid, white text) but Save As works.</summary>
    public bool CanEditEstimate => CanEdit || Limited;

    /// <summary>"View as" override, purely for the test: personal | business | null.</summary>
    public string? ViewAs => CanViewAs ? Settings.Get("test.viewAs") is "personal" or "business" ? Settings.Get("test.viewAs") : null : null;

    /// <summary>Only while the TEST licence is running: the super master, or this
    /// PC's own trial. A paid licence always shows its own edition.</summary>
    public bool CanViewAs => License?.Current is { } s && (s.Status?.SuperMaster == true || s.IsTrialRunning);

    /// <summary>Which edition the app should behave as right now.</summary>
    public string ShownEdition => ViewAs ?? License?.Current.Edition ?? "trial";
    public bool ShownPersonal => ShownEdition == "personal";
    /// <summary>
    /// With no initials on the user, "CV" is used.
    /// </summary>
    public string Initials => User?.Initials is { Length: > 0 } i ? i : "CV";

    /// <summary>The last username that signed in on this PC, so "Remember me" can
    /// fill it in next time. A username is no secret (it is the bid initials),
    /// so it is kept in a small file beside the app, not in the protected store.</summary>
    string RememberFile => System.IO.Path.Combine(Paths.Root, "remember.json");
    public string? RememberedUser
    {
        // A missing, unreadable or malformed file gives null instead of an error.
        get { try { return System.IO.File.Exists(RememberFile) ? System.Text.Json.JsonSerializer.Deserialize<string>(System.IO.File.ReadAllText(RememberFile)) : null; } catch { return null; } }
        // Assigning null removes the file, so nothing is filled in next time.
        set { if (value is null) { if (System.IO.File.Exists(RememberFile)) System.IO.File.Delete(RememberFile); } else System.IO.File.WriteAllText(RememberFile, System.Text.Json.JsonSerializer.Serialize(value)); }
    }

    // ---------- new estimate defaults ----------
    public void ApplyDefaults(EstimateSheet s)
    {
        // ??= fills only blanks, so a rate already on the sheet is never overwritten.
        s.TaxPct ??= Settings.SalesTaxPct;
        s.LaborTaxPct ??= Settings.LaborTaxPct;
        // |= can only switch labour tax on. A sheet that already has it on keeps it on even if the
        // company setting is off.
        s.IncludeLaborTax |= Settings.IncludeLaborTax;   // on at creation if the company wants it
        s.BondPct ??= Settings.BondPct;
        s.ContingencyPct ??= Settings.ContingencyPct;
        s.BurdenPct ??= Settings.BurdenPct;
    }

    public EstimateDocument NewEstimate()
    {
        var d = EstimateDocument.NewBlank(User?.Username);
        d.Header.BidNumber = NextBid();
        d.Header.TaxExempt = Settings.Get("defaults.tax_exempt") == "Yes" ? "Yes" : "Select";
        var mode = Settings.Get("defaults.mode") == "Markup" ? ProfitMode.Markup : ProfitMode.Margin;
        d.Main.Mode = mode;
        foreach (var co in d.ChangeOrders) co.Mode = mode;
        d.Header.Estimator = User!.FullName;
        d.Header.Initials = User.Initials;
        ApplyDefaults(d.Main);
        foreach (var co in d.ChangeOrders) ApplyDefaults(co);
        // This runs after the defaults are applied, so NetArea always starts false whatever the
        // defaults set.
        foreach (var s in new[] { d.Main }.Concat(d.ChangeOrders)) s.NetArea = false; // all misc defaults begin unchecked
        Pad(d);
        return d;
    }

    /// <summary>Next bid number, past anything this company or this user has already
    /// issued. Without the board's pass, an earlier standalone or favourites save could
    /// reissue that number and collide in Sync later.</summary>
    public string NextBid()
    {
        var bid = Estimates.NextBidNumber(User!.Id);
        // Nowhere to derive initials from yet? Then there is nothing to look at.
        var mine = User.Initials is { Length: > 0 } ui ? new BidBoard(Settings, Db, null).HighestFor(ui) : 0;
        // If the board has already seen a number at or above the one the store offers, go one past
        // it. For example, the store offers 1040 and the board's highest is 1042, so the bid is
        // 1043. If the store's number is not numeric, this step and the next are both skipped.
        if (mine > 0 && long.TryParse(bid, out var asked) && mine >= asked)
            bid = (mine + 1).ToString(CultureInfo.InvariantCulture);
        // The company's "next bid" setting can only push the number up, never down. With 1043
        // issued and the setting at 1100, the bid is 1100. With the setting at 1000, it stays
        // 1043.
        if (long.TryParse(Settings.Get("defaults.next_bid"), out var want)
            && long.TryParse(bid, out var issued) && want > issued)
            return want.ToString();
        return bid;
    }

    /// <summary>V4.4.11: pad a document to the shared minimum row count.</summary>
    public static void Pad(EstimateDocument d)
    {
        // Pads up to MinRows and never trims. A sheet with 50 rows keeps all 50.
        static void P(EstimateSheet s) { while (s.Lines.Count < MinRows) s.Lines.Add(new LineItem()); }
        P(d.Main);
        foreach (var co in d.ChangeOrders) P(co);
    }

    /// <summary>The shared minimum row count.</summary>
    public const int MinRows = 39;

    /// <summary>A folder of the signed-in user's own.</summary>
    public string UserDir(string sub) => Paths.UserSub(User!.Username, sub);

    // ---------- hub transport (legacy .lorrazo carrier) ----------
    HubSync? hub;
    public HubSync Hub => hub ??= new HubSync(this);

    /// <summary>The key that marks a file as made in the demo. We *add* it, never *read* it:
    /// after a licence it is still there, and reading it would carry the demo's made-up
    /// client, company, bid number and rates straight into real work. It exists to be
    /// stopped on the way *in* (<see cref="NotFromDemo"/>) and to leave an honest trail.</summary>
    public const string DemoFileKey = "demo.file";

    public void SaveLorrazo(EstimateDocument d, string path)
    {
        // The demo key is set before either branch, so plain and sealed saves both carry it.
        if (AppPaths.Demo) d.Extra[DemoFileKey] = "1";
        // Without a usable key the file is written as plain JSON. LoadLorrazo reads such files
        // without unsealing.
        if (!Hub.CanLock) { LorrazoFile.Save(d, path); return; }   // no key yet, or pre-licence: never wrapped
        var tmp = path + ".tmp";
        // The sealed text goes to a .tmp file beside the target and is then moved over it. A
        // failed or interrupted write leaves the previous .lorrazo untouched, and the move
        // replaces an existing file. The text is written as UTF-8 without a byte-order mark.
        File.WriteAllText(tmp, Hub.Seal("lorrazo", d.Id.ToString("N"), Encoding.UTF8.GetBytes(LorrazoFile.ToJson(d))), new UTF8Encoding(false));
        File.Move(tmp, path, true);
    }

    /// <summary>Taking a copy out of the app with Ctrl+S (<c>exporting</c>). Refused while
    /// the job is signed out to someone else — see <c>HubSync.OtherAccountWhy</c>.</summary>
    public void SaveLorrazoOut(EstimateDocument d, string path)
    {
        if (Hub.OtherAccountWhy(d.Id) is { } why)
            throw new UserError(why.TrimEnd('.') + ", so it can't be saved out as a file.");
        // Refuse here rather than fall through to SaveLorrazo. SaveLorrazo would write the copy
        // unsealed when no key is on this PC.
        if (Hub.HasLock && !Hub.CanLock)   // never quietly swap who a bid is locked to
            throw new UserError(Hub.IsTeam
                ? "The company key is not on this PC yet, so this copy can't be locked to your company. Connect to the internet, wait a minute and try again."
                : "Your file key is not on this PC yet, so this copy can't be locked to you. Connect to the internet, wait a minute and try again.");
        SaveLorrazo(d, path);
    }

    public EstimateDocument LoadLorrazo(string path)
    {
        var text = File.ReadAllText(path, Encoding.UTF8);
        // Plain and sealed files both pass through NotFromDemo, so the demo key is checked
        // whichever way the file was written.
        if (!HubSync.IsLocked(text)) return NotFromDemo(LorrazoFile.FromJson(text));   // personal files only ever read
        var (kind, body) = Hub.Unseal(text, Path.GetFileName(path));
        if (kind != "lorrazo")
            throw new UserError(kind == "team"
                ? "That is a file of bids from a teammate. Open it with File › Import bids from a teammate."
                : "That is not a .lorrazo estimate.");
        return NotFromDemo(LorrazoFile.FromJson(Encoding.UTF8.GetString(body)));
    }

    /// <summary>A LORRAZO BidWise demo file cannot be opened outside the demo: it carries fake data
    /// that would otherwise flow into a real job and real cloud storage. The demo's own
    /// Open and import still work, which is the only thing it is for.</summary>
    static EstimateDocument NotFromDemo(EstimateDocument d)
    {
        // Only a non-empty value blocks the file, and only outside the demo. A key present with an
        // empty value opens normally.
        if (!AppPaths.Demo && d.Extra.TryGetValue(DemoFileKey, out var made) && !string.IsNullOrEmpty(made))
            throw new UserError("That estimate was made in the LORRAZO BidWise demo, so it can't be opened here. Demo work does not carry over: start the estimate in LORRAZO BidWise.");
        return d;
    }

    /// <summary>Where this estimate's .lorrazo file lives. Stable per file, so saving again overwrites.</summary>
    public string LorrazoPath(EstimateDocument d) =>
        System.IO.Path.Combine(UserDir("Estimates"), LorrazoFile.FileName(d, Initials));

    // ---------- Man-day rates: named sets ("Sets / Spec Supply") ----------
    // Storage is the PriceBook table: Kind = "mandays" (standard) or "mandays:<set>" (named),
    // Sort = row order, Name = labour, Number = QtyPerManDay, Text = Units.

    /// <summary>The standard set's name. Unnamed sets are stored under <see cref="ManDaysKind"/>
    /// itself; named sets under a colon-suffixed kind.</summary>
    public const string ManDaysKind = "mandays";
    public const string StandardRates = "Standard Rates";
    /// <summary>
    /// The comparison is exact after trimming. "standard rates" in lower case becomes a named set,
    /// not the standard one.
    /// </summary>
    static bool IsStandard(string? set) => string.IsNullOrWhiteSpace(set) || set.Trim() == StandardRates;
    static string SetKind(string? set) => IsStandard(set) ? ManDaysKind : ManDaysKind + ":" + set!.Trim();

    public List<ManDayRate> ManDayRates(string? set = null)
    {
        var kind = SetKind(set);
        var rows = Db.PriceBook.Where(p => p.Kind == kind).OrderBy(p => p.Sort).ToList();
        // Only the standard set falls back to the built-in table. An empty named set returns an
        // empty list.
        if (rows.Count == 0 && IsStandard(set))
            return DefaultManDayRates.All.ToList();   // built-in builds table (DEFAULT_ROWS)
        return rows.Select(r => new ManDayRate(r.Name, r.Number ?? 0, r.Text ?? "")).ToList();
    }

    public void SaveManDayRates(IEnumerable<ManDayRate> rates, string? set = null)
    {
        var kind = SetKind(set);
        // The whole set is replaced, not merged. Removal and inserts reach the database in the one
        // SaveChanges below. Saving an empty list to the standard set brings back the built-in
        // table on the next read.
        Db.PriceBook.RemoveRange(Db.PriceBook.Where(p => p.Kind == kind));
        var sort = 0;
        // Rows with a blank description are dropped, and Sort is renumbered from 0 with no gaps.
        foreach (var r in rates.Where(r => !string.IsNullOrWhiteSpace(r.LaborDescription)))
            Db.PriceBook.Add(new PriceBookRow
            {
                Kind = kind, Sort = sort++, Name = r.LaborDescription.Trim(),
                Number = r.QtyPerManDay, Text = r.Units,
            });
        Db.SaveChanges();
    }

    /// <summary>Every set known to this company: the standard set plus any named sets.</summary>
    public List<ManDayRateSet> ManDayRateSets()
    {
        const string pre = ManDaysKind + ":";
        // The set name is whatever follows "mandays:". A kind of "mandays:Tile" lists as "Tile".
        var named = Db.PriceBook.Where(p => p.Kind.StartsWith(pre)).GroupBy(p => p.Kind)
            .Select(g => new { g.Key, n = g.Count() }).ToList()
            .Select(x => new ManDayRateSet(x.Key[pre.Length..], x.n, false))
            .OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase);
        // The standard set's count includes built-in rows when nothing is stored, so it is never
        // zero while that table has rows.
        return new[] { new ManDayRateSet(StandardRates, ManDayRates().Count, true) }.Concat(named).ToList();
    }

    public void DeleteManDayRateSet(string set)
    {
        if (IsStandard(set)) throw new InvalidOperationException("Standard Rates cannot be deleted.");
        var kind = SetKind(set);
        Db.PriceBook.RemoveRange(Db.PriceBook.Where(p => p.Kind == kind));
        Db.SaveChanges();
    }

    /// <summary>Lookup for the engine (description → qty per man-day), case-insensitive.</summary>
    public Func<string?, decimal?> RateLookup(string? set = null)
    {
        var list = ManDayRates(set);
        // An empty or unknown named set falls back to the standard rates, which may themselves be
        // the built-in table.
        if (list.Count == 0) list = ManDayRates();    // empty named set? fall back to the standard
        // If two rows share a description after trimming, ignoring case, the first in sort order
        // wins.
        var map = list.GroupBy(r => r.LaborDescription.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().QtyPerManDay, StringComparer.OrdinalIgnoreCase);
        // A null or unknown description gives null, not 0, so callers can tell "no rate" from a
        // zero rate.
        return d => d is not null && map.TryGetValue(d.Trim(), out var v) ? v : null;
    }


    // ---------- the company's labour rates (Company Setup, the foreman's 3×5 grid + hours) ----------
    public LaborRates CompanyLaborRates() => new()
    {
        InHouseStandard = Settings.GetDecimal("labor.inhouse.std", 65), InHousePrevailing = Settings.GetDecimal("labor.inhouse.prev", 80),
        SubStandard = Settings.GetDecimal("labor.sub.std", 70), SubPrevailing = Settings.GetDecimal("labor.sub.prev", 85),
        OvertimeMult = Settings.GetDecimal("labor.mult.ot", 1.5m), WeekendMult = Settings.GetDecimal("labor.mult.we", 1.5m),
        DoubleTimeMult = Settings.GetDecimal("labor.mult.dt", 2), HoursPerDay = Settings.GetDecimal("labor.hours", 8),
    };
    public void SaveCompanyLaborRates(LaborRates r)
    {
        Settings.SetDecimal("labor.inhouse.std", r.InHouseStandard); Settings.SetDecimal("labor.inhouse.prev", r.InHousePrevailing);
        Settings.SetDecimal("labor.sub.std", r.SubStandard); Settings.SetDecimal("labor.sub.prev", r.SubPrevailing);
        Settings.SetDecimal("labor.mult.ot", r.OvertimeMult); Settings.SetDecimal("labor.mult.we", r.WeekendMult); Settings.SetDecimal("labor.mult.dt", r.DoubleTimeMult);
        Settings.SetDecimal("labor.hours", r.HoursPerDay);
    }

    // ---------- Email ----------
    /// <summary>Which way this PC sends mail right now: a mail provider's web API
    /// when one has been run and a token is on file, SMTP otherwise.</summary>
    public string MailMode => Settings.Get("mail.mode") is "microsoft" or "google"
        && !string.IsNullOrEmpty(Settings.Get("mail.oauthToken")) ? Settings.Get("mail.mode")! : "smtp";
    bool OAuthMail => MailMode != "smtp";
    public bool MailConfigured => OAuthMail || !string.IsNullOrWhiteSpace(Settings.Get("smtp.host"));
    /// <summary>
    /// The test pass is tied to the signature. Changing host, port, user or from, or the signed-in
    /// account, means a new test is needed. The password and SSL flag are not part of the
    /// signature.
    /// </summary>
    public bool MailTested => MailConfigured && Settings.Get("smtp.tested") == MailSignature();
    public string MailSignature() => OAuthMail
        ? MailMode + "|" + Settings.Get("mail.oauthEmail")     // tied to the signed-in account
        : String.Join("|", new[] { "smtp.host", "smtp.port", "smtp.user", "smtp.from" }
            .Select(k => (Settings.Get(k) ?? "").Trim()));      // tied to the settings

    public string? SendMail(string to, string subject, string body, string? cc = null,
        IEnumerable<string>? attach = null, string? html = null, MailAccount.InlineImage? logo = null)
        => SendMailWhy(to, subject, body, cc, attach, html, logo)?.Reason;

    public MailProblem? SendMailWhy(string to, string subject, string body, string? cc = null, IEnumerable<string>? attach = null,
        string? html = null, MailAccount.InlineImage? logo = null)
    {
        if (AppPaths.Demo) return new MailProblem("Email is turned off in the LORRAZO BidWise demo (its company and jobs are made up).");
        if (!MailConfigured) return new MailProblem("Email is not set up yet (Settings › Email).");
        var files = attach?.ToList() ?? new List<string>();

        if (OAuthMail)
        {
            var mode = MailMode;
            var client = MailAccount.LoadClient(mode, Paths.Root);
            if (client is null) return new MailProblem("Sign in with " +
                (mode == "google" ? "Google" : "Microsoft") + " is not switched on in this copy.",
                "Use Other email, or Open in my email program.");

            var address = Settings.Get("mail.oauthEmail") ?? "";
            try
            {
                var token = Secrets.Unprotect(Settings.Get("mail.oauthToken") ?? "") ?? "";
                var msg = new MailAccount.Message(address, Settings.Get("smtp.fromName"),
                    Settings.Get("smtp.replyTo"), to, cc, subject, body, files, html, logo);
                // The async send runs on the thread pool and this thread blocks for the result, so
                // the send does not need to resume on the caller's context.
                var next = System.Threading.Tasks.Task.Run(() =>
                    new MailAccount(mode, client).SendAsync(token, msg)).GetAwaiter().GetResult();
                // The send may hand back a refreshed token. It is stored protected only when it
                // differs from the one sent.
                if (next != token) Settings.Set("mail.oauthToken", Secrets.Protect(next));   // keep a refreshed token
                return null;
            }
            catch (UserError u) { Log.Warning("Email to {To} failed: {Err}", to, u.Message); return new MailProblem(u.Message); }
            catch (Exception ex) { Log.Warning(ex, "Email to {To} failed", to); return new MailProblem($"{MailAccount.Name(mode)} could not be reached. Check this PC is online."); }
        }

        var host = (Settings.Get("smtp.host") ?? "").Trim();
        // A missing or non-numeric port falls back to 587.
        var port = int.TryParse(Settings.Get("smtp.port"), out var pp) ? pp : 587;
        if (MailProblem.Precheck(host, port, Settings.Get("smtp.user"), Settings.Get("smtp.from") ?? Settings.Get("smtp.user")) is { } refused)
            return refused;
        try
        {
            using var smtp = new System.Net.Mail.SmtpClient(host, port)
            {
                EnableSsl = Settings.GetBool("smtp.ssl", true),
                Credentials = new System.Net.NetworkCredential(Settings.Get("smtp.user"), Secrets.Unprotect(Settings.Get("smtp.password") ?? "")),
                Timeout = 20000,
            };
            var from = Settings.Get("smtp.from") ?? Settings.Get("smtp.user") ?? "no-reply@localhost";
            var displayName = Settings.Get("smtp.fromName");
            var fromAddress = string.IsNullOrWhiteSpace(displayName) ? new System.Net.Mail.MailAddress(from)
                : new System.Net.Mail.MailAddress(from, displayName);
            using var mail = new System.Net.Mail.MailMessage { From = fromAddress, Subject = subject, Body = body };
            // Semicolon-separated lists are turned into the comma-separated form that
            // MailAddressCollection.Add accepts.
            mail.To.Add(to.Replace(';', ','));
            if (!string.IsNullOrWhiteSpace(cc)) mail.CC.Add(cc.Replace(';', ','));
            var replyTo = Settings.Get("smtp.replyTo");
            if (!string.IsNullOrEmpty(replyTo)) mail.ReplyToList.Add(replyTo.Replace(';', ','));
            if (!string.IsNullOrEmpty(html))
            {
                // The logo goes inline so it renders instead of arriving separately.
                var view = System.Net.Mail.AlternateView.CreateAlternateViewFromString(html, Encoding.UTF8, "text/html");
                if (logo is not null)
                    view.LinkedResources.Add(new System.Net.Mail.LinkedResource(new MemoryStream(logo.Bytes), logo.ContentType) { ContentId = logo.Id });
                mail.AlternateViews.Add(view);
            }
            // .pdf and .ics files get explicit content types; anything else is left to the
            // Attachment default.
            foreach (var f in files) mail.Attachments.Add(f.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) ? new System.Net.Mail.Attachment(f, "application/pdf")
                : f.EndsWith(".ics", StringComparison.OrdinalIgnoreCase) ? new System.Net.Mail.Attachment(f, "text/calendar")
                : new System.Net.Mail.Attachment(f));
            smtp.Send(mail);
            return null;
        }
        catch (Exception ex) { Log.Warning(ex, "Email to {To} failed", to); return MailProblem.Explain(ex, host, port); }
    }

    /// <summary>2FA / forgot-password mail. Only once a test send has passed.</summary>
    public string? SendCode(string to, string code, string purpose)
    {
        // Codes need a passed test send, not just settings, so a code is not sent through mail
        // that has never been shown to work.
        if (!MailTested) return "Email is not set up yet (Settings › Email › Send test).";
        return SendMail(to, "LORRAZO BidWise " + purpose + " code",
            $"Your LORRAZO BidWise {purpose.ToLowerInvariant()} code is {code}.\r\nIt expires in 15 minutes.");
    }
}

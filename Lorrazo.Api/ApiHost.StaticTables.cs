using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Lorrazo.Calc;
using Lorrazo.Data;
using Microsoft.Data.Sqlite;

namespace Lorrazo.Api;

/// <summary>
/// The named operations the thin clients (desktop shell, WinUI) and any browser client send to the
/// core API. Requests and payloads are JSON. <see cref="Json"/> is the options the host's parameter
/// binding uses when it reads a request body, so C#-side payloads serialize consistently.
/// </summary>
public sealed partial class ApiHost
{
    /// <summary>
    /// The default comparer is ordinal and case-sensitive, so "EST" finds nothing.
    /// </summary>
    public static readonly Dictionary<string, string> AreaNames = new()
    {
        ["est"] = "Estimating", ["ci"] = "Client Info", ["rpt"] = "Reports",
        ["ord"] = "Ordering", ["wh"] = "Warehouse", ["sch"] = "Schedule",
        ["inv"] = "Invoicing", ["acct"] = "Accounting", ["qbo"] = "QuickBooks Online",
    };

    /// <summary>
    /// The names of every async operation that writes an estimate or its drawing. The desktop shell
    /// uses this to know a call may CHANGE the estimate, so it pushes the new sheet to the other
    /// tabs BEFORE it answers. Without that, a Take-off action (Process pages) ran, the open
    /// estimate did not know, and the next save replaced the sheet and threw the work away.
    /// Keep this next to the operations below. If you add one that writes an estimate and leave it
    /// out, the same silent loss comes back.
    /// </summary>
    private static readonly HashSet<string> EstimateWrites = new(StringComparer.Ordinal)
    {
        "est.save", "est.saveAs", "est.autosave",
        "est.new", "est.newSheet", "est.duplicate", "est.copySample",
        "est.import", "est.importPath",
        // Quick actions from the estimating dashboard. They open, save, change status, or write a
        // bid through a key off another tab, so they count as TOUCHING that estimate unless the
        // desktop shell gets the chance to deliver their result before the other tab sees it.
        "dash.delete", "dash.duplicate", "dash.setStatus", "dash.setCoStatus", "dash.ignore",
    };

    /// <summary>
    /// How long an Accounting code is good for. After that the lock puts you back out and asks for
    /// a new one, so a code that got forwarded or was left on a shared screen stops opening the
    /// module. 15 minutes is long enough that someone working the AP in one sitting is not
    /// interrupted.
    /// </summary>
    static readonly TimeSpan AcctLockFor = TimeSpan.FromMinutes(15);
    // Code on the user, not on this instance, because the lock screen asks through the cloud host
    // and the open asks through the desktop host. A per-process dictionary put the code in one memory
    // and the check in the other, which is why the screen kept saying "No code on this screen."
    static readonly Dictionary<Guid, (string Code, DateTime At)> AcctCodes = new();

    /// <summary>
    /// How long the edit key from a "Check out to edit" lives on the estimate. Long enough to
    /// allow a real afternoon of estimating, and not "forever," so a key forgotten on a shared
    /// screen stops being worth anything on its own.
    /// </summary>
    static readonly TimeSpan SlkWait = TimeSpan.FromMinutes(15);
    static readonly int[] SlkMinutes = { 5, 10, 15, 30 };
    /// <summary>
    /// Static, so every ApiHost instance in the process shares these entries.
    /// </summary>
    static readonly Dictionary<Guid, DateTime> SlkOpenUntil = new();
    static readonly Dictionary<Guid, (string Name, DateTime At, bool Abandoned)> SlkReset = new();

    /// <summary>
    /// Keys that are allowed to be sent in a cover for someone, instead of the key itself.
    /// Used by the desktop File menu, where the person trading keys is at the same computer
    /// as the estimate and an extra step would only mean losing the key in between.
    /// </summary>
    static readonly string[] CoverArgs =
        { "op", "cover", "id", "owners", "keepExtra", "memberId", "waitDays", "sign", "coverId", "for" };

    /// <summary>Serializer settings shared by every request this host handles.</summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
        // WriteIndented defaults to false and PropertyNamingPolicy to camelCase (both set by
        // JsonSerializerDefaults.Web), so don't set them explicitly.
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
    };

    /// <summary>
    /// Methods a company blocked from a feature CAN still run once. The estimator earns the method
    /// back by the night's copy, which he makes through these. Everything else in the same area
    /// stays out, because he wrote none of it. Prices, customers, settings do not come back with
    /// the method, they come back with a further and bigger contribution.
    /// </summary>
    static readonly HashSet<string> LockedInLimitedMode = new(StringComparer.Ordinal)
    {
        "dash.exportCsv",
        "est.import", "est.importPath", "est.exportCsv", "est.pdf", "est.lorrazoOut", "est.copySample", "est.version",
        "sheet.saveCsv", "sheet.saveXlsx", "data.export", "sheet.emailPdf",
        "acct.pack", "subs.email", "ci.export", "ci.import",
        "rates.export", "rates.import", "settings.save", "settings.pickLogo",
        "settings.export", "settings.import", "settings.testMail",
        "mail.signIn", "mail.signOut", "backup.now", "backup.restoreAll", "backup.gSignIn",
        "backup.gSignOut", "restore.estimate", "sync.setup", "sync.tick", "team.invite",
        "team.remove", "team.seats", "team.master", "team.switchBusiness",
        // The Excel workbook format. Its EXPORT tab is a table of your jobs, prices and
        // subcontractors, and its import tab is your whole database in a format that has to be
        // SENT by email to be imported, copied on a phone, or emailed to an agency. So reading
        // either one throws for the demo and Guest the same way an email, a backup, or pulling
        // your customer list down does. Each of the five methods rejects it already.
        "xin.read", "xin.teamSave", "xin.teamDelete", "xin.exportFormat", "xin.importFormat",
        // The template file goes to a person's computer and the warehouse publish sends it to a
        // company site, but the copy of a template sitting in the browser is all the demo ever has
        // and that is allowed. Reading and saving one to disk are the other half of the same
        // template. Each one also refuses for the demo account by name.
        "rules.exportFile", "rules.importFile", "rules.saveReady",
        "tpl.save", "tpl.import", "tpl.export",
    };
    static readonly string[] Periods = { "This month", "Last month", "This quarter", "This year", "Last year" };

    /// <summary>
    /// Where an admin-only setting lives, and what the warehouse's other job used to be. A field
    /// user's key no longer covers these, so the estimating and warehouse screens each still ask
    /// for the key IF their company has one saved, and say where to get it if not.
    ///
    /// Kept as a set of prefixes rather than a list of names: a new setting added in 11.1 should
    /// not have to remember to come here too, and a misspelled name should stay ordinary data.
    /// </summary>
    static readonly string[] AdminPrefixes =
        { "company.", "tax.", "defaults.", "smtp.", "proposal.", "names.", "backup.", "subs." };

    // Why the demo account cannot do a thing. Two parts make up the message, and the set is
    // mostly about what DOES SOMETHING rather than what reads it:
    //
    //  - Anything that reaches OUTSIDE the PC. Emails, backups to Google Drive, QuickBooks,
    //    and above all the payment gateway, which is the one that takes money. The demo
    //    account would otherwise be a way to move money around without paying for it.
    //  - Anything that changes the shared database for every company. The demo account
    //    is dismissable, so letting it add users or change the backup schedule would leave
    //    the company with changes it did not ask for.
    //
    // What the estimator CAN do: open an estimate, take off a drawing, build a sheet, save
    // a version, print or PDF it, export a CSV. That is the point of the demo.
    static readonly Dictionary<string, string> DemoOff = new(StringComparer.Ordinal)
    {
        // Its own ticket for signing in to a company with a key, kept on the PC on purpose so it needs
        // no Google account of its own. It must not mint one: clients[] is per install, so it would
        // add a client to the shared install record that demo reset then wipes, and its key would be
        // wrong for the next sign in besides. The clause behind the message is "this one would add a
        // seat or change what the account gets", which it does.
        ["license.trial"] = "Starting a trial",
        ["license.activate"] = "Registering a license key",
        ["license.checkout"] = "Buying a plan",
        ["license.deactivate"] = "Moving the license",
        ["license.cancel"] = "Cancelling a plan",
        ["license.resume"] = "Resuming a plan",
        ["license.join"] = "Joining a team",
        ["license.take"] = "Moving the license",
        ["team.invite"] = "Inviting teammates", ["team.resend"] = "Inviting teammates",
        ["team.remove"] = "Team changes", ["team.master"] = "Team changes",
        ["team.access"] = "Team changes",
        // The per-device panel. Seeing it is free, so the estimator can judge the number being
        // asked for, but adding a seat writes the license and opens the checkout, so the demo
        // has to stop there the same as for the people count.
        ["team.seats"] = "Adding seats",
        ["team.switchQuote"] = "Switching plans", ["team.switchBusiness"] = "Switching plans",
        // Annual prepay, or back to monthly. Seeing the quote is free, taking it in is a charge.
        ["team.periodQuote"] = "Changing how often you pay", ["team.periodChange"] = "Changing how often you pay",
        ["team.moveAsk"] = "Moving to another company", ["team.moveAnswer"] = "Moving to another company",
        ["team.moveFinish"] = "Moving to another company",
        // The folder options. Refused because the demo's folder would point at the USER's bids
        // and put them back in the demo's list next reset.
        ["hub.mode"] = "The company copy of bids", ["hub.folder"] = "The company copy of bids",
        ["hub.pickFolder"] = "The company copy of bids", ["hub.makeFolder"] = "The company copy of bids",
        ["hub.accept"] = "The company copy of bids",
        // The everywhere writes: the copy of the company list and the close signal go into the install
        // record the reset wipes, and the link itself moves the one number the demo reads, so each
        // refuses on its own rather than by riding on whatever called it.
        ["hub.handOver"] = "Handing bids over",
        ["hub.saveTeamFile"] = "Sending bids to a teammate",
        ["hub.importTeamFile"] = "Bids from a teammate",
        ["hub.companySyncOn"] = "The company copy of bids",
        ["hub.emergency"] = "The company emergency key",
        ["bb.guest"] = "Guest pages for estimating companies",
        ["bb.guestPull"] = "Guest pages for estimating companies",
        ["bb.readyPack"] = "LORRAZO takeoffs delivered into WelteNia",
        ["sync.setup"] = "Desktop and laptop sync",
        ["tv.setup"] = "Warehouse TV screens", ["tv.activate"] = "Warehouse TV screens",
        ["tv.publish"] = "Warehouse TV screens", ["tv.team"] = "Warehouse TV screens",
        ["backup.now"] = "Backups", ["backup.restoreAll"] = "Restoring a backup",
        ["backup.gSignIn"] = "Google Drive backups",
        ["restore.estimate"] = "Restoring a backup",
        ["mail.signIn"] = "Email", ["settings.testMail"] = "Email",
        ["job.mail"] = "Emailing invoices and papers", ["sheet.emailPdf"] = "Emailing",
        ["subs.email"] = "Emailing subs", ["acct.sendCode"] = "Emailing codes", ["refer.invite"] = "Recommend Us", ["refer.send"] = "Recommend Us",
        ["rateme.rate"] = "Rate Me", ["rateme.contact"] = "Rate Me",
        ["contact.send"] = "Contacting WelteNia from the demo", ["auth.create"] = "Adding users",
        ["settings.pickLogo"] = "Changing the company logo",
        ["settings.import"] = "Importing settings",
        ["support.quickAssist"] = "Remote support",
    };

    // The one exception to DemoOff, decided by the OPERATION: reading the QuickBooks connection
    // state and the jobs. Writes to the company record are refused elsewhere, so opening QBO is
    // the only thing the exemption permits; the rest of the QuickBooks menu, connecting or
    // disconnecting or pushing, stays locked the same.
    static readonly HashSet<string> DemoQboOk = new(StringComparer.Ordinal) { "qbo.state", "qbo.jobs" };

    // The only file formats that ship. Told apart from the FOLDER an export writes to by
    // whether the value contains a letter at all: no valid path can be reduced to only
    // digits, dots and dashes (extensions are letters, root paths are a drive letter).
    static readonly string[] ExportFormats = { "xlsx", "csv", "iif", "json" };

    /// <summary>
    /// Values are boxed, ints and strings mixed, so a reader has to check the type it gets back.
    /// The texts repeat the numbers: "friend" says 15% because friendPercent is 15, and "reward"
    /// says 1 month because rewardMonths is 1. Change them in pairs.
    /// </summary>
    static readonly Dictionary<string, object> RateMeDefaults = new()
    {
        ["signIns"] = 10, ["quotes"] = 3, ["minDays"] = 7, ["remindDays"] = 14,
        ["googleUrl"] = "https://g.page/r/REVIEW_ID_PLACEHOLDER/review",
        ["capterraUrl"] = "", ["g2Url"] = "",
        ["reward"] = "1 free month", ["rewardMonths"] = 1,
        ["friendPercent"] = 15, ["friend"] = "15% off their first payment",
        ["maxPerYear"] = 12,
    };

    /// <summary>
    /// A fixed value, so it is the same in every install and every run, unlike one made with
    /// Guid.NewGuid.
    /// </summary>
    public static readonly Guid MakerLib = new("c1053e00-0000-4000-8000-000000000001");
    /// <summary>
    /// readonly pins only the reference. Anything that adds to or removes from this list changes it
    /// for every caller in the process.
    /// </summary>
    static readonly List<string> MakerFolders = new() { "Warranties", "Care sheets", "Other" };

    static readonly int[] JfLimits = { 15, 25, 50, 100, 250, -1 };
    static readonly int[] JfBinDays = { 7, 30, 90 };
    /// <summary>
    /// Unlike the other tables here, this one is concurrent, so parallel requests can add and
    /// remove entries without taking a lock.
    /// </summary>
    static readonly ConcurrentDictionary<string, (string, string)> JfUploads = new();

    /// <summary>Company-wide records and the most characters each may hold.</summary>
    static readonly Dictionary<string, int> CompanyKeys = new(StringComparer.Ordinal)
    {
        ["inv.settings"] = 40000, ["inv.reminders"] = 400000, ["inv.online"] = 20000, ["inv.qbolog"] = 600000,
        ["jc.installers"] = 60000, ["jc.tickets"] = 2000000, ["jc.settings"] = 20000,
        ["ord.settings"] = 40000, ["ord.vendors"] = 3000000, ["ord.prices"] = 1000000,
        ["ord.pricebook"] = 2000000, ["ord.reminders"] = 400000,
        ["wh.settings"] = 40000, ["wh.stock"] = 2000000, ["wh.bins"] = 100000,
        ["wh.trucks"] = 60000, ["wh.log"] = 2000000,
        ["sch.book"] = 2000000, ["sch.crews"] = 60000, ["sch.settings"] = 20000,
        ["sch.notes"] = 1000000, ["sch.off"] = 400000,
        ["wip.settings"] = 200000,
        ["acct.bills"] = 8000000, ["acct.settings"] = 100000, ["acct.subs"] = 600000,
        ["acct.log"] = 1000000, ["acct.qbo"] = 2000000, ["acct.names"] = 200000,
        ["fld.settings"] = 60000, ["fld.log"] = 2000000, ["fld.new"] = 600000, ["fld.plans"] = 400000,
        ["md.settings"] = 40000, ["subl.settings"] = 20000,
        ["ph.settings"] = 20000, ["ph.set"] = 600000, ["ph.track"] = 8000000,
        ["ph.jcset"] = 60000, ["ph.jchand"] = 2000000, ["ph.clset"] = 200000,
        ["ph.clmk"] = 200000, ["ph.cl"] = 4000000,
        ["md.bfset"] = 60000, ["md.bf"] = 4000000, ["md.bflog"] = 400000,
        ["cal.settings"] = 20000, ["cal.users"] = 400000,
        ["jp.settings"] = 40000, ["jp.jobs"] = 4000000, ["jp.rules"] = 400000,
        ["acct.jpay"] = 1000000,
    };

    /// <summary>The company records only an admin may write.</summary>
    static readonly HashSet<string> AdminCompanyKeys = new(StringComparer.Ordinal)
    {
        "inv.settings", "inv.online", "ord.settings", "wh.settings", "jc.settings", "acct.settings",
        "md.settings", "ph.settings", "ph.jcset", "ph.clset", "ph.clmk", "md.bfset", "cal.settings",
    };

    /// <summary>
    /// Static field initializers in one part of a partial class run in textual order, and across
    /// parts the order is not defined. JobReadKeys below reads this set, so JobKeys has to stay
    /// above it in this same file. It is built once, when the type first initializes, from the
    /// first name of each EstimateStore.Kept entry minus "pay.list". A duplicate name collapses
    /// into one entry.
    /// </summary>
    static readonly HashSet<string> JobKeys = new(
        EstimateStore.Kept.Select(k => k.Item1).Where(k => k != "pay.list"), StringComparer.Ordinal);

    /// <summary>
    /// Every writable job key is also readable, plus "subm.list", which is readable only.
    /// </summary>
    static readonly HashSet<string> JobReadKeys = new(JobKeys.Append("subm.list"), StringComparer.Ordinal);

    /// <summary>
    /// Ordinal: a route must match in exact case, with no leading slash.
    /// </summary>
    static readonly HashSet<string> NetRoutes = new(StringComparer.Ordinal)
    {
        "qbo/invoice", "qbo/invoice-void", "qbo/payment", "qbo/invoices", "qbo/last-invoice",
        "qbo/bill", "qbo/bill-void", "qbo/bill-payment", "qbo/bill-seen", "qbo/bills",
        "qbo/credit", "qbo/credit-use",
        "pay/status", "pay/connect", "pay/disconnect", "pay/settings", "pay/link",
        "pay/events", "pay/ack", "pay/refund",
        "field/status", "field/crew-add", "field/crew-rename", "field/crew-code", "field/crew-remove",
        "field/push", "field/events", "field/photo", "field/ack", "field/phone-approve",
        "field/phone-deny", "field/plans-sync", "field/plan-put",
        "cal/status", "cal/link", "cal/new-link", "cal/stop", "cal/push",
    };

    /// <summary>
    /// Anchored at both ends, so the whole key must match. The 36-character hex-and-dash run is the
    /// length of a Guid in its dashed form, but dash positions are not checked. For example,
    /// "ml.ordered_by", "wo.w.truck", "mlc.12.x7.po" and "ml.&lt;guid&gt;.prep_vendor" all match.
    /// Under "ml.&lt;guid&gt;.", "product" needs the prep_ or adh_ prefix, while "desc" takes none.
    /// Letters outside the hex class are case-sensitive.
    /// </summary>
    public static readonly Regex MlKey = new(
        "^(ml\\.ordered_by|ml\\.combine" +
        "|ml\\.[0-9a-fA-F-]{36}\\.(prep_|adh_)?(vendor|po|date_ordered|expected|date_arrived|ordered_qty|actual_cost)" +
        "|ml\\.[0-9a-fA-F-]{36}\\.desc" +
        "|ml\\.[0-9a-fA-F-]{36}\\.(prep_|adh_)product" +
        "|wo\\.[0-9a-fA-F-]{36}\\.(prep_|adh_)?(bin|staged|loaded|delivered)" +
        "|wo\\.w\\.(date|truck|site)" +
        "|mlc\\.(m|[0-9]{1,3})\\.((prep_|adh_)[a-z0-9-]{1,80}\\.[a-z0-9-]{1,40}|x[0-9]{1,4})\\.(vendor|po|date_ordered|expected|date_arrived|ordered_qty|actual_cost)" +
        "|wo\\.c\\.(m|[0-9]{1,3})\\.((prep_|adh_)[a-z0-9-]{1,80}\\.[a-z0-9-]{1,40}|x[0-9]{1,4})\\.(bin|staged|loaded|delivered)" +
        "|mle\\.[0-9a-fA-F-]{36}\\.((vendor|po|date_ordered|expected|date_arrived|ordered_qty|actual_cost)|desc|units|qty|cost|reason|note|of|at|by|rush))$");

    /// <summary>
    /// Keys ignore case. One provider may map to more than one name, as Box does.
    /// </summary>
    static readonly Dictionary<string, string[]> CloudPrograms = new(StringComparer.OrdinalIgnoreCase)
    {
        ["OneDrive"] = new[] { "OneDrive" },
        ["Google Drive"] = new[] { "GoogleDriveFS" },
        ["Dropbox"] = new[] { "Dropbox" },
        ["Box"] = new[] { "Box", "BoxSync" },
        ["iCloud Drive"] = new[] { "iCloudDrive", "iCloudServices" },
    };

    /// <summary>What the sales app may NOT do in the demo, and why.
    /// Links go here because the link is kept IN THE BROWSER, and the browser gets thrown away every
    /// night: a pairing made in the demo would come back blank in the morning with nothing having gone
    /// wrong. The rest are the things that would let a throwaway account do something a new user has no
    /// way to understand.</summary>
    static readonly Dictionary<string, string> SalesDemoOff = new(StringComparer.Ordinal)
    {
        ["sl.link"] = "Linking to a company with an invite code",
        ["sl.unlink"] = "Linking to a company with an invite code",
        // E-mail: a mail client would open and send somebody's real message from the app's address
        ["sl.mail"] = "Email",
        // Ics: the whole point of the station is leaving appointments in Outlook and Google, so the
        // demo has to say it is possible for a real account and just not here.
        ["sl.icsSave"] = "Adding dates to your calendar",
        ["sl.icsOpen"] = "Adding dates to your calendar",
        ["sl.icsTemp"] = "Adding dates to your calendar",
        ["sl.leadImport"] = "Importing files",
    };


    /// <summary>
    /// The templates that ship with the app. The names are the program's own: "Essential",
    /// "Standard" and "Comprehensive".
    /// </summary>
    static readonly (string Id, string Name)[] BuiltInTemplates = new[]
    {
        ("essential", "Essential"), ("standard", "Standard"), ("advanced", "Comprehensive"),
    };
    /// <summary>
    /// How long a (containers/screen) file that nobody touched re-renders on its own, for a TV
    /// that is switched on but whose owner has gone for the day and left a version up. Three days is
    /// well past a normal overnight Friday → Monday, so anything still here on Monday was genuinely
    /// left.
    /// </summary>
    static readonly TimeSpan TvFileMaxAge = TimeSpan.FromDays(3);

    /// <summary>Records that carry money.</summary>
    static readonly HashSet<string> MoneyRecords = new(StringComparer.OrdinalIgnoreCase)
    {
        "pays", "payments", "inv.list", "jc.list", "bidTotals", "totals", "costs", "rates",
    };

    /// <summary>Field names whose values are money.</summary>
    static readonly HashSet<string> MoneyNumbers = new(StringComparer.OrdinalIgnoreCase)
    {
        "amount", "award", "awardAmount", "price", "unitPrice", "cost", "total", "sell", "net",
        "labor", "material", "subs", "misc", "paid", "balance", "billed", "retainage", "held",
        "margin", "profit", "gp", "bid", "markup", "rate", "value", "contract", "base", "actual",
        "freight", "tax", "sales", "mat", "lab",
    };

    /// <summary>
    /// Only a JSON string counts. A number such as 5 gives "", not "5" (RawValue keeps numbers),
    /// and a missing key gives "" rather than throwing.
    /// </summary>
    static string Text(JsonDocument doc, string k)
    {
        if (!doc.RootElement.TryGetProperty(k, out var b) || b.ValueKind != JsonValueKind.String)
            return "";
        return b.GetString() ?? "";
    }

    /// <summary>One field of the company profile, "" when not set.</summary>
    static string CompanyField(SettingsService s, string k)
    {
        // For example, k = "name" reads "company.name". That key is under the "company." admin
        // prefix above.
        return s.Get("company." + k, null) ?? "";
    }

    /// <summary>
    /// Blank or whitespace values add no row. The value is trimmed and the label is kept as given.
    /// </summary>
    static void AddDetail(List<(string, string)> det, string label, string v)
    {
        if (!string.IsNullOrWhiteSpace(v))
            det.Add((label, v.Trim()));
    }

    /// <summary>
    /// The key must be 32 hex digits with no dashes. ParseExact with "N" throws FormatException on
    /// the dashed form.
    /// </summary>
    EstimateRow EstimateOf(KeyValuePair<string, string> h)
    {
        return core.Estimates.Row(Guid.ParseExact(h.Key, "N"));
    }

    /// <summary>
    /// Whitespace-only counts as missing. A present value comes back untrimmed.
    /// </summary>
    static string? MoreValue(IDictionary<string, string?> more, string k)
    {
        if (!more.TryGetValue(k, out var b) || string.IsNullOrWhiteSpace(b))
            return null;
        return b;
    }

    /// <summary>
    /// The match is exact and case-sensitive, so "yes" falls back to d. d comes back unchecked.
    /// </summary>
    internal static string KnownChoice(string? v, string d)
    {
        return v is "Yes" or "No" or "Both" or "Subs" or "Furnish" or "Install" or "In-house" ? v : d;
    }

    /// <summary>
    /// Null cells become "" before quoting. AppendLine uses Environment.NewLine, so on Windows each
    /// row ends in CR LF.
    /// </summary>
    static void CsvLine(StringBuilder sb, string[] v)
    {
        sb.AppendLine(string.Join(",", v.Select(x => CsvIo.Q(x ?? ""))));
    }

    /// <summary>
    /// A missing header's -1, or a short row, gives null rather than an exception. Whitespace-only
    /// also gives null, and anything else comes back trimmed.
    /// </summary>
    internal static string Cell(List<string> r, int i)
    {
        if (i < 0 || i >= r.Count || string.IsNullOrWhiteSpace(r[i]))
            return null;
        return r[i].Trim();
    }

    /// <summary>
    /// Only JSON true counts. "ok": "true", 1, or any non-object root reads as not ok.
    /// </summary>
    internal static bool IsOk(JsonElement j)
    {
        return j.ValueKind == JsonValueKind.Object && j.TryGetProperty("ok", out var a) && a.ValueKind == JsonValueKind.True;
    }

    /// <summary>
    /// A missing or empty message falls back to the fixed text, so the caller always has something
    /// to show.
    /// </summary>
    internal static string MessageOf(JsonElement j)
    {
        if (j.ValueKind == JsonValueKind.Object && j.TryGetProperty("message", out var a))
        {
            string b = a.GetString();
            if (b != null && b.Length > 0)
                return b;
        }
        return "That did not work. Try again in a minute.";
    }

    /// <summary>Whether <paramref name="d"/> falls in [from, to); an open end lets everything through.</summary>
    internal static bool InRange(DateTime d, DateTime? from, DateTime? to)
    {
        // From is inclusive and to is exclusive. With to at midnight on the first of a month, the
        // last second of the month before is in and midnight itself is out.
        if (from.HasValue && !(d >= from.Value))
            return false;
        if (to.HasValue)
            return d < to.Value;
        return true;
    }

    string UserLabel(string u)
    {
        // A null name gives "". An unknown user, or one with no full name, gives the username as
        // is, or else "jsmith (J. Smith)". The match is exact and case-sensitive, and the user
        // list is scanned on every call.
        if (u == null)
            return "";
        UserRow b = core.Users.All().FirstOrDefault(x => x.Username == u);
        if (b == null || b.FullName.Length <= 0)
            return u;
        return u + " (" + b.FullName + ")";
    }

    /// <summary>Text for one QuickBooks IIF cell: no tabs, line breaks or double quotes.</summary>
    internal static string IifText(string? s)
    {
        // IIF rows are tab-separated. A tab here would shift every later column, and a line break
        // would start a new row. Trim runs last, so "A\tB\n" ends as "A B".
        return (s ?? "").Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ').Replace("\"", "'").Trim();
    }

    int KnownCompanies(ImportList l)
    {
        // The first header named Company or Vendor wins, matched case-insensitively. Kind "" and
        // "vendor" always give 0. Rows shorter than that column count as blank. Names are counted
        // once, ignoring case, so "Acme", "acme " and "" count as one name.
        int ci = l.Head.FindIndex(h => h.Equals("Company", StringComparison.OrdinalIgnoreCase)
                                    || h.Equals("Vendor", StringComparison.OrdinalIgnoreCase));
        if (ci < 0 || l.Kind is "" or "vendor")
            return 0;
        return l.Rows
            .Select(r => ci < r.Count ? r[ci].Trim() : "")
            .Where(x => x.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Count(nm => l.Kind == "sub" ? core.Subs.Find(nm) != null : core.Companies.Find(l.Kind, nm) != null);
    }

    /// <summary>
    /// Non-strings and empty strings are dropped before the cap, so the result holds at most the
    /// first 20 non-empty strings.
    /// </summary>
    static string[] StringList(JsonElement ch, string k)
    {
        if (!ch.TryGetProperty(k, out var b) || b.ValueKind != JsonValueKind.Array)
            return Array.Empty<string>();
        return b.EnumerateArray()
            .Select(y => y.ValueKind != JsonValueKind.String ? "" : y.GetString() ?? "")
            .Where(y => y.Length > 0)
            .Take(20)
            .ToArray();
    }

    /// <summary>
    /// Same rules as MoreValue.
    /// </summary>
    static string MoreEntry(IDictionary<string, string> more, string k)
    {
        if (!more.TryGetValue(k, out var b) || string.IsNullOrWhiteSpace(b))
            return null;
        return b;
    }

    /// <summary>
    /// Same rules as Text, applied to any element.
    /// </summary>
    static string UserText(JsonElement u, string k)
    {
        if (!u.TryGetProperty(k, out var b) || b.ValueKind != JsonValueKind.String)
            return "";
        return b.GetString() ?? "";
    }

    static string PartText(JsonElement p, string k)
    {
        if (!p.TryGetProperty(k, out var b) || b.ValueKind != JsonValueKind.String)
            return "";
        return b.GetString() ?? "";
    }

    internal static bool HouseEmail(string? e)
    {
        // The match is on the suffix after trimming, ignoring case. The '@' must come right before
        // the domain, so a subdomain address does not count. Null or empty gives false.
        return e != null && e.Length > 0 && e.Trim().EndsWith("@vendor-staff.example", StringComparison.OrdinalIgnoreCase);
    }

    static string RawValue(JsonElement v, string k)
    {
        // The caller may pass only a string, null or a number here. A missing key or JSON null
        // gives null. A number keeps its exact text, so 12.50 stays "12.50" and does not become
        // 12.5. Any other kind makes GetString throw.
        if (!v.TryGetProperty(k, out var b))
            return null;
        if (b.ValueKind != JsonValueKind.Number)
            return b.GetString();
        return b.GetRawText();
    }

    bool JfOn(string k)
    {
        // Only the exact text "0" turns the feature off. Any other stored value reads as on.
        return core.Settings.Get("jf." + k, Me.Id) != "0";
    }

    /// <summary>A name as a key part: lower case, runs of anything else than a-z and 0-9 as one dash.</summary>
    internal static string Slug(string t)
    {
        // "Care sheets" becomes "care-sheets". A non-ASCII letter such as é is not in a-z, so it
        // becomes part of a dash run. Input with no a-z or 0-9 gives "x", so a key part is never
        // empty.
        string a = Regex.Replace(t.ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-');
        return a.Length != 0 ? a : "x";
    }

    static string FieldOf(Dictionary<Guid, Dictionary<string, string>> f, Guid id, string k)
    {
        // A missing id, a missing field or a blank value gives null. Present values are trimmed.
        if (!f.TryGetValue(id, out var b) || !b.TryGetValue(k, out var c) || string.IsNullOrWhiteSpace(c))
            return null;
        return c.Trim();
    }

    sealed record ListedEstimate(Guid Id, string BidNumber, string ProjectName, string GcName, decimal Amount,
        int Version, string Status, string Updated, string UpdatedBy, string Owner, int? HereVersion);

    /// <summary>
    /// Rows come from the given database, but HereVersion comes from core.Db. That lets a caller
    /// compare each estimate's version there with the one here, and it is null where this side has
    /// no copy. Samples are left out and the newest is first. AsEnumerable moves the date
    /// formatting and the owner lookup into memory, where the invariant culture gives a two-digit
    /// month and day and a 12-hour clock with AM/PM. An owner not in the user list gets a null
    /// name.
    /// </summary>
    List<ListedEstimate> ListEstimates(LorrazoDb db)
    {
        var users = db.Users.ToDictionary(u => u.Id, u => u.FullName);
        var here = core.Db.Estimates.Select(e => new { e.Id, e.Version }).ToDictionary(e => e.Id, e => e.Version);
        return db.Estimates
            .Where(e => !e.IsSample)
            .OrderByDescending(e => e.UpdatedAt)
            .AsEnumerable()
            .Select(e => new ListedEstimate(
                e.Id, e.BidNumber, e.ProjectName, e.GcName, e.Amount, e.Version, e.Status,
                e.UpdatedAt.ToString("MM/dd/yyyy h:mm tt", CultureInfo.InvariantCulture),
                e.UpdatedBy,
                users.GetValueOrDefault(e.OwnerId),
                here.TryGetValue(e.Id, out var v) ? v : null))
            .ToList();
    }
}

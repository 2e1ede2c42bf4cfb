/*
 * Rebuilds the installation as a demo sandbox. Build wipes the tables and user folders, creates
 * one admin user, then runs the seeding steps in a fixed order, each writing settings, companies
 * or documents through AppCore. One DemoSeed instance carries shared state from step to step: the
 * demo user, the anchor date T, a fixed-seed random generator for ids, and lists such as built
 * that later steps read. Dates are laid out relative to T, with helpers that move them onto
 * weekdays or pull them into the past. Stale tells a caller when the sandbox is missing or was
 * seeded under a different AppCore.Version.
 */
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using Lorrazo.Contracts;
using Lorrazo.Data;
using Lorrazo.Pdf;
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.EntityFrameworkCore;
using QuestPDF.Fluent;
using Serilog;
using ClosedXML.Excel;

namespace Lorrazo.Api;

/// <summary>The first-run sandbox: a believable year of a small flooring contractor.</summary>
public sealed partial class DemoSeed
{
    private readonly AppCore core;
    /// <summary>
    /// Today's date with the time cut off. Every seeded date is an offset from it, so a rebuild on
    /// another day shifts the whole demo year along with it.
    /// </summary>
    private readonly DateTime T;
    /// <summary>
    /// Assigned in MakeUser. ME, and any step that reads it, must run after that call or it fails
    /// on the null.
    /// </summary>
    private UserRow me = null!;
    /// <summary>
    /// Initials handed to Users.Create for the demo user.
    /// </summary>
    private const string Ini = "DE";
    public const string CompanyName = "Demo Flooring Company";
    private string ME => me.FullName;

    private DemoSeed(AppCore core, DateTime today)
    {
        this.core = core;
        T = today.Date;
    }

    /// <summary>
    /// Returns true when the demo.seeded marker is empty or missing, or when demo.seedApp differs
    /// from AppCore.Version, so a version change triggers a reseed.
    /// </summary>
    public static bool Stale(AppCore core)
    {
        if (string.IsNullOrEmpty(core.Settings.Get("demo.seeded", default(Guid?))))
            return true;
        return core.Settings.Get("demo.seedApp", default(Guid?)) != AppCore.Version;
    }

    /// <summary>Replace whatever is installed with the sandbox. Destructive on purpose.</summary>
    public static void Build(AppCore core, DateTime today, string? fullName = null)
    {
        var sw = Stopwatch.StartNew();
        // BeforeNew stays off while the demo is built.
        var beforeNew = core.Estimates.BeforeNew;
        core.Estimates.BeforeNew = null;
        // Build in en-US: a culture whose decimal separator is a comma would change the
        // numbers written into the seeded jobs.
        var previousCulture = Thread.CurrentThread.CurrentCulture;
        Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
        try
        {
            // Order matters here. Clear deletes the Users and Settings tables, so MakeUser must
            // follow it, and the later steps read me through ME. Closeout reads the built list, so
            // it stays after the steps before it.
            var d = new DemoSeed(core, today);
            d.Clear();
            d.MakeUser(fullName);
            d.Company();
            d.ClientInfo();
            d.Vendors();
            d.SubsList();
            d.Crews();
            d.Projects();
            d.JobPrep();
            d.SalesData();
            d.Closeout();
            // The markers are written only after Clear has emptied Settings and every step has
            // finished. If a step throws, they stay unset and Stale keeps returning true.
            core.Settings.Set("demo.seeded", today.ToString("yyyy-MM-dd", IC), default(Guid?));
            core.Settings.Set("demo.seedApp", AppCore.Version, default(Guid?));
            Log.Information("Demo: sample jobs built from {Day} in {Ms} ms",
                today.ToString("yyyy-MM-dd", IC), sw.ElapsedMilliseconds);
        }
        finally
        {
            // Restored even when a step throws, so a failed build still leaves the caller's hook
            // and culture as they were.
            core.Estimates.BeforeNew = beforeNew;
            Thread.CurrentThread.CurrentCulture = previousCulture;
        }
    }

    /// <summary>
    /// Fixed seed: Uid draws from this generator, so the same sequence of calls yields the same ids
    /// on every build.
    /// </summary>
    private readonly Random rnd = new(1117);

    // ---- dates and small helpers -------------------------------------------------------

    private DateTime D(int days) => T.AddDays(days);

    private static string Iso(DateTime d) => d.ToString("yyyy-MM-dd", IC);

    private static string Mdy(DateTime d) => d.ToString("MM/dd/yyyy", IC);

    /// <summary>
    /// Converts to UTC before printing a literal Z. A date of local or unspecified kind is treated
    /// as local time by ToUniversalTime, so the printed hour shifts by the machine's UTC offset.
    /// </summary>
    private static string Stamp(DateTime d) => d.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", IC);

    /// <summary>
    /// Rounds to cents with halves going away from zero. 2.345 becomes 2.35 and -2.345 becomes
    /// -2.35, where the default to-even rounding would give 2.34.
    /// </summary>
    private static decimal R2(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Keeps only d's date and adds the hour and minute. At(d, 14, 30) is 2:30 PM on that day, and
    /// any time already on d is dropped.
    /// </summary>
    private static DateTime At(DateTime d, int h, int m = 0) => d.Date.AddHours(h).AddMinutes(m);

    /// <summary>
    /// Rolls Saturday or Sunday forward to Monday; a weekday comes back unchanged.
    /// </summary>
    private static DateTime Work(DateTime d)
    {
        while (d.DayOfWeek == DayOfWeek.Sunday || d.DayOfWeek == DayOfWeek.Saturday)
            d = d.AddDays(1);
        return d;
    }

    /// <summary>
    /// Rolls Saturday or Sunday back to the Friday before.
    /// </summary>
    private static DateTime WorkBack(DateTime d)
    {
        while (d.DayOfWeek == DayOfWeek.Sunday || d.DayOfWeek == DayOfWeek.Saturday)
            d = d.AddDays(-1);
        return d;
    }

    /// <summary>
    /// Moves n weekdays from d after first rolling d forward off a weekend. Friday with n = 1 steps
    /// to Saturday, which Work turns into Monday. Saturday with n = -1 first becomes Monday, then
    /// steps to Sunday, and WorkBack lands on Friday. With n = 0 only the first roll happens.
    /// </summary>
    private static DateTime AddWork(DateTime d, int n)
    {
        d = Work(d);
        int step = n < 0 ? -1 : 1;
        for (int i = 0; i < Math.Abs(n); i++)
        {
            d = d.AddDays(step);
            d = step > 0 ? Work(d) : WorkBack(d);
        }
        return d;
    }

    /// <summary>
    /// Dates before T pass through unchanged. T or later becomes the last weekday before T: with T
    /// on a Monday, T-1 is Sunday and WorkBack returns the Friday.
    /// </summary>
    private DateTime Past(DateTime d) => d >= T ? WorkBack(T.AddDays(-1)) : d;

    /// <summary>
    /// Ten characters from the 36 lowercase letters and digits. Each call uses ten draws from rnd,
    /// so adding or moving a call changes every id generated after it.
    /// </summary>
    private string Uid()
    {
        const string chars = "abcdefghijklmnopqrstuvwxyz0123456789";
        return new string(Enumerable.Range(0, 10).Select(_ => chars[rnd.Next(chars.Length)]).ToArray());
    }

    /// <summary>
    /// A string is stored as given, so already-serialized JSON such as the vendor array is not
    /// encoded twice; any other value is serialized with J. The setting is written with
    /// default(Guid?), not with a user id as MakeUser does for its keys.
    /// </summary>
    private void Set(string key, object value) =>
        core.Settings.Set(key, value as string ?? JsonSerializer.Serialize(value, J), default(Guid?));

    // ---- wipe and the demo user --------------------------------------------------------

    private void Clear()
    {
        var db = core.Db;
        db.EstimateFields.ExecuteDelete();
        db.ChangeLog.ExecuteDelete();
        db.Estimates.ExecuteDelete();
        db.PriceBook.ExecuteDelete();
        db.Outbox.ExecuteDelete();
        db.Settings.ExecuteDelete();
        db.EulaAcceptances.ExecuteDelete();
        db.Users.ExecuteDelete();
        // ExecuteDelete deletes rows in the database without loading them, so the change tracker
        // is cleared to drop any entities it still holds for those rows.
        db.ChangeTracker.Clear();
        // The user row this pointed to has just been deleted; MakeUser assigns it again.
        core.User = null;
        // A folder that cannot be removed is logged and left in place, and the build carries on.
        foreach (var dir in new[] { Path.Combine(core.Paths.Root, "Users"), JfRoot })
        {
            try
            {
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Demo: could not clear {Dir}", dir);
            }
        }
        // Only the Users folder is recreated here; Clear does not create JfRoot.
        Directory.CreateDirectory(Path.Combine(core.Paths.Root, "Users"));
    }

    /// <summary>
    /// MakeUser stores this path as the demo user's jf.root setting.
    /// </summary>
    private string JfRoot => Path.Combine(core.Paths.Root, "Job Folders");

    private void MakeUser(string? fullName)
    {
        // Splits on the first space only, so "Mary Ann Lee" gives first "Mary" and last "Ann Lee".
        // A single word keeps "Estimator" as the last name, and null or blank input gives "Demo
        // Estimator".
        var parts = (fullName ?? "").Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        var first = parts.Length != 0 ? parts[0] : "Demo";
        var last = parts.Length > 1 ? parts[1] : "Estimator";
        me = core.Users.Create(first, last, Ini, "estimator@demoflooring.example", "demo", "demo1234", Role.Admin, true);
        core.Users.AcceptEula(me.Id);
        core.User = me;
        core.Paths.UserDir(me.Username);
        // The password record holds the admin and recovery hashes, a set time 200 days before T at
        // 9:00 in sortable form, and a zero failure count. It goes straight to Settings rather
        // than through Set because it is stored under me.Id.
        var pw = new
        {
            admin = Passwords.Hash("admin123"),
            recovery = Passwords.Hash("DEMO-DEMO-DEMO"),
            set = At(D(-200), 9, 0).ToString("s", IC),
            fails = 0,
        };
        core.Settings.Set("acct.pw", JsonSerializer.Serialize(pw), me.Id);
        core.Settings.Set("jf.root", JfRoot, me.Id);
    }

    // ---- company, clients and suppliers ------------------------------------------------

    private void Company()
    {
        // Company profile and pricing defaults, all stored as strings with no user id. The license
        // expiry is 400 days after T, in MM/dd/yyyy form.
        var s = core.Settings;
        s.Set("company.name", CompanyName, default(Guid?));
        s.Set("company.street", "100 Sample Way, Suite 5", default(Guid?));
        s.Set("company.city", "Maple Grove", default(Guid?));
        s.Set("company.state", "CA", default(Guid?));
        s.Set("company.zip", "95999", default(Guid?));
        s.Set("company.phone", "(916) 555-0100", default(Guid?));
        s.Set("company.fax", "(916) 555-0101", default(Guid?));
        s.Set("company.email", "office@demoflooring.example", default(Guid?));
        s.Set("company.website", "demoflooring.example", default(Guid?));
        s.Set("company.contact", ME, default(Guid?));
        s.Set("company.title", "Estimator", default(Guid?));
        s.Set("company.license", "DEMO-000000 (sample)", default(Guid?));
        s.Set("company.licenseExpires", Mdy(D(400)), default(Guid?));
        s.Set("company.installWith", "Both", default(Guid?));
        s.Set("company.country", "US", default(Guid?));
        // The logo is embedded as a PNG data URI. If the resource is missing, LogoBytes returns no
        // bytes and the value ends right after the comma.
        s.Set("company.logo", "data:image/png;base64," + Convert.ToBase64String(LogoBytes()), default(Guid?));
        s.Set("company.logoName", "demo-flooring-company.png", default(Guid?));
        s.Set("tax.sales_pct", "8.25", default(Guid?));
        s.Set("defaults.bond_pct", "1", default(Guid?));
        s.Set("defaults.mode", "Margin", default(Guid?));
        s.Set("defaults.next_bid", "100041", default(Guid?));
    }

    private static byte[] LogoBytes()
    {
        // Returns null unless a resource has exactly this name, which is compared
        // case-sensitively.
        using var stream = typeof(DemoSeed).Assembly.GetManifestResourceStream("demo-company-logo.png");
        if (stream == null) return Array.Empty<byte>();
        using var ms = new MemoryStream();
        stream.CopyTo(ms);
        return ms.ToArray();
    }

    /// <summary>
    /// Exact, case-sensitive match. First throws InvalidOperationException when no GC has that
    /// name, so a project's Gc must be spelled exactly as it is in GCS.
    /// </summary>
    private Gc G(string name) => GCS.First(g => g.Name == name);

    private void ClientInfo()
    {
        // n counts GCs from 1, and its remainders choose the fields that vary. The 3rd and 6th GC
        // get a renewed prequalification and a bond threshold. Even positions get the bid website,
        // AIA pay apps, the other AP name and the binder note.
        int n = 0;
        foreach (var gc in GCS)
        {
            n++;
            var super = gc.Super.Split(' ');
            var contact = gc.Contact.Split(' ');
            // The first note takes the payment terms up to the first comma, so "Net 30, 10%
            // retainage" becomes "Pays net 30.".
            core.Companies.Save(new ClientCompany
            {
                Kind = "gc",
                Company = gc.Name,
                Address = gc.Address,
                City = gc.City,
                Phone = gc.Phone,
                Website = gc.Domain,
                PaymentTerms = gc.Terms,
                Prequalified = n % 3 == 0 ? $"Yes · renewed {D(-120):MM/yyyy}" : "Yes",
                BidInvites = n % 2 == 0 ? "Bid invite website (sample)" : "Email from the estimating team",
                BillingAp = "ap@" + gc.Domain,
                Bonding = n % 3 == 0 ? "Bond over $250,000" : "No",
                PayApp = n % 2 == 0 ? "AIA G702/G703 by the 25th" : "Their own form by the 20th",
                Contacts = new List<CompanyContact>
                {
                    new()
                    {
                        // The email is the first initial plus the surname. Both Contact and Super
                        // need at least two space-separated words, or index 1 throws. Apostrophes
                        // are stripped from the contact's surname, so a surname written O'Dell
                        // gives odell; the superintendent's surname is used as written.
                        Name = gc.Contact, Title = gc.Title, Office = gc.Phone, Mobile = gc.Mobile,
                        Email = $"{contact[0].ToLowerInvariant()[0]}{contact[1].ToLowerInvariant().Replace("'", "")}@{gc.Domain}",
                        Main = true,
                    },
                    new()
                    {
                        Name = gc.Super, Title = "Superintendent", Mobile = gc.SuperPhone,
                        Email = $"{super[0].ToLowerInvariant()[0]}{super[1].ToLowerInvariant()}@{gc.Domain}",
                    },
                    new()
                    {
                        Name = n % 2 == 0 ? "Melissa Tran" : "Jordan Pike", Title = "Accounts Payable",
                        Office = gc.Phone, Email = "ap@" + gc.Domain,
                    },
                },
                Notes = new List<string>
                {
                    "Good GC to work for. Pays " + gc.Terms.Split(',')[0].ToLowerInvariant() + ".",
                    n % 2 == 0
                        ? "Wants 2 copies of the closeout binder and attic stock labeled by room."
                        : "Send the bid a day early; they level bids the day before.",
                },
            }, ME);
        }

        // These two arrays are indexed by position in ARCH and hold five entries each, so ARCH may
        // list at most five names.
        var archCities = new[] { "Maple Grove", "Oak Hollow", "Riverbend", "Pinecrest", "Lakemont" };
        var archPeople = new[] { "Hannah Brooks", "Owen Pratt", "Lena Ortiz", "Miles Carter", "Grace Kim" };
        foreach (var (name, i) in ARCH.Select((a, i) => (a, i)))
        {
            // The website is the first word of the name in lowercase followed by arch.example. The
            // zip is 9599 plus the index, so 95990 for the first, and phones run from (916)
            // 555-0160 upward.
            var site = name.Split(' ')[0].ToLowerInvariant() + "arch.example";
            core.Companies.Save(new ClientCompany
            {
                Kind = "other",
                Type = "Architect",
                Company = name,
                Address = $"{200 + i * 75} Drafting Row",
                City = archCities[i] + ", CA 9599" + i,
                Phone = $"(916) 555-01{60 + i}",
                Website = site,
                Contacts = new List<CompanyContact>
                {
                    new() { Name = archPeople[i], Title = "Project Architect", Email = "projects@" + site, Main = true },
                },
            }, ME);
        }

        var owners = new[]
        {
            "Maple Grove Unified School District (sample)", "Riverbend Health Partners (sample)",
            "Lakemont Property Group (sample)",
        };
        var facilities = new[] { "Paul Whitman", "Rita Gomez", "Sam Holt" };
        // Owners are paired with facilities contacts by index. Phones run from (916) 555-0170 to
        // 0172, and emails from facilities1 to facilities3 at owner.example.
        foreach (var (name, i) in owners.Select((o, i) => (o, i)))
        {
            core.Companies.Save(new ClientCompany
            {
                Kind = "other",
                Type = "Owner / Property Mgr",
                Company = name,
                City = "Maple Grove, CA 95999",
                Phone = $"(916) 555-017{i}",
                Contacts = new List<CompanyContact>
                {
                    new() { Name = facilities[i], Title = "Facilities Manager", Email = $"facilities{i + 1}@owner.example", Main = true },
                },
            }, ME);
        }
    }

    /// <summary>
    /// Builds every vendor into one JSON array and stores it whole under ord.vendors. Each entry
    /// takes an id from Uid, so the ids depend on how far rnd has advanced when this step runs.
    /// </summary>
    private void Vendors()
    {
        var list = new JsonArray();
        int n = 0;
        foreach (var v in VENDORS)
        {
            n++;
            var letters = new string(v.Name.ToLowerInvariant().Where(char.IsLetter).ToArray());
            // The domain is the name's lowercase letters cut to at most 14. A name with 15 letters
            // loses its last letter, and shorter names are kept whole.
            var domain = letters.Substring(0, Math.Min(14, v.Name.Count(char.IsLetter))) + ".example";
            var rep = v.Contact.Split(' ')[0].ToLowerInvariant();
            // The first vendor is added 291 days before T, and each later one is added 9 days
            // after the one before it.
            var added = D(-300 + n * 9);
            var history = new List<object> { new { at = Mdy(added) + ", 9:15 AM", by = ME, what = "Added" } };
            // Every vendor starts with an Added entry. Approved vendors add an approval two days
            // later, and vendors on hold add a hold entry dated 40 days before T.
            if (v.Status == "Approved")
                history.Add(new { at = Mdy(added.AddDays(2)) + ", 10:40 AM", by = ME, what = "Approved" });
            if (v.Status == "On hold")
                history.Add(new { at = Mdy(D(-40)) + ", 2:10 PM", by = ME, what = "On hold: two short shipments in a row" });
            list.Add(JsonSerializer.SerializeToNode(new
            {
                id = Uid(),
                cat = v.Cat,
                name = v.Name,
                account = v.Account,
                sells = v.Sells,
                terms = v.Terms,
                lead = v.Lead,
                website = domain,
                phone = $"(916) 555-01{10 + n:00}",
                email = "orders@" + domain,
                fax = $"(916) 555-01{30 + n:00}",
                rep = v.Contact,
                repPhone = $"(916) 555-01{40 + n:00}",
                repEmail = rep + "@" + domain,
                address = $"{1000 + n * 111} Warehouse Row",
                city = v.City,
                notes = v.Status == "On hold" ? "Two short shipments in a row. Use only for emergencies."
                    : n % 3 == 0 ? "Will-call opens 6:30 AM. Ask for the contractor counter."
                    : "Free delivery over $1,500 to the job or our warehouse.",
                status = v.Status,
                statusNote = v.Status == "On hold" ? "Two short shipments in a row"
                    : v.Status == "Pending approval" ? "Credit application sent, waiting on their terms"
                    : "",
                approvedBy = v.Status == "Approved" ? ME : "",
                approvedAt = v.Status == "Approved" ? Mdy(added.AddDays(2)) + ", 10:40 AM" : "",
                addedBy = ME,
                addedAt = Mdy(added) + ", 9:15 AM",
                since = Iso(added),
                source = "Ordering",
                history,
            }, J));
        }
        Set("ord.vendors", list.ToJsonString());
    }

    // ---- documents ---------------------------------------------------------------------

    void Closeout()
    {
        // The finished job gets the whole closeout packet; the returned one gets everything
        // but the lien waiver.
        var won = built.Where(b => b.Item1.Status == "Won").ToList();
        // Collects one packet per closed job, keyed by estimate id, and is saved once under ph.cl.
        var recs = new Dictionary<string, object>();
        var pieces = new[] { "cover", "warranty", "maker", "care", "attic", "waiver" };
        var names = new Dictionary<string, string>
        {
            ["cover"] = "Closeout cover letter", ["warranty"] = "Warranty letter",
            ["maker"] = "Manufacturer warranties", ["care"] = "Care and maintenance sheets",
            ["attic"] = "Attic stock list", ["waiver"] = "Final lien waiver",
        };
        // The property pattern skips a packet when CloseoutJob returns null for that tag.
        if (CloseoutJob(won, "done") is { } done)
        {
            // Both T-40 and the send date four days later fall before T, so Past returns them
            // unchanged here.
            var doneAt = Past(T.AddDays(-40));
            CloseoutPacket(done, doneAt, pieces, "uf", Past(doneAt.AddDays(4)), names, recs);
        }
        if (CloseoutJob(won, "ret") is { } ret)
        {
            // The returned job gets every piece except the waiver, no waiver kind and no send
            // date, which CloseoutPacket records as status ready.
            CloseoutPacket(ret, Past(T.AddDays(-6)), pieces.Where(x => x != "waiver").ToArray(), "",
                default(DateTime?), names, recs);
        }
        Set("ph.cl", recs);
    }

    /// <summary>One job's closeout packet as the closeout records keep it, by job id: the pieces put
    /// together, the lien waiver's kind ("uf" = unconditional final, "" = none yet) and when it went to the GC.</summary>
    private void CloseoutPacket((Proj, EstimateDocument) job, DateTime at, string[] pieces, string kind, DateTime? sent,
        Dictionary<string, string> names, Dictionary<string, object> recs)
    {
        var (p, d) = job;
        var g = G(p.Gc);
        // Every listed part is marked done and stamped at 10:00 on at. A second packet for the
        // same estimate id replaces the first. The bid tag is CV- plus the header's bid number,
        // and the recipient is the GC's main contact with the estimate header's email.
        recs[d.Id.ToString()] = new
        {
            job = new { id = d.Id.ToString(), bidTag = "CV-" + d.Header.BidNumber, name = p.Name },
            parts = pieces.Select(k => new { kind = k, name = names[k], done = true, at = Stamp(At(at, 10)), by = ME }).ToList(),
            waiver = kind,
            to = new { name = g.Contact, email = d.Header.Email, gc = p.Gc },
            status = sent is null ? "ready" : "sent",
            sent = sent is { } s ? Iso(s) : null,
            at = Stamp(At(at, 10)), by = ME,
        };
    }

    // ---- state shared by the seeding steps ---------------------------------------------

    private readonly List<Gc> GCS = new()
    {
        new("Northwind Builders", "Dana Whitfield", "Senior Project Manager", "(916) 555-0142", "(916) 555-0187", "northwindbuilders.example", "2450 Harbor Light Way, Suite 300", "Maple Grove, CA 95999", "Net 30, 10% retainage", "Rick Alvarez", "(916) 555-0199"),
        new("Bluestone Construction", "Marcus Lee", "Project Manager", "(510) 555-0119", "(510) 555-0166", "bluestonecc.example", "1800 Copperleaf Ave, 9th Floor", "Oak Hollow, CA 95998", "Net 45, 10% retainage", "Tony Marchetti", "(510) 555-0148"),
        new("Harborview Builders", "Allison Grant", "Chief Estimator", "(916) 555-0177", "(916) 555-0122", "harborviewbuilders.example", "980 Lantern Street, Suite 1500", "Riverbend, CA 95997", "Net 30, 5% retainage", "Ben Carter", "(916) 555-0103"),
        new("Granite Peak Contractors", "Greg Holloway", "Project Executive", "(916) 555-0108", "(916) 555-0191", "granitepeak.example", "3017 Quarry Blvd, Suite 210", "Pinecrest, CA 95996", "Net 30, 10% retainage", "Luis Herrera", "(916) 555-0176"),
        new("Silver Fern Construction", "Sofia Ramirez", "Project Manager", "(916) 555-0133", "(916) 555-0158", "silverfern.example", "1150 Fernway Rd, Suite 120", "Lakemont, CA 95995", "Net 30", "Jim Dawson", "(916) 555-0185"),
        new("Cobalt Ridge Builders", "Kevin O'Brien", "Senior Estimator", "(916) 555-0164", "(916) 555-0112", "cobaltridge.example", "4120 Summit Loop, Suite 306", "Fairview Ridge, CA 95994", "Net 45, 10% retainage", "Nate Fowler", "(916) 555-0151"),
        new("Meridian General Contractors", "Priya Shah", "Project Manager", "(209) 555-0125", "(209) 555-0170", "meridiangc.example", "2201 Weathervane Lane, Suite 100", "Stonegate, CA 95993", "Net 30, 10% retainage", "Hector Ruiz", "(209) 555-0139"),
    };

    /// <summary>
    /// Entries whose paperwork is incomplete, plus one approved with an open item, pass three extra
    /// arguments: a list of item keys, a flag and a note that explains the status.
    /// </summary>
    private readonly List<SubSpec> SUBS = new()
    {
        new("Brightwater Tile & Stone", "Ceramic / porcelain tile", "Ray Medina",
            "(916) 555-0131", "brightwatertile.example", "C-54 #000101", "Approved"),
        new("LevelLine Concrete Prep", "Floor prep · moisture mitigation", "Tom Becker",
            "(916) 555-0174", "levellineprep.example", "C-8 #000102", "Approved"),
        new("Summit Sports Surfaces", "Sports flooring · rubber", "Andrea Cole",
            "(530) 555-0129", "summitsports.example", "C-15 #000103", "Approved"),
        new("Pinecrest Carpet Installers", "Carpet and resilient install crews", "Luis Navarro",
            "(916) 555-0137", "pinecrestinstall.example", "C-15 #000104", "Approved"),
        new("Riverbend Floor Care", "Clean, seal and wax · final cleaning", "Gina Patel",
            "(916) 555-0193", "riverbendcare.example", "D-12 #000105", "Approved",
            new[] { "additional" }, false, "Approved anyway: additional insured endorsement promised by next week"),
        new("Oak Hollow Hardwood", "Wood flooring", "Mike Sorensen",
            "(209) 555-0146", "oakhollowhardwood.example", "C-15 #000106", "Processing",
            new[] { "agreement", "w9" }, false, "Waiting on the signed sub agreement and W-9"),
        new("Lakemont Moisture Testing", "Moisture testing (ASTM F2170)", "Peter Quinn",
            "(916) 555-0115", "lakemonttesting.example", "C-61 #000107", "Not approved", new[] { "liability" }, true,
            "Certificate of insurance expired; asked for a new one"),
        new("Stonegate Terrazzo", "Terrazzo and polished concrete", "Elena Vasquez",
            "(209) 555-0181", "stonegateterrazzo.example", "C-35 #000108", "Approved"),
    };

    /// <summary>
    /// These fields pass results between the seeding steps of one run. Build creates a fresh
    /// DemoSeed each time, so they start empty.
    /// </summary>
    private List<Person> people = new();
    private decimal crewDay;
    private (string name, string initials, List<string> also) crewA, crewB, crewC;
    private int lateLines;
    private int priceLines;
    private int retLeft;
    private string schA = "", schB = "", schC = "", schSub = "";
    private readonly List<object> billsAll = new(), stock = new(), whLog = new(), fldLog = new();
    private readonly JsonArray schItems = new();
    private readonly List<(DateTime when, Action<string> apply)> allInv = new();
    private readonly Dictionary<string, object> phSets = new();
    private readonly Dictionary<string, object> phTrack = new();
    /// <summary>
    /// Pairs of project spec and estimate document. Closeout picks from these by the status Won.
    /// </summary>
    private readonly List<(Proj p, EstimateDocument d)> built = new();
    /// <summary>
    /// Rate keys are compared without regard to case.
    /// </summary>
    private Dictionary<string, decimal> rates = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Item descriptions written as constants so every use spells them the same way.
    /// </summary>
    private const string CT  = "Install Carpet Tile - Square - Monolithic/QT/Ashlar";
    private const string CTP = "Install Carpet Tile - Planks - Monolithic/Ashlar";
    private const string MAT = "Install Carpet Tile - Entry Mats";
    private const string LVT = "Install LVT - straight, brick/ashlar";
    private const string VCT = "Install VCT - Standard";
    private const string SVC = "Install Sheet Vinyl/Lino - Integral Flash Coved";
    private const string FC6 = "Flash Coving - Integral base @ 6\" high";
    private const string WELD = "Seam Welding - hot weld - sheet goods";
    private const string STICK = "Install Cove Stick";
    private const string CAP = "Install Cap";
    private const string RB4 = "Install 4\" Rubber Base";
    private const string RB6 = "Install 6\" Rubber Base";
    private const string TRV = "Install Transitions - vinyl";
    private const string TRM = "Install Transitions - metal";
    private const string NOSE = "Install Stair Nosing - vinyl";
    private const string BL = "Install Broadloom Carpet - 12' Roll - with PR";
    private const string BLP = "Install Broadloom Carpet & Pad";
    private const string RUB = "Install Rubber Flooring - Sheets";
    private const string RUBT = "Install Rubber Flooring - Tiles - Interlocking";
    private const string DEMO_CT = "Demo Carpet Tile";
    private const string DEMO_VCT = "Demo VCT";
    private const string WOOD = "Install Wood Flooring - straight install";
    private const string RUBW = "Seam Welding Rubber - cold welding";
    /// <summary>
    /// Left null until it is assigned, so a call before that throws a NullReferenceException.
    /// </summary>
    private Func<string, decimal?> lookup = null!;

    /// <summary>
    /// A non-empty pf always selects Valley Base &amp; Sundries. Otherwise the first brand word
    /// found in desc, matched case-sensitively, picks the vendor, so a description containing
    /// Kestrel maps to Kestrel Mills Direct. Anything unmatched falls back to Valley Base &amp;
    /// Sundries.
    /// </summary>
    private static string VendorFor(string desc, string pf) =>
        pf != "" ? "Valley Base & Sundries"
        : desc.Contains("Kestrel") ? "Kestrel Mills Direct"
        : desc.Contains("Brightloom") ? "Brightloom Carpet Supply"
        : desc.Contains("Corvane") ? "Corvane Commercial Sales"
        : desc.Contains("Tessera") ? "Tessera Rubber Co."
        : desc.Contains("Timberway") ? "Timberway Wood Supply"
        : desc.Contains("Halvard") ? "Halvard Tile Supply"
        : desc.Contains("Ridgeline") || desc.Contains("Tilecraft") ? "Ridgeline Surfaces Distribution"
        : "Valley Base & Sundries";
}

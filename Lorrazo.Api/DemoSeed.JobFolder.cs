/*
 * Seeds demo records for subcontractors, installer crews, estimate job folders and a
 * manufacturer-file library. SubsList saves each SUBS entry through core.Subs and also stores a
 * summary map under "acct.subs". Crews builds the people list and three crews, fills the crew
 * fields and crewDay, and writes several settings blobs. JobFolderFor picks which generated papers
 * a project has, based on whether it is won and how far along it is, then writes them into a
 * JobFolder directory. It records that directory and the count of current files in settings keyed
 * by the estimate id; MakerFilesDemo does the same for one shared maker library.
 */
using System.Text.Json;
using Lorrazo.Data;

namespace Lorrazo.Api;

public sealed partial class DemoSeed
{
    // -- subcontractors and credentials ---------------------------------------------------

    private void SubsList()
    {
        // Keyed by lower-cased company name, so two subs whose names differ only in case end up as
        // one entry.
        var extra = new Dictionary<string, object?>();
        // Incremented before use, so i runs from 1; it indexes the eight-entry city array at i -
        // 1, which caps SUBS at eight entries.
        int i = 0;
        foreach (var s in SUBS)
        {
            i++;
            // For i = 1, got is D(-193). Unless the COI is expired, exp is D(220 + 11i), e.g.
            // D(242) for i = 2; an expired COI lapsed at D(-12).
            string got = Mdy(D(-200 + i * 7)), exp = s.CoiExpired ? Mdy(D(-12)) : Mdy(D(220 + i * 11));
            // Despite its name this holds an email address: the contact's first word, lower-cased,
            // then "@" and the sub's domain.
            string domain = s.Contact.Split(' ')[0].ToLowerInvariant() + "@" + s.Domain;
            // The tax id is built from i: for i = 3 it is "00-00" + "03" + "1" + "9" + "3" + "0".
            // ApprovedMissing is set only for Approved subs with missing items. Each requirement
            // is checked unless missing, and liability stays unchecked when the COI is expired.
            core.Subs.Save(new SubProfile
            {
                Company = s.Company, Trade = s.Trade, Contact = s.Contact, Phone = s.Phone,
                Email = domain,
                License = s.License,
                Insurance = "GL $2M / $4M agg · Auto $1M (sample)",
                Address = $"{3300 + i * 47} Industrial Ct", City = new[] { "Maple Grove", "Oak Hollow", "Riverbend", "Pinecrest", "Lakemont", "Stonegate", "Fairview Ridge", "Maple Grove" }[i - 1] + ", CA 95999",
                Website = s.Domain,
                TaxId = $"00-00{i:00}{(i * 7) % 10}{(i * 3) % 10}{i % 10}0",
                Status = s.Status, Reasons = s.Why,
                StatusBy = ME, StatusAt = got,
                ApprovedMissing = s.Status == "Approved" && s.Missing.Length is > 0 ? s.Missing.Length : null,
                Reqs = ReqAll.Select(k => new SubReqState
                {
                    Key = k,
                    Checked = !s.Missing.Contains(k) && (!(s.CoiExpired && k == "liability")),
                    Received = s.Missing.Contains(k) ? null : got,
                    Number = k == "license" ? s.License : k == "liability" ? "2000000" : null,
                    Expires = (k == "license" || k == "workers" || k == "auto") ? Mdy(D(240 + i * 9)) : k == "liability" ? exp : null,
                }).ToList(),
                Contacts = new()
                {
                    new CompanyContact { Name = s.Contact, Title = "Owner", Mobile = s.Phone, Email = domain, Main = true },
                    new CompanyContact { Name = "Office", Title = "Office manager", Office = s.Phone, Email = "office@" + s.Domain },
                },
                Notes = new() { s.Status == "Approved" && s.Missing.Length == 0 ? "Good crew. Shows up on time and cleans up." : (s.Why ?? "") },
            });
            // This summary uses its own license number (1000 + 37i) and a Maple Grove address.
            // These can differ from the License and City saved on the profile above. legal is true
            // for every third sub.
            extra[s.Company.ToLowerInvariant()] = new
            {
                company = s.Company, license = $"{1000 + i * 37}", w9 = !s.Missing.Contains("w9"), legal = i % 3 == 0,
                coiExpiry = s.CoiExpired ? Iso(D(-12)) : Iso(D(220 + i * 11)),
                workersExpiry = Iso(D(240 + i * 9)), address = $"{3300 + i * 47} Industrial Ct, Maple Grove, CA 95999",
            };
        }
        Set("acct.subs", extra);
    }

    /// <summary>
    /// Overtime hours cost 1.5 times the rate, then the burden percent is added and R2 rounds the
    /// total. Example: rate 44, 8 regular and 2 overtime hours, burden 15 gives (352 + 132) × 1.15
    /// = 556.6.
    /// </summary>
    private decimal PersonCost(Person p, decimal regHrs, decimal ot) =>
        R2((regHrs * p.rate + ot * p.rate * 1.5m) * (1 + p.burden / 100m));

    /// <summary>The installer crews: 12 installers on three 4-man crews.</summary>
    private void Crews()
    {
        // Each tuple is (name, flag, hourly rate). Only two people get an explicit burden; the
        // rest keep whatever Person sets.
        people = new (string, bool, decimal)[]
        {
            ("Luis Ortega", true, 44), ("Danny Kim", false, 38), ("Marco Silva", false, 36),
            ("Jake Turner", false, 30), ("Ray Delgado", true, 42), ("Eddie Moreno", false, 37),
            ("Tom Nguyen", false, 34), ("Chris Bell", false, 26), ("Sam Okafor", true, 41),
            ("Leo Grant", false, 35), ("Nick Rossi", false, 33), ("Ben Park", false, 27),
        }.Select(t => { var p = new Person(t.Item1, t.Item2, t.Item3); switch (p.name) { case "Jake Turner": p.burden = 17.5m; break; case "Chris Bell": p.burden = 16.8m; break; default: break; } return p; }).ToList();

        // Crews are cut by position in people: the first four, the next four, then the rest.
        // Reordering the list changes membership, and each crew label names the person at index 0,
        // 4 or 8.
        crewA = (Uid(), "Crew A · Luis", people.Take(4).Select(x => x.name).ToList());
        crewB = (Uid(), "Crew B · Ray", people.Skip(4).Take(4).Select(x => x.name).ToList());
        crewC = (Uid(), "Crew C · Sam", people.Skip(8).Select(x => x.name).ToList());
        Set("jc.installers", new { people, crews = new[] { new { id = crewA.Item1, name = crewA.Item2, members = crewA.Item3 },
            new { id = crewB.Item1, name = crewB.Item2, members = crewB.Item3 }, new { id = crewC.Item1, name = crewC.Item2, members = crewC.Item3 } }, id = 4, until = 8, budget = 95, burden = 15 });
        Set("jc.settings", new { hubPort = 80, hubAllowed = true, clientAllowed = true,
            clientOverride = false, clientError = "", timeoutSec = 15 });

        // The schedule board uses its own ids, separate from the installer crew ids, and adds the
        // tile sub as a fourth crew.
        schA = Uid(); schB = Uid(); schC = Uid(); schSub = Uid();
        Set("sch.crews", new { crews = new object[] {
            new { id = schA, name = crewA.Item2, kind = "In-house", lead = "Luis Ortega", phone = "(916) 555-0161", color = "#2E7D32" },
            new { id = schB, name = crewB.Item2, kind = "In-house", lead = "Ray Delgado", phone = "(916) 555-0162", color = "#6A1B9A" },
            new { id = schC, name = crewC.Item2, kind = "In-house", lead = "Sam Okafor", phone = "(916) 555-0163", color = "#1565C0" },
            new { id = schSub, name = "Brightwater Tile & Stone", kind = "Sub", lead = "Ray Medina", phone = "(916) 555-0131", color = "#E65100" },
        } });
        // Crew A's straight-time day with no burden: (44 + 38 + 36 + 30) × 8 = 1184.
        crewDay = people.Take(4).Sum(p => p.rate * 8);

        Set("wh.settings", new { dockHint = true, bays = new[] { "Bay 1", "Bay 2", "Bay 3", "Bay 4" }, trucks = new[] { "Truck 1", "Truck 2" } });
        Set("fld.settings", new { checkChatter = false, requireApproval = false });
        Set("ph.settings", new { defaultCutoff = 60 });
    }

    // -- the estimate folder: every file the job puts together, filed the way the estimating
    // folder keeps them. -------------------------------------------------------------------

    private void JobFolderFor(Proj p, Lorrazo.Contracts.EstimateDocument d)
    {
        var gc = G(p.Gc);
        // The architect-facing short name is the text before the first en dash, trimmed; a name
        // with no en dash is used whole.
        string arch = p.Name.Split('–', StringSplitOptions.TrimEntries)[0];
        // The modulo wraps any Arch value onto ARCH.
        string arc = ARCH[p.Arch % ARCH.Length];
        int phIx = p.Status == "Won" ? PhaseNo(p.Phase) : -1;            // -1 = still in estimating

        // Everything the job collected, dated the way it would have come in.
        var files = new List<JfAdd>();
        // The invite is dated two days before the project was created. Its headers repeat the ones
        // Eml writes into the message itself.
        files.Add(new("Emails / Bid Invite", "Invitation to Bid - " + arch + ".eml", Eml(gc, p, Past(p.Created.AddDays(-2))),
            null, "email", $"{gc.Contact} <{Mail(gc.Contact, gc.Domain)}>", "Mark Delgado <estimating@demoflooring.example>",
            Stamp(At(Past(p.Created.AddDays(-2)), 9, 12)), $"Invitation to Bid: {p.Name} · bids due {p.Due:MM/dd}"));
        files.Add(new("Plans", "A-601 Finish Plan - " + arch + ".pdf", Plan(p, arc, Past(p.Created.AddDays(-2))), "Finish plan from the bid invite"));
        // Detailed projects get up to three spec sections, others only the first; blank entries in
        // Sections are dropped.
        foreach (var sec in p.Sections.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).Take(p.Detailed ? 3 : 1))
            files.Add(new("Specs", $"Section {sec} - {SpecTitle(sec)}.pdf", Spec(p, arc, sec)));
        // Addenda are numbered from 1; a count of zero adds none.
        for (int i = 1; i <= p.Addenda; i++)
            files.Add(new("Addendums", $"Addendum No. {i} - {arch}.pdf", Addendum(p, arc, i), $"Issued {AddendumDay(p, i):MM/dd/yyyy}"));
        // TakeoffFor may return null, and then no takeoff file is added.
        var take = TakeoffFor(p);
        if (take is not null) files.Add(new("Takeoff & seaming", take.Value.name, take.Value.data,
            "Sample takeoff: open it with Import Takeoff (or drop it on the Estimate Quote)."));

        // Filed with the won job: the papers, the change orders and the field reports made there.
        if (phIx >= 0)
        {
            // Uses the award PO when the estimate has a non-empty one. Otherwise it uses the GC
            // name's first word, upper-cased, plus 4100 + N, e.g. "-4107" for N of 7.
            string po = d.Get("bid.award.po") is { Length: > 0 } p1 ? p1 : $"{gc.Name.Split(' ')[0].ToUpperInvariant()}-{4100 + p.N}";
            if (phIx >= 1) files.Add(new("Other", $"Subcontract {po} - signed.pdf", Contract(p, gc, po),
                "Signed subcontract from the GC"));
            // Only change orders whose names start with "Change" are filed. Before phase 2,
            // accepted ones are left out, so only pricing-sent copies appear.
            foreach (var (co, i) in p.Cos.Where(c => c.Name.StartsWith("Change")).Select((c, i) => (c, i)))
                if (phIx >= 2 || co.Status != "Accepted")
                    files.Add(new("Change Orders", co.Name + " - " + (co.Status == "Accepted" ? "signed" : "pricing sent") + ".pdf", ChangeOrder(p, gc, co, po)));
            if (phIx >= 4) files.Add(new("Schedules", gc.Name.Split(' ')[0] + " 3-week look-ahead.pdf", LookAhead(p, gc)));
            // Report count is min(3, max(1, days since start / 2 + 1)), one every two workdays.
            // Ten days in gives three reports, at start + 0, 2 and 4 workdays. Dates not before T
            // are dropped, so a future start yields none.
            if (phIx >= 6)
                foreach (var day in Enumerable.Range(0, Math.Min(3, Math.Max(1, (T - p.Start).Days / 2 + 1))).Select(k => AddWork(p.Start, k * 2)).Where(dd => dd < T))
                    files.Add(new("Field reports", $"Daily report {day:MM-dd-yyyy}.pdf", Daily(p, day)));
            if (phIx == 7) files.Add(new("Other", "Punch list - " + arch + ".pdf", Punch(p, gc)));
        }

        // Write into a folder named after the bid, remember where it is and stamp the index
        // with who it belongs to.
        string bid = "DE-" + d.Header.BidNumber;
        // SafeName turns the bid number and project into a usable directory name under JfRoot.
        string dir = Path.Combine(JfRoot, JobFolder.SafeName(bid + " · " + d.Header.Project));
        Directory.CreateDirectory(dir);
        var jf = new JobFolder(dir);
        // The owner is the estimate id in "N" form, the same string used in the settings keys
        // below.
        jf.Index.Owner = d.Id.ToString("N");
        jf.Index.Bid = bid;
        jf.Index.Project = d.Header.Project;
        // AllowDup is set so every generated paper is added even if an identical one is already in
        // the folder.
        foreach (var f in files)
            jf.AddBytes(f.Data, f.Name, new JobFolder.AddOptions
            {
                Folder = f.Folder, By = ME, Note = f.Note, Kind = f.Kind, From = f.From, To = f.To,
                Sent = f.Sent, Subject = f.Subject, AllowDup = true,
            });
        // Save runs once, after all files are added.
        jf.Save();
        core.Settings.Set("jf.dir." + d.Id.ToString("N"), dir, me.Id);
        // The count covers only live files marked Current.
        core.Settings.Set("jf.count." + d.Id.ToString("N"), jf.Live.Count(f => f.Current).ToString(IC), me.Id);
    }

    /// <summary>Seed the manufacturer-file library with a handful of made-up makers, each with its
    /// warranty and, for most, a care sheet.</summary>
    private void MakerFilesDemo()
    {
        (string name, string jj, int years, string url, bool care)[] M =
        {
            ("Ridgeline Surfaces", "Ridgeline", 15, "https://www.example.com/ridgeline/warranty", true),
            ("Tessera Rubber Co.", "Tessera", 10, "https://www.example.com/tessera/warranty", true),
            ("Northbay", "Northbay", 5, "https://www.example.com/northbay/warranty", true),
            ("Timberway Wood Supply", "Timberway", 25, "https://www.example.com/timberway/warranty", true),
            ("Kestrel Mills", "Kestrel Mills, Kestrel", 15, "https://www.example.com/kestrel/warranty", false),
            ("Tilecraft", "Tilecraft", 10, "https://www.example.com/tilecraft/warranty", true),
        };
        // One fixed library folder shared by all makers, created with its own folder list.
        string dir = Path.Combine(JfRoot, "BidWise Maker files");
        Directory.CreateDirectory(dir);
        var jf = new JobFolder(dir, new[] { "Warranties", "Care sheets", "Other" });
        // Owned by the MakerLib id, which is also the key for the directory setting saved below.
        jf.Index.Owner = ApiHost.MakerLib.ToString("N");
        jf.Index.Bid = "BidWise"; jf.Index.Project = "Maker files";
        var marks = new List<object>();
        // Every maker gets a warranty; a care sheet is added only when care is true, which
        // excludes Kestrel Mills.
        foreach (var (name, jj, years, url, care) in M)
        {
            var refs = new List<object>();
            var wf = jf.AddBytes(Doc(name, "Made-up maker in BidWise Demo", "LIMITED WARRANTY",
                name + " commercial flooring", new[] {
                    $"{name} warrants its commercial flooring against manufacturing defects for {years} years from the date of installation, when installed and cared for as its instructions say.",
                    "This warranty passes to the building owner. Keep it with the building's closeout papers.",
                    "(Sample paper in LORRAZO BidWise Demo: the maker is made up.)",
                }),
                name + " warranty.pdf", new() { Folder = "Warranties", By = ME, Note = name + " · warranty", AllowDup = true });
            // refs links the maker to the stored file by its id and kind.
            refs.Add(new { id = wf.Id, kind = "warranty" });
            if (care)
            {
                var cf = jf.AddBytes(Doc(name, "Made-up maker in BidWise Demo", "CARE AND MAINTENANCE",
                    name + " commercial flooring", new[] {
                        "Daily: dust mop or vacuum, then damp mop with a neutral cleaner.",
                        "Weekly: auto-scrub with a soft pad. Never use solvents or high-pH strippers.",
                        "Use walk-off mats at every entrance and felt pads under furniture.",
                        "(Sample paper in LORRAZO BidWise Demo: the maker is made up.)",
                    }),
                    name + " care and maintenance.pdf", new() { Folder = "Care sheets", By = ME, Note = name + " · care and maintenance", AllowDup = true });
                refs.Add(new { id = cf.Id, kind = "care" });
            }
            // Ids run mk1, mk2 and so on, taken from the count before this maker is added.
            marks.Add(new { id = "mk" + (marks.Count + 1), name, jj, years, url, refs });
        }
        jf.Save();
        core.Settings.Set("jf.dir." + ApiHost.MakerLib.ToString("N"), dir, me.Id);
        Set("ph.clmk", new { marks });
    }

    /// <summary>
    /// First word of the person's name, lower-cased, at the given domain.
    /// </summary>
    private static string Mail(string person, string domain) => person.Split(' ')[0].ToLowerInvariant() + "@" + domain;

    /// <summary>
    /// Matches the exact spaced section number; any other section is titled "Flooring".
    /// </summary>
    private static string SpecTitle(string sec) => sec switch
    {
        "09 65 19" => "Resilient Tile Flooring", "09 65 13" => "Resilient Base and Accessories", "09 68 13" => "Tile Carpeting",
        "09 68 16" => "Sheet Carpeting", "09 30 00" => "Tiling", "09 65 16" => "Resilient Sheet Flooring",
        "09 64 00" => "Wood Flooring", "09 65 66" => "Resilient Athletic Flooring", _ => "Flooring",
    };

    /// <summary>An .eml: the invitation to bid. Plain text body.</summary>
    private byte[] Eml(Gc g, Proj p, DateTime sent)
    {
        // Header lines end in CRLF, as the internet message format requires.
        var sb = new System.Text.StringBuilder();
        sb.Append($"From: {g.Contact} <{Mail(g.Contact, g.Domain)}>\r\nTo: Mark Delgado <estimating@demoflooring.example>\r\n");
        // The Date header always carries a -0800 offset, whatever the date.
        sb.Append($"Subject: Invitation to Bid: {p.Name} · bids due {p.Due:MM/dd}\r\nDate: {At(sent, 9, 12):ddd, dd MMM yyyy HH:mm:ss} -0800\r\n");
        // The blank line ends the headers; everything after it is the plain-text body.
        sb.Append("MIME-Version: 1.0\r\nContent-Type: text/plain; charset=utf-8\r\n\r\n");
        sb.Append($"Hi Mark,\r\n\r\n{g.Name} is bidding {p.Name}, {p.Street}, {p.Town}, and we'd like your flooring number.\r\n\r\n");
        sb.Append($"Bids due: {p.Due:dddd, MMMM d} by 2:00 PM\r\nScope: Division 09 flooring per the finish plan A-601 and spec sections {p.Sections}.\r\n");
        sb.Append("Plans and specs are attached. Please list alternates separately and note any exclusions.\r\n\r\n");
        sb.Append($"Questions (RFIs) by {Past(p.Due.AddDays(-7)):MM/dd} to this email.\r\n\r\nThanks,\r\n{g.Contact}\r\n{g.Title}, {g.Name}\r\n{g.Phone}\r\n\r\n");
        sb.Append("(Sample email in LORRAZO BidWise Demo: the company and the people are made up.)\r\n");
        // Returned as UTF-8 bytes to match the charset declared in the headers.
        return System.Text.Encoding.UTF8.GetBytes(sb.ToString());
    }
}

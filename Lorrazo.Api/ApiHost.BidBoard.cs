/*
 * Routes Job Bid Board requests ("bb.*") and Client Info requests ("ci.*") by method name to
 * handlers that return objects for the caller to serialize, and throws UserError on an unknown
 * name. Editing arms first pass NeedBoardEdit, NeedEstimateEdit, NeedEdit or the MdBoss check
 * before they touch Board, core.Estimates, core.Subs or core.Companies. Quoting turns a card into
 * an estimate: DocFromBid fills the header from the card, BbCarryCos carries the card's change
 * orders and alternates in, and Board.Act records the quote on the bid. BbCos goes the other way,
 * reading change orders back out of saved estimates for the board list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using Lorrazo.Contracts;
using Lorrazo.Data;
using Serilog;

namespace Lorrazo.Api;

public sealed partial class ApiHost
{
    #region Sales flow — pull the board, keep GCs, push a bid out to estimating
    /// <summary>
    /// Each arm wraps its statements in a lambda that is invoked at once, so a switch expression
    /// can hold several steps and still yield one object.
    /// </summary>
    private object BidBoardCall(string method, JsonElement a) => method switch
    {
        "bb.followUps" => BidFuMine(),
        "bb.list" => ((Func<object>)(() =>
        {
            // FixSameNos runs before All reads the bids, and whatever it returns goes back to the
            // caller as taken.
            var me = BbMe;
            var taken = Board.FixSameNos(me);
            // Only the master may ask for the deleted bids too.
            var all = Board.All(me.Boss && Arg<bool>(a, "deleted"));
            // The seen mark is stored per user under "bb.seen". The bb.seen arm writes it, and
            // Notices compares it against the live bids.
            var seen = core.Settings.Get("bb.seen", Me.Id);
            // Deleted bids still go out in bids, but only live ones get a place in order, which
            // maps Id to position: live bids X then Y give {X: 0, Y: 1}.
            var live = all.Where(b => b.Deleted == null).ToList();
            return new
            {
                bids = all,
                order = live.ToDictionary(b => b.Id, b => live.IndexOf(b)),
                cos = BbCos(all),
                me = new { key = me.Key, name = me.Name, initials = me.Initials, boss = me.Boss },
                rules = Board.GetRules(),
                notices = Board.Notices(me, seen, live),
                seen,
                serverDate = Board.Today(),
                nextNo = Board.NextNo(me.Initials, BbOwnHighest()),
                statuses = BidBoard.Statuses,
                taken,
            };
        }))(),
        "bb.next" => ((Func<object>)(() =>
        {
            // Initials are cleaned before they are compared, so the same user's initials in a
            // different form still match. Initials that are not this user's start numbering from 0
            // instead of from BbOwnHighest.
            var initials = BidBoard.CleanInitials(Arg<string>(a, "initials") ?? Me.Initials);
            // Only this user's own initials continue from his highest number.
            return Board.NextNo(initials, initials == BidBoard.CleanInitials(Me.Initials) ? BbOwnHighest() : 0);
        }))(),
        "bb.seen" => ((Func<object>)(() =>
        {
            // Local time in invariant culture with no zone, in the form yyyy-MM-ddTHH:mm:ss,
            // stored under this user's id.
            core.Settings.Set("bb.seen", DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss", System.Globalization.CultureInfo.InvariantCulture), Me.Id);
            return true;
        }))(),
        "bb.check" => ((Func<object>)(() =>
        {
            // A missing bid is previewed as an empty Bid instead of failing. The blocking bid and
            // any same-job bids are cut down through BbShort.
            var bid = Arg<BidBoard.Bid>(a, "bid") ?? new BidBoard.Bid();
            var check = Board.Preview(bid);
            return new { block = check.Block == null ? null : BbShort(check.Block), sameJob = check.SameJob.Select(BbShort).ToList() };
        }))(),
        "bb.act" => ((Func<object>)(() =>
        {
            // The permission check comes first, so a limited install is refused before Board.Act
            // changes anything.
            NeedBoardEdit();
            return Board.Act(Arg<Guid>(a, "id"), S(a, "act"), BbMe, a);
        }))(),
        "bb.save" => ((Func<object>)(() =>
        {
            NeedBoardEdit();
            var bid = Arg<BidBoard.Bid>(a, "bid") ?? throw new UserError("The bid could not be read.");
            // A new bid keyed on the sales desk is marked as coming from sales.
            if (bid.Id == Guid.Empty && AppPaths.Sales)
                bid.Source = "sales";
            // Passing this user's highest number lets Save number a new bid that continues the
            // user's own series.
            var r = Board.Save(bid, BbMe, BbOwnHighest());
            return new { bid = r.Bid, sameJob = r.SameJob.Select(BbShort).ToList(), added = r.Added };
        }))(),
        "bb.files" => ((Func<object>)(() =>
        {
            NeedBoardEdit();
            // A missing list becomes empty. Only files whose Pc is null take the machine name; a
            // Pc already sent is kept.
            var list = Arg<List<BidBoard.FileRef>>(a, "files") ?? [];
            // A file brought in wears the name of the machine putting it in.
            foreach (var f in list) f.Pc ??= Environment.MachineName;
            return Board.AddFiles(Arg<Guid>(a, "id"), list, BbMe);
        }))(),
        "bb.addendum" => ((Func<object>)(() =>
        {
            NeedBoardEdit();
            return Board.AddAddendum(Arg<Guid>(a, "id"), Arg<List<string>>(a, "files") ?? [], BbMe);
        }))(),
        "bb.template" => BidBoard.Template(),
        // The LORRAZO takeoff set up in the Estimate Quote (applied), or taken back out of it (Undo).
        "bb.applied" => ((Func<object>)(() =>
        {
            NeedBoardEdit();
            // The bid is read again after MarkApplied, so the caller gets the card as stored after
            // the change.
            Board.MarkApplied(Arg<Guid>(a, "id"), Arg<bool>(a, "applied"), BbMe);
            return Board.One(Arg<Guid>(a, "id"));
        }))(),

        "bb.quote" => ((Func<object>)(() =>
        {
            // Quoting needs estimate edit rights, not board edit rights, because it builds an
            // estimate.
            NeedEstimateEdit();
            var bid = Board.One(Arg<Guid>(a, "id")) ?? throw new UserError("That bid is not on the Job Bid Board any more.");
            // The deleted state is checked before the cancelled status, so a deleted bid is
            // reported as deleted even if it is also cancelled.
            if (bid.Deleted != null || bid.Status == "Cancelled")
                throw new UserError(bid.No + " is " + (bid.Deleted != null ? "deleted" : "cancelled") + ".");
            // A bid that already has its estimate opens that one.
            if (core.Estimates.Row(bid.Id) is not null)
                return new { id = bid.Id };
            // The order is: build the document, carry the change orders, record the quote, then
            // pad. The document is returned with existing = false and is not stored by this arm.
            var doc = DocFromBid(bid);
            var cos = BbCarryCos(doc, bid);
            var h = doc.Header;
            // Act takes a JsonElement like the request arguments, so the payload is serialized and
            // parsed into one. Initials PA and BidNumber 3615 give quoteNo "PA-3615".
            Board.Act(bid.Id, "quote", BbMe,
                JsonDocument.Parse(JsonSerializer.Serialize(new { quoteId = bid.Id.ToString(), quoteNo = BidBoard.CleanInitials(Me.Initials) + "-" + h.BidNumber })).RootElement);
            AppCore.Pad(doc);
            // How many header boxes the bid filled in, for the window's summary.
            var filled = new object[] { h.Project, h.Company, h.Contact, h.Phone, h.Email, h.Location, h.City, h.Salesman, h.Initials, h.Estimator, h.BidDueDate, h.Sections, h.Architect, h.InteriorDesigner, h.Addendums, h.JobStart, h.PlanDate, h.BidNumber }
                    .Count(v => v is string s ? s.Length > 0 : v != null)
                + new[] { h.FobToJobsite, h.FurnishInstalled, h.PrevailingWage, h.PerformanceBond, h.TaxExempt, h.InHouseOrSubs }
                    .Count(v => v != "Select");
            // The document goes through LorrazoFile.ToJson and back, so the response carries the
            // same JSON shape as the saved file.
            return new { doc = JsonSerializer.Deserialize<JsonElement>(LorrazoFile.ToJson(doc)), existing = false, filled, cos };
        }))(),
        "bb.rules" => ((Func<object>)(() =>
        {
            // Only the Hub Master may replace the whole rule set; the add arms below need board
            // edit rights only.
            if (!MdBoss) throw new UserError("Only the Hub Master can change the Job Bid Board settings.");
            var rules = Arg<BidBoard.Rules>(a, "rules") ?? throw new UserError("The settings could not be read.");
            Board.SaveRules(rules);
            return Board.GetRules();
        }))(),
        "bb.addCompany" => ((Func<object>)(() =>
        {
            NeedBoardEdit();
            // Names are trimmed, and any name shorter than two characters is refused. A name that
            // matches an existing company regardless of case adds nothing, but the rules are still
            // saved and returned.
            var name = S(a, "name").Trim();
            if (name.Length < 2) throw new UserError("Type the estimating company's name.");
            var rules = Board.GetRules();
            if (!rules.Companies.Any(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase)))
                rules.Companies.Add(new BidBoard.EstCompany { Name = name, Short = BidBoard.ShortName(name), Contact = Arg<string>(a, "contact"), Email = Arg<string>(a, "email") });
            Board.SaveRules(rules);
            return rules;
        }))(),
        "bb.addSection" => ((Func<object>)(() =>
        {
            NeedBoardEdit();
            var section = S(a, "section").Trim();
            if (section.Length < 2) throw new UserError("Type the section, e.g. 09 65 66 Athletic flooring.");
            var rules = Board.GetRules();
            // Duplicates are found case-insensitively, so "09 65 66 athletic flooring" does not
            // add a second entry beside the capitalized one.
            if (!rules.Sections.Contains(section, StringComparer.OrdinalIgnoreCase))
                rules.Sections.Add(section);
            Board.SaveRules(rules);
            return rules.Sections;
        }))(),
        "bb.import" => ((Func<object>)(() =>
        {
            NeedBoardEdit();
            var rows = Arg<List<Dictionary<string, string>>>(a, "rows") ?? [];
            // Rows arrive as column-to-text dictionaries, and the two flags pass straight to
            // Import, which returns the counts and reasons.
            var r = Board.Import(rows, BbMe, Arg<bool>(a, "openOnly"), Arg<bool>(a, "skipDupes"));
            return new { added = r.Added, skipped = r.Skipped, blocked = r.Blocked, why = r.Why };
        }))(),
        // The text of a dropped PDF bid invite, read into the bid's boxes.
        "bb.readPdf" => ((Func<object>)(() =>
        {
            var token = S(a, "token");
            // The token must name a stored upload whose file (Item1) is still on disk. Item2 goes
            // on to Extract.
            if (!JfUploads.TryGetValue(token, out var upload) || !File.Exists(upload.Item1))
                throw new UserError("The PDF could not be read. Drop it again.");
            string text;
            try
            {
                text = JfText.Extract(upload.Item1, out _, upload.Item2);
            }
            catch (Exception ex) when (ex is not UserError)
            {
                Log.Warning(ex, "Reading a PDF bid invite");
                throw new UserError("This PDF could not be read. It may be a scan; type the boxes instead.");
            }
            if (string.IsNullOrWhiteSpace(text))
                throw new UserError("This PDF could not be read. It may be a scan; type the boxes instead.");
            // Text is capped at 200000 characters, and the length returned is the capped one. Form
            // feeds become newlines before parsing.
            if (text.Length > 200000)
                text = text[..200000];
            return new { fields = BidInvite.Parse(null, null, null, text.Replace('\f', '\n'), null), length = text.Length };
        }))(),
        _ => throw new UserError("Unknown Job Bid Board action."),
    };

    /// <summary>
    /// Takes the trailing digits of the suffix, ignoring trailing spaces, or else n. "-ALT2" gives
    /// "2", and "-CO" with n = 3 gives "3". A null suffix is treated as empty.
    /// </summary>
    public static string CoNo(string suffix, int n)
    {
        var m = Regex.Match(suffix ?? "", @"(\d+)\s*$");
        return m.Success ? m.Groups[1].Value : n.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The change orders and alternates of each live bid, read off the bid's own estimate file.
    /// A bid whose estimate was never opened here has none.
    /// </summary>
    Dictionary<Guid, object> BbCos(List<BidBoard.Bid> all)
    {
        // On the sales desk no estimates are read, so every bid has no entry.
        var byBid = new Dictionary<Guid, object>();
        if (AppPaths.Sales)
            return byBid;
        foreach (var b in all.Where(b => b.Deleted == null))
        {
            // Each bid is tried on its own, so an estimate that fails to load is logged and the
            // other bids still get theirs.
            try
            {
                // Row is checked before Load, so a bid with no estimate gets no entry at all
                // rather than an empty list.
                var doc = core.Estimates.Row(b.Id) is null ? null : core.Estimates.Load(b.Id);
                if (doc is not null)
                    byBid[b.Id] = EstimateStore.Cos(doc).Select(c => (object)new
                    {
                        // A suffix containing "ALT" in any case marks an alternate. The name drops
                        // a leading label such as "Change Order #3: ", leaving "Extra base".
                        kind = c.Suffix.Contains("ALT", StringComparison.OrdinalIgnoreCase) ? "Alt" : "CO",
                        no = CoNo(c.Suffix, c.N),
                        name = Regex.Replace(c.Name, @"^\s*(?:Alternate|Change Order)\s*#\s*\d+\s*:\s*", ""),
                        status = c.Status,
                        numbered = b.No + c.Suffix,
                        cost = true,
                    }).ToList();
            }
            catch (Exception ex) { Log.Warning(ex, "Board change orders of {Id}", b.Id); }
        }
        return byBid;
    }

    /// <summary>
    /// Give an estimate the change orders and alternates the bid carries, alternates first. Each is
    /// a blank sheet with one line, and the names the estimate already had are put back behind them
    /// unless a carried one took their number.
    /// </summary>
    internal static int BbCarryCos(EstimateDocument d, BidBoard.Bid b)
    {
        // A card with no change orders leaves the estimate untouched and returns 0.
        if (b.Cos.Count == 0)
            return 0;
        // The current names are copied first because ChangeOrderNames is replaced at the end.
        var kept = d.ChangeOrderNames.ToList();
        // Kinds other than "Alt" and "CO" are left out, and the return value counts only the two
        // kinds.
        var proposals = b.Cos.Where(c => c.Kind == "Alt").Concat(b.Cos.Where(c => c.Kind == "CO")).ToList();
        // A missing or repeated number of the same kind takes the first free one.
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var names = new List<string>();
        var sheets = new List<EstimateSheet>();
        var today = DateTime.Now.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        foreach (var p in proposals)
        {
            var kind = p.Kind == "CO" ? "Change Order" : "Alternate";
            // All digits in No are joined: "A-2" gives "2". Taken keys pair kind with number, such
            // as "Alt1", so an alternate and a change order may share a number. A second "1" of
            // the same kind becomes the first free number, 2.
            var digits = new string(p.No.Where(char.IsDigit).ToArray());
            if (digits.Length == 0 || taken.Contains(p.Kind + digits))
                for (var next = 1; ; next++)
                    if (!taken.Contains(p.Kind + next)) { digits = next.ToString(System.Globalization.CultureInfo.InvariantCulture); break; }
            taken.Add(p.Kind + digits);
            var full = kind + " #" + digits;
            // Gives "Alternate #2: Paint" or, with no name, "Alternate #2".
            names.Add(p.Name.Length > 0 ? full + ": " + p.Name : full);
            // Each carried sheet uses the main sheet's mode and holds one line named after the
            // proposal.
            sheets.Add(new EstimateSheet { Mode = d.Main.Mode, Lines = { new LineItem { Description = p.Name.Length > 0 ? p.Name : full + " (from the Job Bid Board)" } } });
            // n is the sheet's 1-based position, which keys its Extra entries. Only Submitted,
            // Accepted and Denied statuses are stored, while the created date is always set.
            var n = sheets.Count;
            if (p.Status is "Submitted" or "Accepted" or "Denied")
                d.Extra["co[" + n + "].status"] = p.Status;
            d.Extra["co[" + n + "].created"] = today;
        }
        foreach (var extra in kept)
        {
            // Only a bare "Kind #n" name whose number was carried is dropped; a name with text
            // after it is always kept. Kept names get blank sheets behind the carried ones,
            // replacing the sheets the estimate held before.
            var m = Regex.Match(extra, @"^(Alternate|Change Order) #(\d+)$");
            if (m.Success && taken.Contains((m.Groups[1].Value == "Alternate" ? "Alt" : "CO") + m.Groups[2].Value))
                continue;
            names.Add(extra);
            sheets.Add(new EstimateSheet { Mode = d.Main.Mode });
        }
        d.ChangeOrders = sheets;
        d.ChangeOrderNames = names;
        return proposals.Count;
    }

    /// <summary>
    /// The estimate a Job Bid Board card becomes when it is quoted: the number, the job, who is asking,
    /// the dates and the rest the board already knows. Whatever it does not hold the estimator fills in,
    /// the same as on a blank estimate.
    /// </summary>
    EstimateDocument DocFromBid(BidBoard.Bid b)
    {
        // Header boxes this method does not set keep the values NewEstimate gave them.
        var d = core.NewEstimate();
        d.Id = b.Id;                          // one id for both the card on the board and the estimate file
        var h = d.Header;
        // A card under this user's own initials gives the quote the number after the dash: PA-3615 becomes 3615.
        var his = new string(b.No.SkipWhile(c => c != '-').Skip(1).ToArray());
        if (b.Initials == BidBoard.CleanInitials(Me.Initials) && his.Length > 0)
            h.BidNumber = his;
        h.Project = b.Project;
        h.Company = b.Gc;
        h.Contact = b.Contact;
        h.Phone = b.Phone;
        h.Email = b.Email;
        h.Location = b.Location;
        h.Salesman = b.Sales;
        h.Initials = b.Initials;
        // The estimator named on the card, unless the takeoff is the company's.
        var theirs = b.Estimator;
        // The card's estimator is copied only when it is non-empty and the takeoff is not by the
        // company.
        if (theirs is { Length: > 0 } && b.TakeoffBy != "company")
            h.Estimator = theirs;
        // Only exact yyyy-MM-dd dates are used; anything else leaves the default due date.
        if (DateTime.TryParseExact(b.Due, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var due))
            h.BidDueDate = due;
        if (b.Sections.Count > 0)
            h.Sections = string.Join(", ", b.Sections);
        // The rest of the card: the details typed on it, by name.
        string? Detail(string k) => MoreValue(b.More, k);
        // A detail missing from the card gives null, so ?? keeps the header's existing value.
        h.Architect = Detail("architect") ?? h.Architect;
        h.InteriorDesigner = Detail("designer") ?? h.InteriorDesigner;
        h.Addendums = Detail("addendum") ?? h.Addendums;
        h.JobStart = Detail("start") ?? h.JobStart;
        h.City = Detail("city") ?? h.City;
        if (DateTime.TryParseExact(Detail("planDate"), "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var plan))
            h.PlanDate = plan;
        h.FobToJobsite = KnownChoice(Detail("fob"), h.FobToJobsite);
        h.PrevailingWage = KnownChoice(Detail("pw"), h.PrevailingWage);
        // "Furnish" maps to "Furnish Only", "Install" to "Install Only" and "Both" stays "Both".
        // Any other value keeps the current choice.
        h.FurnishInstalled = Detail("furnish") switch
        {
            "Both" or "Furnish" or "Install" => Detail("furnish") == "Furnish" ? "Furnish Only" : Detail("furnish") == "Install" ? "Install Only" : "Both",
            _ => h.FurnishInstalled,
        };
        h.PerformanceBond = KnownChoice(Detail("bond"), h.PerformanceBond);
        h.TaxExempt = KnownChoice(Detail("taxExempt"), h.TaxExempt);
        // The card's "In-house" spelling maps to the header's "In-House"; unknown values keep the
        // current choice.
        h.InHouseOrSubs = Detail("inhouse") switch
        {
            "In-house" => "In-House",
            "Subs" => "Subs",
            _ => h.InHouseOrSubs,
        };
        // Extra entries are written only when the card has a value. The walk-through joins date
        // and time with a space when a time exists.
        if (b.DueTime is { Length: > 0 }) d.Extra["bid.due.time"] = b.DueTime;
        if (b.Walk is { Length: > 0 }) d.Extra["bid.walkthrough"] = b.Walk + (b.WalkTime is { Length: > 0 } ? " " + b.WalkTime : "");
        if (Detail("rfiDue") is { } rd) d.Extra["bid.rfi.due"] = rd;
        d.Extra["bid.board.no"] = b.No;     // what a comeback is looked up by
        return d;
    }

    void NeedBoardEdit()
    {
        // A limited core refuses any board edit. Me is then read and discarded, so its getter runs
        // as part of the check.
        if (core.Limited) throw new UserError(LimitedMessage);
        _ = Me;
    }

    /// <summary>
    /// The signed-in user's sent, follow-up and draft estimates, with the sent date, the GC's email
    /// and the assigned estimator each one has on file.
    /// </summary>
    object BidFuMine()
    {
        var me = Me;
        // Only Sent, Follow-up and Draft estimates of this user are listed.
        var mine = core.Estimates.AllFor(me.Id)
            .Where(e => e.Status is "Sent" or "Follow-up" or "Draft").ToList();
        // The three extra fields are fetched in one call for all listed ids. An estimate with no
        // entry reads as an empty dictionary, so each field falls back to "".
        var extras = core.Estimates.Fields(mine.Select(r => r.Id), "bid.sent.date", "gc.email", "project.estimator");
        return new
        {
            name = me.FullName,
            bids = mine.Select(e => new
            {
                e.Id, e.BidNumber, Project = e.ProjectName, Gc = e.GcName, Contact = e.GcContact, e.Status, e.BidDueDate,
                SentDate = DateTime.TryParse(extras.GetValueOrDefault(e.Id, new()).GetValueOrDefault(EstimateStore.SentKey),
                    System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var sentOn) ? sentOn : (DateTime?)null,
                me = e.Amount,
                sent = extras.GetValueOrDefault(e.Id, new()).GetValueOrDefault("bid.sent.date") ?? "",
                gcEmail = extras.GetValueOrDefault(e.Id, new()).GetValueOrDefault("gc.email") ?? "",
                assigned = extras.GetValueOrDefault(e.Id, new()).GetValueOrDefault("project.estimator") ?? "",
            }).ToList(),
        };
    }

    /// <summary>
    /// Both sides are trimmed and compared ignoring case, so " Acme " matches "acme". A blank first
    /// value never matches, and a null second value fails against any non-blank first.
    /// </summary>
    static bool Same(string a, string b)
        => !string.IsNullOrWhiteSpace(a) && string.Equals(a.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Sample estimates are left out.
    /// </summary>
    List<EstimateRow> LiveEstimates()
        => core.Db.Estimates.Where(e => !e.IsSample).ToList();
    #endregion

    #region Client Info — the three company kinds, and matching a GC against what the bids say
    object ClientInfoCall(string method, JsonElement a)
    {
        // Any kind other than "sub" or "other" is treated as "gc".
        var kind = S(a, "kind") is "sub" or "other" ? S(a, "kind") : "gc";
        return method switch
        {
            "ci.list" => CiList(kind),
            "ci.get" => CiGet(kind, Arg<Guid>(a, "id")),
            "ci.save" => ((Func<object>)(() =>
            {
                NeedEdit();
                try
                {
                    if (kind == "sub")
                    {
                        var sub = Arg<SubProfile>(a, "company") ?? throw new UserError("Nothing to save.");
                        // The requirements and status already on file win over what the dialog sends.
                        var kept = core.Subs.Get(sub.Id);
                        // For a sub already on file, the stored requirements, status, reminders
                        // and requirement overrides replace whatever the dialog sent.
                        if (kept is not null)
                        {
                            sub.Reqs = kept.Reqs; sub.Status = kept.Status; sub.Reasons = kept.Reasons; sub.StatusBy = kept.StatusBy; sub.StatusAt = kept.StatusAt; sub.ApprovedMissing = kept.ApprovedMissing;
                            sub.LastReminderAt = kept.LastReminderAt; sub.LastReminderBy = kept.LastReminderBy;
                            sub.ExtraReqs = kept.ExtraReqs; sub.HiddenReqs = kept.HiddenReqs;
                        }
                        // Contacts with neither a name nor an email are dropped. If none is marked
                        // main, the first one becomes main, and its name and email become the
                        // sub's own contact and email.
                        sub.Contacts = sub.Contacts.Where(c => !string.IsNullOrWhiteSpace(c.Name) || !string.IsNullOrWhiteSpace(c.Email)).ToList();
                        if (sub.Contacts.Count > 0 && !sub.Contacts.Any(c => c.Main)) sub.Contacts[0].Main = true;
                        if (sub.Contacts.FirstOrDefault(c => c.Main) is { } m) { sub.Contact = m.Name; sub.Email = m.Email; }
                        sub.Notes = sub.Notes.Where(n => !string.IsNullOrWhiteSpace(n)).ToList();
                        core.Subs.Save(sub);
                        return CiGet(kind, sub.Id);
                    }
                    var c = Arg<ClientCompany>(a, "company") ?? throw new UserError("Nothing to save.");
                    c.Kind = kind;
                    // The incoming Block is replaced by the stored one, which is null for a new
                    // company, so saving the dialog never changes a block.
                    c.Block = core.Companies.Get(kind, c.Id)?.Block;
                    core.Companies.Save(c, Me.FullName);
                    return CiGet(kind, c.Id);
                }
                catch (ArgumentException ex) { throw new UserError(ex.Message); }
            }))(),
            "ci.delete" => ((Func<object>)(() =>
            {
                NeedEdit();
                if (kind == "sub")
                    core.Subs.Delete(Arg<Guid>(a, "id"));
                else
                    core.Companies.Delete(kind, Arg<Guid>(a, "id"));
                // After deleting, of any kind, the papers returned by Papers(null, id) are deleted
                // too.
                foreach (var paper in core.Subs.Papers(null, Arg<Guid>(a, "id")))
                    core.Subs.DeletePaper(paper.Id);
                return true;
            }))(),
            "ci.block" => ((Func<object>)(() => { NeedEdit(); return GcBlockSet(Arg<Guid>(a, "id"), a); }))(),
            "ci.blockNote" => ((Func<object>)(() => { NeedEdit(); return GcBlockNoteAdd(Arg<Guid>(a, "id"), S(a, "note")); }))(),
            "ci.unblock" => ((Func<object>)(() => { NeedEdit(); return GcUnblock(Arg<Guid>(a, "id")); }))(),
            "ci.blockCheck" => GcBlockCheck(S(a, "name")),
            "ci.export" => CiExport(kind),
            "ci.import" => ((Func<object>)(() => { NeedEdit(); return CiImport(kind); }))(),
            "ci.fromEstimates" => ((Func<object>)(() => { NeedEdit(); return kind == "sub" ? SubsFromEstimates() : CiFromEstimates(); }))(),
            _ => throw new UserError("Unknown request: " + method),
        };
    }

    /// <summary>
    /// Local date in the MM/dd/yyyy form, with invariant culture.
    /// </summary>
    static string Today() => DateTime.Now.ToString("MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Looks only among companies of kind "gc", so a sub or other company with this id is reported
    /// as gone.
    /// </summary>
    ClientCompany GcOrThrow(Guid id) => core.Companies.Get("gc", id) ?? throw new UserError("That GC is no longer in Client Info.");
    #endregion
}

using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Lorrazo.Api;

// A bid invitation usually arrives as an email, sometimes with an attached
// "Invitation to Bid" PDF. Reading someone else's paperwork without AI has
// one rule that does nearly all the work: values almost always follow a
// label. So the invariant here is:
//
//   - Label-keyed first. "Bid Date: June 8, 2026" is a fact; trust it.
//   - Looser patterns over the whole text are only the fallback.
public static class BidInvite {
    // Month alternation shared by the date forms below.
    static readonly string Month =
        "(?:jan(?:uary)?|feb(?:ruary)?|mar(?:ch)?|apr(?:il)?|may|june?|july?|aug(?:ust)?" +
        "|sep(?:t(?:ember)?)?|oct(?:ober)?|nov(?:ember)?|dec(?:ember)?)";

    // A date is as loose as people make them: "June 8, 2026", "June 8th",
    // "Monday, June 8", "Mon., Jun 8th 2026", "6/8/2026", "2026-06-08".
    static readonly string DateRe =
        "(?:(?:mon|tue|wed|thu|fri|sat|sun)[a-z]*\\.?,?\\s+)?(?:" +
        Month + "\\.?\\s+\\d{1,2}(?:st|nd|rd|th)?,?(?:\\s+\\d{4})?" +
        "|\\d{1,2}/\\d{1,2}(?:/\\d{2,4})?|\\d{4}-\\d{2}-\\d{2})";

    /// <summary>
    /// A bare number counts as a time only with am/pm, and a clock time needs a colon, so "2026" or
    /// a day number is never read as a time. "noon" is the one word form.
    /// </summary>
    static readonly string TimeRe =
        @"\d{1,2}(?::\d{2})?\s*(?:a\.?m\.?|p\.?m\.?)(?:\s*(?:[ECMP][SD]?T|local))?" +
        @"|\d{1,2}:\d{2}(?:\s*(?:[ECMP][SD]?T))?|noon";

    public sealed class Fields
    {
        public string Project { get; set; }
        public string Company { get; set; }
        public string Contact { get; set; }
        public string Phone { get; set; }
        public string Email { get; set; }
        public string Location { get; set; }
        public string City { get; set; }
        public string BidDue { get; set; }          // yyyy-MM-dd
        /// <summary>
        /// Upper-cased with dotted am/pm folded, so "2:00 p.m. est" is stored as "2:00 PM EST".
        /// </summary>
        public string BidDueTime { get; set; }
        public string Walkthrough { get; set; }
        public string RfiDue { get; set; }
        public string Sections { get; set; }
        public string Architect { get; set; }
        public string PlansLink { get; set; }
        public string ProjectNumber { get; set; }
    }

    /// <summary>
    /// Every field stays null when nothing is found. today fixes the year given to dates written
    /// without one.
    /// </summary>
    public static Fields Parse(string subject, string fromName, string fromEmail,
        string body, DateTime? today = null)
    {
        var now = today ?? DateTime.Today;
        // With CR removed, Multiline "$" and the [^\n] classes below see each line without a
        // trailing "\r".
        var text = (body ?? "").Replace("\r", "");
        var msg = new Fields();

        // The value after a label that starts a line.
        string Labeled(string labels)
        {
            // The label must open a line, after optional quote marks, bullets or dashes, and be
            // followed by ":", "-" or "–". Only the first such line in the body counts: "> Bid
            // Date: June 8" yields "June 8".
            var m = Regex.Match(text, @"^[ \t>*•-]*(?:" + labels + @")[ \t]*[:\-–][ \t]*(.+)$", RegexOptions.IgnoreCase | RegexOptions.Multiline);
            return m.Success ? Tidy(m.Groups[1].Value) : null;
        }

        // ---- Project: subject line + the project-name label. The invitation
        //      subject is the most reliable single field. "Fwd:"/"Re:" are
        //      transport noise and must not reach the project name.
        var subj = Regex.Replace(subject ?? "", @"^\s*((re|fw|fwd)\s*:\s*)+",
            "", RegexOptions.IgnoreCase).Trim();
        // The order is fixed: label, then the invitation sentence, then the subject. Each later
        // source is tried only while Project is still null.
        msg.Project = Labeled(@"project(?:\s+name)?|job(?:\s+name)?|project\s+title");
        // The subject goes after the body, so a sentence in the body wins. The capture stops at a
        // newline or quote and is at most 90 characters.
        var inv = Regex.Match(text + "\n" + subj,
            @"(?:invited you to bid on|invitation to bid(?: on| for)?|bid invitation" +
            @"(?: for)?|invites you to bid(?: on)?|request(?:ing)? (?:for )?(?:bids?|proposals?) (?:for|on))" +
            @"\s*[:\-–]?\s*[""“]?([^\n""”]{3,90})", RegexOptions.IgnoreCase);
        if (msg.Project == null && inv.Success)
            msg.Project = Tidy(Regex.Replace(inv.Groups[1].Value,
                @",\s*\d.*$|\s+(?:by|from|due|for the)\s.*$|[.!]$", "", RegexOptions.IgnoreCase));
        if (msg.Project == null && subj.Length > 0)
        {
            // "ITB: Riverside Clinic - Bids Due 6/8" loses the prefix here and the due tail on the
            // next step, leaving "Riverside Clinic".
            var p = Regex.Replace(subj,
                @"^(invitation to bid|bid invitation|bid invite|itb|rfp|rfq|" +
                @"request for (?:bid|proposal|quote)s?|invite to bid)" +
                @"\s*[:\-–]?\s*", "", RegexOptions.IgnoreCase);
            p = Regex.Replace(p,
                @"\s*[\-–|]\s*(bids?\s+due|due)\b.*$", "", RegexOptions.IgnoreCase);
            msg.Project = Tidy(p);
        }

        // ---- The inviting company.
        msg.Company = Labeled(@"general\s+contractor|gc|contractor|company|from\s+company|bidding\s+company");
        // Case-sensitive on purpose, so the name must start with a capital. The lazy match keeps
        // the name to 3–61 characters before the verb.
        var g = Regex.Match(text,
            @"^\s*([A-Z][\w&.,' -]{2,60}?)\s+(?:has\s+)?(?:invited you to bid|invites you to bid|is (?:requesting|soliciting|accepting) (?:bids|proposals))",
            RegexOptions.Multiline);
        if (msg.Company == null && g.Success) msg.Company = Tidy(g.Groups[1].Value);

        // ---- The person asking. The sender is often a relay (BuildingConnected,
        //      Procore, ...), but contact labels in the body are authoritative.
        msg.Contact = Labeled(@"contact(?:\s+name)?|estimator|project\s+manager|pm|bid\s+contact|questions?\s+to")
            ?? Tidy(fromName);
        if (msg.Contact != null)
            msg.Contact = Regex.Replace(msg.Contact, @"\s*[,(<].*$", "").Trim();
        // The address on an e-mail label wins. Otherwise the sender's address is used.
        var em = Regex.Match(Labeled(@"e-?mail") ?? "", @"[\w.+'-]+@[\w-]+(\.[\w-]+)+");
        msg.Email = em.Success ? em.Value : fromEmail;
        // A reply/notification mailbox is not a person to ask; take the first
        // real address in the body instead.
        var noreply = @"no-?reply|notifications?@|buildingconnected|procore|smartbid|" +
            @"isqft|planhub";
        if (msg.Email != null && Regex.IsMatch(msg.Email, noreply, RegexOptions.IgnoreCase))
        {
            // Email becomes null when every address in the body is a relay mailbox.
            var real = Regex.Matches(text, @"[\w.+'-]+@[\w-]+(\.[\w-]+)+").Cast<Match>()
                .Select(m => m.Value)
                .FirstOrDefault(e => !Regex.IsMatch(e, noreply, RegexOptions.IgnoreCase));
            msg.Email = real;
            // Contact is cleared only when it came from the sender name, never when a body label
            // supplied it.
            if (fromName != null && msg.Contact == Tidy(fromName) &&
                Regex.IsMatch(fromName, @"buildingconnected|procore|smartbid|planhub|isqft|no-?reply", RegexOptions.IgnoreCase))
                msg.Contact = null;   // not a person either
        }
        if (msg.Company == null && msg.Email != null && msg.Email.Contains('@'))
        {
            var host = msg.Email.Split('@')[1].Split('.')[0];
            if (!Regex.IsMatch(host, @"^(gmail|yahoo|outlook|hotmail|aol|icloud|live|msn|comcast)$",
                RegexOptions.IgnoreCase))
                msg.Company = null;
        }
        // The labeled line is searched first, else the whole body. Only the US ten-digit shape
        // matches.
        var ph = Regex.Match(Labeled(@"phone|tel|telephone|cell|mobile|office|direct") ?? text,
            @"\(?\b\d{3}\)?[\s.-]?\d{3}[\s.-]?\d{4}\b");
        if (ph.Success) msg.Phone = ph.Value;

        // ---- Where it is.
        msg.Location = Labeled(@"(?:project\s+|site\s+|job\s+)?address|project\s+location|location|job\s+site|site");
        // City needs "Name, ST 12345". It is looked for in the labeled location when there is one,
        // else in the whole body.
        var cityz = Regex.Match(msg.Location ?? text, @"([A-Z][A-Za-z .'-]{1,40}),\s*([A-Z]{2})\s+\d{5}(?:-\d{4})?");
        if (cityz.Success)
        {
            msg.City = cityz.Groups[1].Value.Trim() + ", " + cityz.Groups[2].Value;
            if (msg.Location == null)
            {
                // Pull the whole street address off the line that ends in it.
                var addr = Regex.Match(text,
                    @"\d{2,6}\s+[A-Za-z0-9 .'-]{3,60}(?:,\s*(?:suite|ste\.?|unit|#)\s*[\w-]+)?,\s*" +
                    Regex.Escape(cityz.Groups[1].Value.Trim()) + @",\s*[A-Z]{2}\s+\d{5}");
                if (addr.Success) msg.Location = Tidy(addr.Value);
            }
        }
        // With no ZIP, City comes from "street, city, ST", and Location is overwritten with just
        // the street part.
        if (!cityz.Success)
        {
            // "4450 State St, Springfield, IL" with no ZIP code.
            var m = Regex.Match(msg.Location ?? text,
                @"(\d{2,6}\s+[A-Za-z0-9 .'-]{3,40}),\s*([A-Z][A-Za-z .'-]{1,30}),\s*([A-Z]{2})\b");
            if (m.Success) { msg.City = m.Groups[2].Value.Trim() + ", " + m.Groups[3].Value; msg.Location = Tidy(m.Groups[1].Value); }
        }
        // Leaves Location as the street alone: "4450 State St, Springfield, IL 62701" becomes
        // "4450 State St" with City "Springfield, IL".
        if (msg.Location != null && cityz.Success && msg.Location.Contains(cityz.Groups[1].Value.Trim()))
            msg.Location = Tidy(Regex.Replace(msg.Location,
                @",?\s*" + Regex.Escape(cityz.Groups[1].Value.Trim()) + @",\s*[A-Z]{2}\s+\d{5}(-\d{4})?\s*$", ""));

        // ---- The dates, each by its own label.
        var due = DateAfter(text,
            @"bids?\s+(?:are\s+)?due|bid\s+due(?:\s+date)?|bid\s+date|due\s+date|" +
            @"proposals?\s+(?:are\s+)?due|submit(?:tal)?\s+(?:by|deadline)|deadline|bids?\s+close", now);
        // Bid due keeps date and time apart. Walkthrough and RFI are stored joined.
        if (due != null) { msg.BidDue = due.Value.Item1; msg.BidDueTime = due.Value.Item2; }
        var walk = DateAfter(text,
            @"pre-?\s?bid(?:\s+(?:meeting|conference|walk))?|walk[\s-]?through|" +
            @"site\s+(?:visit|walk)|job\s+walk", now);
        if (walk != null) msg.Walkthrough = Join(walk.Value);
        var rfi = DateAfter(text,
            @"rfis?\s+(?:are\s+)?due|rfi\s+deadline|questions?\s+(?:are\s+)?due|" +
            @"last\s+day\s+for\s+(?:questions|rfis)|rfi\s+cut-?off", now);
        if (rfi != null) msg.RfiDue = Join(rfi.Value);

        // ---- CSI sections: "09 68 13", "09 68 13.13", "09 6813" or "096813",
        //      kept when in division 09 or titled with a flooring word.
        var secs = Regex.Matches(text,
            @"\b(0[2-9]|[1-4]\d)\s?(\d{2})\s?(\d{2})(?:\.\d{2})?\b" +
            @"(?:\s*[-–]?\s*([A-Z][A-Za-z ,&/-]{3,40}))?")
            .Cast<Match>()
            .Where(m => m.Groups[1].Value == "09" ||
                Regex.IsMatch(m.Groups[4].Value,
                    @"floor|carpet|tile|resilient|base|wood|epoxy|terrazzo|concrete|moisture",
                    RegexOptions.IgnoreCase))
            .Select(m => $"{m.Groups[1].Value} {m.Groups[2].Value} {m.Groups[3].Value}")
            .Distinct().ToList();
        if (secs.Count > 0) msg.Sections = string.Join(", ", secs);
        msg.Architect = Labeled(@"architect(?:\s+of\s+record)?|design(?:ed)?\s+by");
        msg.ProjectNumber = Labeled(@"project\s*(?:#|no\.?|number)|job\s*(?:#|no\.?|number)|bid\s*(?:#|no\.?|number)");
        if (msg.ProjectNumber != null && msg.ProjectNumber.Length > 30) msg.ProjectNumber = null; // it was prose
        // Trailing sentence punctuation is not part of the link.
        var links = Regex.Matches(text, @"https?://[^\s<>""')\]]+").Cast<Match>()
            .Select(m => m.Value.TrimEnd('.', ',', ';')).Distinct().ToList();
        // A plan-room or file-share link wins. Otherwise take the first link that sits within 80
        // characters after "plans", "documents", "drawings" or "bid package" on the same line. The
        // result is null when neither exists.
        msg.PlansLink = links.FirstOrDefault(
            u => Regex.IsMatch(u, @"buildingconnected|procore|smartbid|isqft|planhub|pipelinesuite|bidmail|" +
                @"plans|drawings|documents|dropbox|box\.com|sharepoint|drive\.google|onedrive|egnyte|plangrid", RegexOptions.IgnoreCase)) ??
            links.FirstOrDefault(u =>
                !Regex.IsMatch(u, @"unsubscribe|privacy|terms|facebook|linkedin|twitter|instagram|mailto", RegexOptions.IgnoreCase) &&
                Regex.IsMatch(text, @"(plans|documents|drawings|bid\s+package)[^\n]{0,80}" + Regex.Escape(u), RegexOptions.IgnoreCase));

        return msg;
    }

    // The date, followed by the time when there is one.
    static string Join((string, string) d) =>
        d.Item2 == null ? d.Item1 : d.Item1 + " " + d.Item2;

    // A date (and a following time) attached to a known event label. The time
    // travels with the date only when it follows it closely — a meeting time
    // later in the walkthrough sentence must not be read as a bid deadline.
    static (string, string)? DateAfter(string text, string labels, DateTime now)
    {
        // Two shapes: label, date, then an optional time within 12 characters; or label, time,
        // then date ("by 2:00 PM on June 8"). The gaps allow no digits and no newline, so a date
        // is never taken from past another number or from the next line.
        var re = $@"(?:{labels})\b[^\n\d]{{0,30}}?(?:on\s+|by\s+|:\s*|-\s*)?(?<d>{DateRe})" +
                 $@"(?:[^\n\d]{{0,12}}?(?<t>{TimeRe}))?" +
                 $@"|(?:{labels})\b[^\n\d]{{0,20}}?(?<t2>{TimeRe})[^\n\d]{{0,12}}?(?:on\s+)?(?<d2>{DateRe})";
        var m = Regex.Match(text, re, RegexOptions.IgnoreCase);
        if (!m.Success) return null;
        var ds = m.Groups["d"].Success ? m.Groups["d"].Value : m.Groups["d2"].Value;
        var ts = m.Groups["t"].Success ? m.Groups["t"].Value :
                 m.Groups["t2"].Success ? m.Groups["t2"].Value : null;
        var d0 = ParseDate(ds, now);
        // Only the first label match is tried. If its date won't parse, the whole result is null,
        // time included.
        if (d0 == null) return null;
        var time = ts == null ? null
            : Regex.Replace(ts.Trim(), @"\s+", " ").ToUpperInvariant()
                .Replace("A.M.", "AM").Replace("P.M.", "PM").TrimEnd('.');
        return (d0.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), time);
    }

    public static DateTime? ParseDate(string s, DateTime now)
    {
        // Weekday, ordinal suffixes, periods and commas are stripped: "Mon., Jun 8th, 2026"
        // becomes "Jun 8 2026".
        var c = Regex.Replace(s, @"^(?:(?:mon|tue|wed|thu|fri|sat|sun)[a-z]*\.?,?\s+)", "", RegexOptions.IgnoreCase);
        c = Regex.Replace(c, @"(\d)(st|nd|rd|th)", "$1", RegexOptions.IgnoreCase)
            .Replace(".", "").Replace(",", "").Trim();
        var inv = CultureInfo.InvariantCulture;
        string[] full = { "MMMM d yyyy", "MMM d yyyy", "MMMM dd yyyy", "MMM dd yyyy", "M/d/yyyy", "M/d/yy",
                          "MM/dd/yyyy", "yyyy-MM-dd", "Sept d yyyy" };
        // The invariant culture abbreviates September as "Sep", so "Sept" is rewritten first.
        // Invariant culture keeps English month names on any machine.
        if (DateTime.TryParseExact(Regex.Replace(c, @"\bSept\b", "Sep"), full, inv, DateTimeStyles.AllowWhiteSpaces, out var d))
            return d;
        string[] norm = { "MMMM d", "MMM d", "M/d" };
        if (DateTime.TryParseExact(Regex.Replace(c, @"\bSept\b", "Sep"), norm, inv, DateTimeStyles.AllowWhiteSpaces, out var e))
        {
            // A yearless date takes the year from now and moves to next year when more than two
            // months past. With now = mid-November, "Jan 10" gives next year's January 10.
            var withYear = new DateTime(now.Year, e.Month, e.Day);
            // A month and day more than two months past means next year.
            if (withYear < now.AddMonths(-2)) withYear = withYear.AddYears(1);
            return withYear;
        }
        return null;
    }

    static string Tidy(string s)
    {
        if (s == null) return null;
        // Whitespace runs collapse to one space, and wrapping quotes, bullets, dashes and colons
        // are trimmed. Empty becomes null, and anything longer is cut to 120 characters.
        var t = Regex.Replace(s, @"\s+", " ").Trim().Trim('"', '“', '”', '*', '-', '–', ':', ' ');
        return t.Length == 0 ? null : (t.Length > 120 ? t.Substring(0, 120) : t);
    }
}

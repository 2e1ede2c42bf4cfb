using System.Globalization;
using System.Text;

namespace Lorrazo.Api;

/// <summary>
/// iCalendar (RFC 5545) text for "Add to calendar", for one event or for many.
///
/// An event with a time gets DTSTART and DTEND in UTC. The length is its Minutes, held
/// between 5 and 1440. An event without a time is an all-day, transparent event. When a
/// reminder is set, a VALARM fires that many minutes early. Without one there is no
/// alarm. With an organizer and attendees the file is an invitation.
/// </summary>
public static class Ics
{
    /// <param name="organizerEmail">
    /// Set together with a non-empty <paramref name="attendees"/> list, this makes the
    /// calendar an invitation: ORGANIZER, one ATTENDEE per address, METHOD:REQUEST.
    /// Otherwise the events carry no organizer or attendees, and METHOD is PUBLISH.
    /// </param>
    public static string Build(IEnumerable<Event> events, string? organizerEmail = null,
        string? organizerName = null, IEnumerable<string>? attendees = null, string calName = "BidWise Sales")
    {
        // Cap what we accept: no calendar app places that many events usefully.
        var evs = events.Where(e =>
            DateTime.TryParseExact(e.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out _) && e.Title.Trim().Length > 0).Take(5000).ToList();
        // Events with a date not in yyyy-MM-dd form or a blank title are dropped without notice.
        // Only when none are left does the caller get this error.
        if (evs.Count == 0)
            throw new UserError("There is no date to put on the calendar.");

        bool invite = organizerEmail is not null && attendees is not null && attendees.Any();
        var sb = new StringBuilder();
        Line(sb, "BEGIN:VCALENDAR");
        Line(sb, "VERSION:2.0");
        Line(sb, "PRODID:-//Sample Vendor Co//LORRAZO BidWise Sales//EN");
        Line(sb, "CALSCALE:GREGORIAN");
        Line(sb, invite ? "METHOD:REQUEST" : "METHOD:PUBLISH");
        Line(sb, "X-WR-CALNAME:" + Esc(calName));
        // One stamp is taken for the whole calendar, so every event carries the same DTSTAMP.
        var stamp = DateTime.UtcNow.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);

        foreach (var e in evs)
        {
            var day = DateTime.ParseExact(e.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture);
            Line(sb, "BEGIN:VEVENT");
            // Without a Uid a new Guid is made on each call, so exporting the same event twice
            // gives two different UIDs.
            Line(sb, "UID:" + Esc((string.IsNullOrEmpty(e.Uid) ? Guid.NewGuid().ToString() : e.Uid) + "@vendor.example"));
            Line(sb, "DTSTAMP:" + stamp);
            // Times of a full day or more fall through to the all-day form, as do unparsable ones.
            if (!string.IsNullOrEmpty(e.Time) && TimeSpan.TryParse(e.Time, CultureInfo.InvariantCulture, out var start)
                && start < TimeSpan.FromDays(1))
            {
                var st = day + start;
                // ParseExact yields an unspecified Kind, which ToUniversalTime treats as local, so
                // the time is read in this machine's zone.
                Line(sb, "DTSTART:" + st.ToUniversalTime().ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture));
                // For example, Minutes 0 gives a 5-minute event and Minutes 2000 gives one of 1440
                // minutes.
                Line(sb, "DTEND:" + st.AddMinutes(Math.Clamp(e.Minutes, 5, 24 * 60))
                    .ToUniversalTime().ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture));
            }
            else
            {
                Line(sb, "DTSTART;VALUE=DATE:" + day.ToString("yyyyMMdd", CultureInfo.InvariantCulture));
                // A date-valued DTEND is exclusive, so a one-day event ends on the following day.
                Line(sb, "DTEND;VALUE=DATE:" + day.AddDays(1).ToString("yyyyMMdd", CultureInfo.InvariantCulture));
                Line(sb, "TRANSP:TRANSPARENT"); // an all-day entry doesn't block time
            }
            Line(sb, "SUMMARY:" + Esc(e.Title.Trim()));
            if (!string.IsNullOrEmpty(e.Where)) Line(sb, "LOCATION:" + Esc(e.Where));
            // Notes are cut to 3000 characters before escaping, so the escaped text can be longer.
            if (!string.IsNullOrEmpty(e.Notes)) Line(sb, "DESCRIPTION:" + Esc(e.Notes.Length > 3000 ? e.Notes[..3000] : e.Notes));
            if (invite)
            {
                Line(sb, "ORGANIZER;CN=" + Esc(organizerName ?? organizerEmail!) + ":mailto:" + organizerEmail);
                foreach (var a in attendees!.Where(x => x.Contains('@'))
                             .Distinct(StringComparer.OrdinalIgnoreCase))
                    Line(sb, "ATTENDEE;ROLE=REQ-PARTICIPANT;PARTSTAT=NEEDS-ACTION;RSVP=TRUE:mailto:" + a.Trim());
                Line(sb, "STATUS:CONFIRMED");
                Line(sb, "SEQUENCE:0");
            }
            if (e.Remind is > 0)
            {
                Line(sb, "BEGIN:VALARM");
                Line(sb, "ACTION:DISPLAY");
                Line(sb, "DESCRIPTION:" + Esc(e.Title.Trim()));
                // For example, Remind 90 gives TRIGGER:-PT90M. Larger values stop at 40320
                // minutes, which is 28 days.
                Line(sb, $"TRIGGER:-PT{Math.Clamp(e.Remind.Value, 1, 40320)}M");
                Line(sb, "END:VALARM");
            }
            Line(sb, "END:VEVENT");
        }
        Line(sb, "END:VCALENDAR");
        return sb.ToString();
    }

    /// <summary>
    /// Backslashes go first so the escapes added afterwards are not doubled. CRLF is replaced
    /// before a lone LF so it becomes one \n, not two.
    /// </summary>
    private static string Esc(string s) => (s ?? "").Replace("\\", "\\\\")
        .Replace(";", "\\;").Replace(",", "\\,").Replace("\r\n", "\\n").Replace("\n", "\\n").Replace("\r", "");

    // RFC 5545 line folding, measured in octets, never inside a UTF-8 sequence.
    private static void Line(StringBuilder sb, string s)
    {
        const int limit = 74; // octets per line, a folded line's leading space included
        var cur = 0;
        var buf = new StringBuilder();
        foreach (var ch in s)
        {
            var b = Encoding.UTF8.GetByteCount(ch.ToString());
            // Each char is measured alone and moved whole to the next line, so its UTF-8 bytes
            // stay together.
            if (cur + b > limit)
            {
                sb.Append(buf).Append("\r\n ");
                buf.Clear();
                // The leading space of the continuation line counts as one octet.
                cur = 1;
            }
            buf.Append(ch);
            cur += b;
        }
        sb.Append(buf).Append("\r\n");
    }

    public sealed class Event
    {
        public string Uid { get; set; }
        public string Title { get; set; } = "";
        public string Date { get; set; } = "";      // yyyy-MM-dd
        public string Time { get; set; }            // HH:mm, null/"" = all-day
        public int Minutes { get; set; } = 60;      // length of a timed event
        public string Where { get; set; }
        public string Notes { get; set; }
        public int? Remind { get; set; }            // minutes before; null or absent = none
    }
}

/*
 * Supplies building blocks for seeding demo data. It defines small record shapes for general
 * contractors, vendors and subcontractor specs, factories for sub and change-order objects, a lead
 * builder and row builders for PDF tables. Lead depends on the instance fields no, stamp and
 * leads, so successive calls on one instance number the leads L-0001, L-0002 and so on and collect
 * them in one list. Grp builds on Line and Row, appending a group header row, one row per sub-item
 * and then a subtotal row, in that order.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using Lorrazo.Api;
using Lorrazo.Calc;
using Lorrazo.Contracts;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Microsoft.EntityFrameworkCore;

namespace Lorrazo.Api;

public sealed partial class DemoSeed
{
    // ---------- helpers ----------
    private sealed record Gc(string Name, string Contact, string Title, string Phone, string Mobile, string Domain, string Address, string City,
                      string Terms, string Super, string SuperPhone);
    private sealed record Vend(string Cat, string Name, string Account, string Sells, string Terms, int Lead, string Contact, string Status, string City);
    private sealed partial record SubSpec(string Company, string Trade, string Contact, string Phone, string Domain, string License, string Status,
                           string[]? Missing = null, bool CoiExpired = false, string Why = "")
    {
        /// <summary>
        /// The Missing parameter may be null, and this property turns null into an empty array so
        /// readers need no null check.
        /// </summary>
        public string[] Missing { get; init; } = Missing ?? [];
    }

    /// <summary>The first won job (by start) in that phase, or null.</summary>
    private static (Proj, EstimateDocument)? CloseoutJob(List<(Proj, EstimateDocument)> won, string phase) =>
        won.Where(b => b.Item1.Phase == phase).OrderBy(b => b.Item1.Start).Cast<(Proj, EstimateDocument)?>().FirstOrDefault();

    internal static object FullSub(string id, string name, string kind, string contact, string scope, List<string> lines) =>
        new { id, name, kind, contact, phone = "", scope, lines };

    internal static CoSpec Co(string name, string st, string what, params (string, decimal, string, string, decimal)[] lines) =>
        new CoSpec(name, st, what, lines);

    // SalesData's leads: the number of the last one, the stamp they carry and the list so far.
    private int no;
    private string stamp = "";
    private List<SalesLeads.Lead> leads = [];

    private SalesLeads.Lead Lead(string status, string temp, string source, string kind, string company, string contact, string title, string phone, string project,
        string town, string flooring, string size, decimal? value, string? next, int? nextIn, string? nextTime, string note, int ageDays)
    {
        // Created is ageDays before T at hour 10 (via At), formatted with the invariant culture;
        // for example, ageDays 30 gives a stamp thirty days before T.
        var created = At(T.AddDays(-ageDays), 10).ToString("yyyy-MM-ddTHH:mm:ss", IC);
        var email = contact.Split(' ')[0].ToLowerInvariant() + "@" + new string(company.ToLowerInvariant().Where(char.IsLetter).Take(16).ToArray()) + ".example";
        // no is pre-incremented, so the first lead is L-0001. NextDate is nextIn days after T,
        // adjusted by Work and formatted by Iso, or null when nextIn is null.
        var L = new SalesLeads.Lead
        {
            Id = Guid.NewGuid(), No = $"L-{++no:0000}", Status = status, Temp = temp, Source = source, Kind = kind, Company = company,
            Contact = contact, Title = title, Phone = phone, Email = email, Project = project, Location = town, Flooring = flooring, Size = size,
            Value = value, NextStep = next, NextDate = nextIn is { } n ? Iso(Work(T.AddDays(n))) : null, NextTime = nextTime, Notes = note,
            Created = created, Changed = stamp,
            Log = new() { new SalesLeads.LogLine { At = created, Kind = "status", Text = "Lead added · from " + source } }
        };
        // Any lead whose status is not "New" gets a second "call" entry dated max(1, ageDays / 2)
        // days before T; with integer division, ageDays 9 gives 4 days.
        if (status != "New") L.Log.Add(new SalesLeads.LogLine { At = At(T.AddDays(-Math.Max(1, ageDays / 2)), 11).ToString("yyyy-MM-ddTHH:mm:ss", IC), Kind = "call", Text = "Called " + contact.Split(' ')[0] + ": " + note });
        leads.Add(L);
        return L;
    }

    // ---------- PDF helpers ----------
    private static List<Cell> Det(Cell[] c) => c.ToList();
    private static List<Cell> Hdr(Cell[] c) => c.ToList();
    private static List<Cell> Row(Cell[] c) => c.ToList();
    /// <summary>
    /// Fills a row with "$0.00" placeholder prices at fixed fractional x positions, and qty is
    /// written into both the 0.40 and 0.51 columns. An empty unit shows "$0.00" with no "/ unit"
    /// suffix.
    /// </summary>
    private static List<Cell> Line(double x, string name, string qty, string unit) => Row(new[] { new Cell(x, name, 9, false), new Cell(0.40, qty, 9, false), new Cell(0.51, qty, 9, false), new Cell(0.617, unit == "" ? "$0.00" : "$0.00 / " + unit, 9, false), new Cell(0.741, "$0.00", 9, false), new Cell(0.852, "$0.00", 9, false), new Cell(0.962, "$0.00", 9, false) });
    private static void Grp(string name, string qty, string unit, (string, string, string)[] subs, List<List<Cell>> rows)
    {
        // Names longer than 16 characters are cut to 16, and trailing spaces are trimmed.
        var nm = name.Length > 16 ? name.Substring(0, 16).TrimEnd() : name;
        // Inserting the short name again at 0.171 gives the group header one more cell than a
        // sub-item line.
        var r = Line(0.024, nm, qty, unit); r.Insert(1, new Cell(0.171, nm, 9, false));
        rows.Add(r);
        foreach (var s in subs) rows.Add(Line(0.033, s.Item1, s.Item2, s.Item3));
        // The subtotal row carries only the last three money columns.
        rows.Add(Row(new[] { new Cell(0.024, "Subtotal", 9, false), new Cell(0.741, "$0.00", 9, false), new Cell(0.852, "$0.00", 9, false), new Cell(0.962, "$0.00", 9, false) }));
    }

}

/*
 * Declares the data shapes nested in DemoSeed: installers with pay rates, job-folder additions,
 * change orders with their markup and subcontractor lines, projects, and positioned text cells.
 * Every type holds data and carries no behaviour, apart from Person's name-based constructor and
 * Proj's derived Init.
 */
using System.Text.Json;
using ClosedXML.Excel;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using Lorrazo.Pdf;
using DocumentFormat.OpenXml.Spreadsheet;
using Microsoft.EntityFrameworkCore;
using MsgReader.Outlook;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Lorrazo.Contracts;
using Lorrazo.Data;

namespace Lorrazo.Api;

public sealed partial class DemoSeed
{
    private sealed partial record SubSpec;

    /// <summary>
    /// The secondary constructor builds the id from "p-" plus only the letters of the lowercased
    /// name, so "X Y-2" becomes "p-xy". Two names that differ only in spaces, digits or punctuation
    /// get the same id.
    /// </summary>
    private sealed record Person(string id, string name, bool lead, decimal rate, decimal burden)
    {
        /// <summary>An installer by name, lead flag and hourly rate: the id comes from the name, the burden is the crews' usual 34%.</summary>
        public Person(string name, bool lead, decimal rate)
            : this("p-" + new string(name.ToLowerInvariant().Where(char.IsLetter).ToArray()), name, lead, rate, 34m) { }

        /// <summary>
        /// Redeclaring burden with a setter keeps the positional value as its initial value but
        /// makes it mutable after construction, unlike the other positional members.
        /// </summary>
        public decimal burden { get; set; } = burden;
        public decimal prev { get; set; }
        public string level { get; set; } = "Journeyman";
        public int? appPct { get; set; }
    }

    /// <summary>
    /// Kind is "file" unless given. Note, From, To, Sent and Subject default to null, and Data may
    /// itself be null.
    /// </summary>
    private sealed record JfAdd(string Folder, string Name, byte[]? Data, string? Note = null, string Kind = "file", string? From = null, string? To = null, string? Sent = null, string? Subject = null);

    public sealed record CoSpec(string Name, string Status, string What, (string Item, decimal Qty, string Unit, string Labor, decimal Mat)[] Lines)
    {
        /// <summary>The change order's price, as the bid calculates it.</summary>
        public decimal Amount { get; init; }
        /// <summary>The day it went to the GC.</summary>
        public DateTime DateSent { get; init; }
        /// <summary>
        /// Reason starts as the What argument unless an initializer replaces it.
        /// </summary>
        public string Reason { get; init; } = What;
        public string RejectNote { get; init; } = "";
        public string Worktype { get; init; } = "Lump sum";
        public decimal? Yourmarkup { get; init; }
        /// <summary>
        /// Markups and Subs start as empty lists, so lines can be added without a null check.
        /// </summary>
        public List<CoMarkup> Markups { get; init; } = [];
        public List<CoSub> Subs { get; init; } = [];
    }

    /// <summary>A markup line on a change order (overhead, profit, bond …).</summary>
    public sealed record CoMarkup(string Name, string Type, decimal Value, decimal Amount);

    /// <summary>A subcontractor's part of a change order.</summary>
    public sealed record CoSub(string Name, bool Own, decimal Cost, decimal Markup, decimal Amount);

    /// <summary>
    /// Fields with no initializer keep their type defaults: null strings, false, 0 and
    /// DateTime.MinValue.
    /// </summary>
    public sealed class Proj
    {
        public int N;
        public string Name = "";
        public string Street = "";
        public string Town = "";
        public string Gc = "";
        public string Kit = "office";
        public string Phase;
        public string Status = "Draft";
        public string Sm = "Mark Delgado";
        /// <summary>
        /// Two specific Sm values map to their own initials. Any other value, including the
        /// default, yields "MD".
        /// </summary>
        public string Init => Sm switch { "Jenna Price" => "JP", "Tony Ruiz" => "TR", _ => "MD" };
        public string Labor = "In-House";
        public int Sf = 5000;
        public bool Detailed;
        public int Arch;
        public int Addenda;
        public bool Prevailing;
        public string Sections = "09 65 19, 09 68 13";
        public string Note;
        public decimal LostFactor = 0.95m;
        public string Lost;
        public string Winner;
        public string LostNote;
        public string Hold;
        public string Follow;
        public string SubName;
        public decimal SubAmt;
        public string Takeoff;
        public bool Full;
        public List<CoSpec> Cos = [];
        public DateTime Created;
        public DateTime Due;
        public DateTime Award;
        public string Payer = "Check";
        public int Ret = 10;
        public DateTime Start;
        public int InstallDays;
        public string Crew = "A";
        public DateTime? Closed;
        /// <summary>
        /// Null until assigned, so it must be set before it is invoked.
        /// </summary>
        public Func<string> InvJson;
        /// <summary>Marks the won job a job-prep sample is made for: "sched", "contract" or "coming".</summary>
        public string? Tag;
    }

    /// <summary>
    /// Fs defaults to 8 and B to false when omitted.
    /// </summary>
    private sealed record Cell(double X, string T, float Fs = 8f, bool B = false);
}

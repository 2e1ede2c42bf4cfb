/*
 * Holds an estimate, made of a header, a main sheet and four alternate or change-order sheets with
 * their names. It also keeps a string key/value bag for extra fields and a change log of
 * ChangeLogEntry records. Extra values go in and out through Get and Set, which treat an empty
 * value as absent. NewBlank and Sample are the two factories. Sample builds a demo document and
 * stores material-order details for some main-sheet lines as Extra keys built from each line's Id.
 */
namespace Lorrazo.Contracts;

public sealed class ChangeLogEntry
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public DateTime At { get; set; } = DateTime.Now;
    public string? Username { get; set; }
    public string? FileName { get; set; }
    public int Version { get; set; }
    public string? Summary { get; set; }
}

public sealed class EstimateDocument
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public int Version { get; set; } = 1;
    public EstimateHeader Header { get; set; } = new();
    public EstimateSheet Main { get; set; } = new();
    /// <summary>
    /// Four sheets by default, paired by index with the four entries of ChangeOrderNames; the two
    /// lists are separate properties and nothing here keeps them the same length.
    /// </summary>
    public List<EstimateSheet> ChangeOrders { get; set; } = [new(), new(), new(), new()];
    public List<string> ChangeOrderNames { get; set; } = ["Alternate #1", "Alternate #2", "Change Order #1", "Change Order #2"];
    public Dictionary<string, string> Extra { get; set; } = [];
    public List<ChangeLogEntry> ChangeLog { get; set; } = [];
    public string? CreatedBy { get; set; }
    public bool IsSample { get; set; }

    public string? Get(string key) => Extra.TryGetValue(key, out var v) ? v : null;
    public void Set(string key, string? value)
    {
        // A null or empty value deletes the key instead of storing it, so Get then returns null;
        // in Sample, passing null for arrived leaves no date_arrived entry at all.
        if (string.IsNullOrEmpty(value)) Extra.Remove(key); else Extra[key] = value;
    }

    public static EstimateDocument NewBlank(string? user = null) => new()
    {
        CreatedBy = user,
        Header = { EstimateDate = DateTime.Today },
    };

    public static EstimateDocument Sample()
    {
        var doc = new EstimateDocument
        {
            IsSample = true,
            Header = SampleEstimate.Header(),
            Main = SampleEstimate.Sheet(),
        };
        doc.Header.EstimateDate = DateTime.Today;
        // All alternates and change orders start with the Main sheet's markup.
        foreach (var co in doc.ChangeOrders)
        {
            co.TaxPct = doc.Main.TaxPct;
            co.BondPct = doc.Main.BondPct;
            co.BurdenPct = doc.Main.BurdenPct;
            co.ContingencyPct = doc.Main.ContingencyPct;
        }

        // A few materials ordered / shipped on some of the sample lines.
        void logMaterial(int row, string ordered, string actual, string vendor, string po, string dateOrdered, string expected, string? arrived)
        {
            // row is a Quote-sheet row number, and line items start at sheet row 18
            // (FieldRegistry.All puts line r at row 17 + r), so row 18 maps to Lines[0] and row 38
            // to Lines[20].
            var id = doc.Main.Lines[row - 18].Id;
            // Keys take the form ml.{line Id}.{field}, so the data stays attached to the line even
            // if its position in Lines changes.
            doc.Set($"ml.{id}.ordered_qty", ordered);
            doc.Set($"ml.{id}.actual_cost", actual);
            doc.Set($"ml.{id}.vendor", vendor);
            doc.Set($"ml.{id}.po", po);
            doc.Set($"ml.{id}.date_ordered", dateOrdered);
            doc.Set($"ml.{id}.expected", expected);
            doc.Set($"ml.{id}.date_arrived", arrived);
        }
        logMaterial(18, "1296", "25.99", "Shaw Contract", "PO-24871", "10/14/2026", "10/24/2026", null);
        logMaterial(19, "700", "22.10", "Milliken", "PO-24872", "10/14/2026", "10/22/2026", "10/20/2026 · BOL 88231");
        logMaterial(27, "660", "27.00", "Tarkett", "PO-24875", "10/16/2026", "10/30/2026", null);
        logMaterial(38, "1500", "0.82", "Johnsonite", "PO-24879", "10/16/2026", "10/21/2026", "10/21/2026 · BOL 5512");

        return doc;
    }
}

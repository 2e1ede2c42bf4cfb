/*
 * Checks the estimate calculation in both profit modes against hand-worked totals, and checks that
 * the workbook importer puts a line's gross value into the line's own field. The arithmetic test
 * derives every expected figure from the shared one-line sheet. The import test writes a temporary
 * .xlsx with ClosedXML and reads it back through WorkbookImporter.
 */
using ClosedXML.Excel;
using Lorrazo.Calc;
using Lorrazo.Contracts;
using Lorrazo.Data;
using Xunit;

namespace Lorrazo.Tests;

/// <summary>The estimate sheet's arithmetic, and a workbook takeoff read into its line fields.</summary>
public sealed class CalcTests
{
    /// <summary>100 sf at $2 material and $1 labor, 20% on each, 10% tax on material.</summary>
    private static EstimateSheet Sheet(ProfitMode mode) => new()
    {
        Mode = mode, TaxPct = 10,
        Lines = [new LineItem { Description = "Carpet", Qty = 100, MatCost = 2, MatGp = 20, LaborCost = 1, LaborGp = 20 }],
    };

    [Fact]
    public void Margin_divides_by_sell_and_markup_multiplies_cost()
    {
        var margin = Sheet(ProfitMode.Margin).Calculate();
        // Material 100 × 2 = 200 is divided by 0.80 to give 250. Labor 100 is divided the same way
        // to give 125.
        Assert.Equal(250m, margin.MatTotal);          // 200 / (1 - 0.20)
        Assert.Equal(125m, margin.LaborTotal);
        Assert.Equal(400m, margin.ProposalPrice);     // 375 + 25 tax
        // 0.2 here equals 50 profit over the 250 sell price.
        Assert.Equal(0.2m, margin.MatProfitPct);

        var markup = Sheet(ProfitMode.Markup).Calculate();
        // Each cost is multiplied by 1.20. Tax is 10% of the 240 material sell.
        Assert.Equal(240m, markup.MatTotal);          // 200 × 1.20
        Assert.Equal(120m, markup.LaborTotal);
        Assert.Equal(384m, markup.ProposalPrice);     // 360 + 24 tax
        // 0.2 here matches 40 profit over the 200 cost; over the 240 sell it would be about 0.167.
        Assert.Equal(0.2m, markup.MatProfitPct);

        // A line formula rounding to a digit count Math.Round refuses leaves that column empty.
        var rounded = Sheet(ProfitMode.Margin);
        // Normalize is given the column key, the formula text and the row number 18 that its cell
        // references use.
        rounded.Formulas = new() { ["AF"] = LineFormulas.Normalize("AF", "ROUND(AD18 + U18, -1)", 18) };
        Assert.Null(Assert.Single(rounded.Calculate().Lines).LineTotal);
    }

    [Fact]
    public void A_workbook_takeoff_puts_the_gross_column_in_its_line_field()
    {
        // CreateTempSubdirectory gives each run its own folder, so the saved file cannot collide
        // with another run's.
        var path = Path.Combine(Directory.CreateTempSubdirectory("wb-").FullName, "takeoff.xlsx");
        // The workbook is saved and disposed inside this block before the importer opens the file.
        using (var xl = new XLWorkbook())
        {
            var ws = xl.AddWorksheet("Estimate Quote");
            ws.Cell("B8").Value = "Lake School";
            ws.Cell("A18").Value = "Carpet tile";
            // E18 holds 120 beside H18's 131, so the assertion below can tell which column reached
            // CallidusGross.
            ws.Cell("E18").Value = 120;
            ws.Cell("H18").Value = 131;
            xl.SaveAs(path);
        }
        var doc = WorkbookImporter.Import(path);
        var line = Assert.Single(doc.Main.Lines);
        Assert.Equal(131m, line.CallidusGross);
        // The gross column must not also turn up among the leftover Extra keys.
        Assert.DoesNotContain(doc.Extra.Keys, k => k.Contains("gross"));
    }
}

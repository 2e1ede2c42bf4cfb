/*
 * Saves an estimate as a PDF in a temporary file, reads each page's text back with PdfPig, and
 * checks the project, title, total, table header and page numbering on the pages. Page text and
 * the expected total both have their whitespace removed, so checks can match squashed forms such
 * as PageNofM however the extraction spaces words.
 */
using Lorrazo.Calc;
using Lorrazo.Contracts;
using Lorrazo.Pdf;
using UglyToad.PdfPig;
using Xunit;

namespace Lorrazo.Tests;

/// <summary>EstimatePdf through the QuestPDF stand-in (stubs/QuestPDF), read back with PdfPig.</summary>
public class PdfTests
{
    /// <summary>
    /// Removes every whitespace character, so "Maple Court Clinic" becomes "MapleCourtClinic".
    /// </summary>
    static string Flat(string s) => string.Concat(s.Where(ch => !char.IsWhiteSpace(ch)));

    static (string[] Pages, string Total) Write(EstimateDocument doc)
    {
        // A new GUID per call keeps tests running at the same time from sharing a file, and the
        // finally deletes it even when saving or reading throws.
        var path = Path.Combine(Path.GetTempPath(), $"lorrazo-pdf-{Guid.NewGuid():N}.pdf");
        try
        {
            EstimatePdf.Save(doc, doc.Main, "Estimate Quote", "Lorrazo Test Flooring", path, "LZ");
            using var pdf = PdfDocument.Open(path);
            var pages = pdf.GetPages().Select(p => Flat(p.Text)).ToArray();
            // The format shows 1234.5 as $1,234.50 and a negative value in parentheses.
            var total = doc.Main.Calculate(null, null).ProposalPrice.ToString("$#,##0.00;($#,##0.00)");
            return (pages, Flat(total));
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void Estimate_pdf_holds_project_total_and_page_numbers()
    {
        var doc = EstimateDocument.Sample();
        doc.Header.Project = "Maple Court Clinic";

        var (pages, total) = Write(doc);

        Assert.Contains("MapleCourtClinic", pages[0]);
        Assert.Contains("ESTIMATEQUOTE", pages[0]);
        Assert.Contains(total, pages[0]);
        Assert.Contains($"Page1of{pages.Length}", pages[0]);
    }

    [Fact]
    public void Many_lines_flow_onto_more_pages_with_the_table_header_again()
    {
        var doc = EstimateDocument.Sample();
        // Eighty more lines push the table past one page, so the repeated header and the last
        // line, formatted as 079, can be checked on later pages.
        for (int i = 0; i < 80; i++)
            doc.Main.Lines.Add(new LineItem { Description = $"Extra line {i:000}", Qty = 10 + i, Units = "sf", LaborCost = 1, MatCost = 2 });

        var (pages, total) = Write(doc);

        Assert.True(pages.Length >= 2, $"{pages.Length} page(s)");
        Assert.All(pages, p => Assert.Contains("MaterialDescription", p));
        Assert.Contains("Extraline079", pages[^1]);
        Assert.Contains(total, string.Concat(pages));
        Assert.Contains($"Page{pages.Length}of{pages.Length}", pages[^1]);
    }
}

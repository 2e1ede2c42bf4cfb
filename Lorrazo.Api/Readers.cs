using System.Globalization;
using Serilog;
using System.Text;
using System.Text.RegularExpressions;
using ClosedXML.Excel;
using DocumentFormat.OpenXml.Packaging;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;
using PdfDocument = UglyToad.PdfPig.PdfDocument;

namespace Lorrazo.Api;

// --- getting the text out of files for search ----

/// <summary>
/// Pulling the readable text out of any file, once, so the search can look
/// inside documents as well as file names.
/// </summary>
public static class JfText
{
    /// <summary>
    /// A cap on the text kept from one file. PDF pages and sheet rows are checked before each one
    /// is added, so the text can run past it by up to one page or one row. Plain text is cut at
    /// exactly this length.
    /// </summary>
    const int MaxChars = 4_000_000;    // some specs run long

    /// <summary>The text of a file, and the page count where there are pages. The reader goes by the
    /// extension of <paramref name="name"/> when given (an upload's temp file has none), else of the path.</summary>
    public static string Extract(string path, out int pages, string? name = null)
    {
        pages = 0;
        // An upload's temp file has no extension, so the name decides the reader. Lower-casing
        // lets ".PDF" match.
        var ext = Path.GetExtension(name ?? path).ToLowerInvariant();
        try
        {
            switch (ext)
            {
                case ".pdf":
                    {
                        // This is PdfPig (see the alias above), not PdfSharp. Page count is set
                        // before any text is read, so if reading fails partway, pages keeps its
                        // count while the text comes back empty.
                        using var doc = PdfDocument.Open(path);
                        pages = doc.NumberOfPages;
                        var text = new StringBuilder();
                        foreach (var page in doc.GetPages())
                        {
                            if (text.Length > MaxChars) break;
                            string t;    // reading the page's own reading order, where read that way
                            // Content-order extraction can throw on some pages; the page's plain
                            // text is used instead.
                            try { t = ContentOrderTextExtractor.GetText(page); }
                            catch { t = page.Text; }
                            // A form feed after every page keeps the page breaks in the text.
                            text.Append(t).Append('\f');
                        }
                        return text.ToString();
                    }
                case ".docx":
                    // InnerText joins the text of every run with no break between paragraphs.
                    using (var doc = WordprocessingDocument.Open(path, false))
                        return doc.MainDocumentPart?.Document?.Body?.InnerText ?? "";
                case ".xlsx" or ".xlsm":
                    using (var book = new XLWorkbook(path))
                    {
                        var sb = new StringBuilder();
                        foreach (var sheet in book.Worksheets)
                            foreach (var row in sheet.RowsUsed())
                            {
                                // This break only leaves the row loop; each later sheet stops at
                                // its first row, since the length is still over.
                                if (sb.Length > MaxChars) break;
                                // Cells as displayed, with their number format, two spaces apart.
                                sb.AppendLine(string.Join("  ", row.CellsUsed().Select(c => c.GetFormattedString())));
                            }
                        return sb.ToString();
                    }
                case ".msg" or ".eml":
                    {                                  // a mail: who, what, and what was said in it
                        var mail = JfMail.Read(path);
                        // Only the attachments' names are searchable, not their contents.
                        return $"From: {mail.From}\nTo: {mail.To}\nSent: {mail.Sent}\nSubject: {mail.Subject}\n\n{mail.Body}\n\nAttachments: {string.Join(", ", mail.Attachments.Select(a => a.Name))}";
                    }
                case ".txt" or ".csv" or ".rtf" or ".htm" or ".html":
                    {
                        // RTF comes back with its markup as is.
                        var txt = File.ReadAllText(path);
                        // Cut before the HTML is turned to text, so the conversion never sees more
                        // than the cap.
                        if (txt.Length > MaxChars) txt = txt[..MaxChars];
                        return ext is ".html" or ".htm" ? JfMail.HtmlToText(txt) : txt;
                    }
            }
        }
        catch (Exception ex) { Log.Warning(ex, "Could not read {File}", path); }
        // Any other extension, and any failure (already logged), gives empty text.
        return "";
    }
}

/// <summary>
/// PDF housekeeping: which page is the start of which section, and a page
/// or two carved out into a file of its own.
/// </summary>
public static class JfPdf
{
    /// <summary>
    /// Page is PdfPig's page number, counting from 1.
    /// </summary>
    public sealed record PageHead(int Page, string Head);

    /// <summary>The first words of each page — the section number and its name,
    /// where there is one, otherwise the first line printed there.</summary>
    public static List<PageHead> Heads(string path)
    {
        var heads = new List<PageHead>();
        using var doc = PdfDocument.Open(path);

        foreach (var page in doc.GetPages())
        {                                 // reading the page the way it reads, not left-to-right
            string text;
            try { text = ContentOrderTextExtractor.GetText(page); }
            catch { text = page.Text; }

            // "SECTION 03 11 13   STRUCTURAL STEEL FRAMING" is a start when it is spelled that way.
            var sec = Regex.Match(text, @"SECTION\s+(\d{2}\s?\d{2}\s?\d{2}(\.\d+)?)[^\n]{0,60}",
                RegexOptions.IgnoreCase);

            // otherwise the first line that says anything: what the page is about.
            var first = text.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 2) ?? "";

            // Runs of spaces and line breaks fold to one space: "SECTION 03  11 13" becomes
            // "SECTION 03 11 13".
            var head = sec.Success ? Regex.Replace(sec.Value, @"\s+", " ").Trim() : first;
            // Over 90 characters is cut and marked with "…". A page with no line longer than 2
            // characters gets an empty head.
            heads.Add(new PageHead(page.Number, head.Length > 90 ? head[..90] + "…" : head));
        }
        return heads;
    }

    /// <summary>How many pages a PDF has.</summary>
    public static int PageCount(string path)
    {
        // Opened with PdfSharp in Import mode, the same way Extract and Join open their sources.
        using var doc = PdfReader.Open(path, PdfDocumentOpenMode.Import);
        return doc.PageCount;
    }

    /// <summary>"1-3, 7, 120-145" into a sorted list of page numbers.</summary>
    public static List<int> Ranges(string text, int count)
    {
        var pages = new List<int>();
        // Spaces around a dash go first, so "1 - 3" stays one part when spaces split the text
        // below.
        text = Regex.Replace(text, @"\s*([-–])\s*", "$1");
        foreach (var part in text.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var m = Regex.Match(part.Trim(), @"^(\d+)(\s*[-–]\s*(\d+))?$");
            if (!m.Success)
                throw new UserError($"“{part}” is not a page or a range of pages (like 1-3, 7, 120-145).");

            int a = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
            int b = m.Groups[3].Success ? int.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture) : a;
            // A backwards range is taken forwards: "5-2" means 2 to 5.
            if (a > b) (a, b) = (b, a);
            if (a < 1 || b > count) throw new UserError($"This PDF has pages 1 to {count}.");

            // Repeats are dropped and the first mention wins. The list keeps the typed order: "7,
            // 1-3, 2" gives 7, 1, 2, 3.
            for (int i = a; i <= b; i++) if (!pages.Contains(i)) pages.Add(i);
        }
        // Reached when the text is empty or only separators.
        if (pages.Count == 0) throw new UserError("Type the pages to keep, like 1-3, 7, 120-145.");
        return pages;
    }

    /// <summary>Pulls the named pages out of a PDF into a new file.</summary>
    public static void Extract(string source, IEnumerable<int> pages, string outPath)
    {
        using var from = PdfReader.Open(source, PdfDocumentOpenMode.Import);
        using var to = new PdfSharp.Pdf.PdfDocument();
        // Page numbers count from 1. The new file follows the order given.
        foreach (var n in pages) to.AddPage(from.Pages[n - 1]);
        to.Save(outPath);
    }

    /// <summary>
    /// Extensions match regardless of case.
    /// </summary>
    static readonly HashSet<string> Pictures = new(StringComparer.OrdinalIgnoreCase)
        { ".jpg", ".jpeg", ".png", ".bmp", ".gif" };

    /// <summary>Whether a file can go into a joined PDF at all.</summary>
    public static bool CanJoin(string path) =>
        Path.GetExtension(path).Equals(".pdf", StringComparison.OrdinalIgnoreCase)
        || Pictures.Contains(Path.GetExtension(path));

    /// <summary>
    /// Joins files into one PDF, in the order given. PDFs as they are;
    /// pictures as a page each. Returns what could not be included, so
    /// the person is told rather than handed a document that has quietly
    /// dropped a file.
    /// </summary>
    public static List<string> Join(IEnumerable<string> files, string outPath)
    {
        var skipped = new List<string>();
        using var outDoc = new PdfSharp.Pdf.PdfDocument();

        foreach (var file in files)
        {
            try
            {
                if (Path.GetExtension(file).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
                {
                    using var src = PdfReader.Open(file, PdfDocumentOpenMode.Import);
                    for (int i = 0; i < src.PageCount; i++) outDoc.AddPage(src.Pages[i]);
                }
                else if (Pictures.Contains(Path.GetExtension(file)))
                {
                    var page = outDoc.AddPage();
                    using var img = XImage.FromFile(file);
                    // Sizes in points, 1/72 inch.
                    var w = img.PointWidth; var h = img.PointHeight;

                    // the page turns to the picture, so a wide picture is not squashed
                    page.Orientation = w > h ? PdfSharp.PageOrientation.Landscape
                                                : PdfSharp.PageOrientation.Portrait;
                    // A 36-point margin is half an inch on each side.
                    double pw = page.Width.Point, ph = page.Height.Point, m = 36;
                    // The picture is scaled by whichever side is tighter, up or down. A 1200 × 900
                    // picture on a 792 × 612 page: min(720/1200, 540/900) = 0.6, so it is drawn at
                    // 720 × 540.
                    var fit = Math.Min((pw - 2 * m) / w, (ph - 2 * m) / h);

                    using var gfx = XGraphics.FromPdfPage(page);
                    // The picture is centred on both axes.
                    gfx.DrawImage(img, (pw - w * fit) / 2, (ph - h * fit) / 2, w * fit, h * fit);
                }
                else skipped.Add(Path.GetFileName(file));
            }
            catch (Exception ex) when (ex is not UserError)
            {
                Log.Warning(ex, "Could not join {File}", file);
                skipped.Add(Path.GetFileName(file));
            }
        }

        // Only when nothing at all went in. Partial results are saved, with the skipped names
        // returned.
        if (outDoc.PageCount == 0)
            throw new UserError("None of these files could be made into a PDF (only PDFs and photos can be joined).");

        outDoc.Save(outPath);
        return skipped;
    }
}

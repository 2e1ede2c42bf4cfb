// Stand-in for QuestPDF (not served by NuGet here), drawn with PDFsharp 6.2.4; written from Lorrazo's callers.
// Text: spans with their own style over the page's default style, wrapped at spaces (long words at
// characters), split across pages by lines. Also the colour parser and the font resolver.
using System.Globalization;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.WPFonts;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace QuestPDF.Elements;

/// <summary>
/// Lays out text spans, each with its own font and colour over the context's default style, into
/// lines that wrap after spaces and break a word too wide for a line at characters, caching the
/// lines for one width, page, page total and style. Measure and Draw both walk the lines from the
/// first not yet drawn and stop at the first that does not fit the height, but only Draw moves that
/// mark on, so a block continues on the next page until Reset starts it over. Colors reads #RGB,
/// #RRGGBB or #AARRGGBB, and Fonts caches one XFont per family, size and weight and, as fallback
/// resolver, serves the bundled Segoe WP faces for any family.
/// </summary>
internal sealed class TextBlock : El
{
    public const int Plain = 0, PageNumber = 1, PageCount = 2;
    readonly List<(string Text, int Kind, TextSpanDescriptor Style)> spans = [];
    int at; // first line not yet drawn
    (float W, int Page, int Total, TextStyle? Style) key;
    List<Line>? cache;

    sealed class Line
    {
        public readonly List<(string Text, XFont Font, XBrush Brush)> Runs = [];
        public float W, H, Ascent;
    }

    public TextSpanDescriptor Add(string text, int kind)
    {
        var d = new TextSpanDescriptor();
        spans.Add((text ?? "", kind, d));
        return d;
    }

    public override Sz Measure(Ctx c, float w, float h) => Run(c, 0, 0, w, h, false);
    public override void Draw(Ctx c, float x, float y, float w, float h) => Run(c, x, y, w, h, true);
    public override void Reset() => at = 0;

    Sz Run(Ctx c, float x, float y, float w, float h, bool draw)
    {
        var lines = Lines(c, w);
        if (at >= lines.Count) return Sz.Empty;
        float used = 0, wide = 0;
        int i = at;
        for (; i < lines.Count && used + lines[i].H <= h + Eps; i++)
        {
            var line = lines[i];
            if (draw && c.G != null)
            {
                float lx = x;
                foreach (var (text, font, brush) in line.Runs)
                {
                    c.G.DrawString(text, font, brush, lx, y + used + line.Ascent, XStringFormats.BaseLineLeft);
                    lx += (float)c.M.MeasureString(text, font).Width;
                }
            }
            used += line.H;
            wide = Math.Max(wide, line.W);
        }
        if (i == at) return Sz.Wrap;
        if (draw) at = i;
        return new(wide, used, i >= lines.Count ? Fit.Full : Fit.Partial);
    }

    List<Line> Lines(Ctx c, float w)
    {
        if (cache != null && key == (w, c.Page, c.Total, c.Style)) return cache;
        var lines = new List<Line>();
        var cur = new Line();
        var font = Fonts.Get(c.Style.Families, c.Style.Size ?? 12, c.Style.IsBold ?? false);

        void Finish()
        {
            // trailing spaces hang past the edge: they take no width
            if (cur.Runs.Count > 0)
            {
                var (t, f, b) = cur.Runs[^1];
                cur.W -= Width(c, t, f) - Width(c, t.TrimEnd(), f);
            }
            if (cur.H == 0) Size(cur, font);
            lines.Add(cur);
            cur = new Line();
        }

        foreach (var (text, kind, d) in spans)
        {
            var s = d.S;
            font = Fonts.Get(s.Families ?? c.Style.Families, s.Size ?? c.Style.Size ?? 12, s.IsBold ?? c.Style.IsBold ?? false);
            var brush = new XSolidBrush(Colors.Parse(s.Color ?? c.Style.Color) ?? XColors.Black);
            var value = kind switch
            {
                PageNumber => c.Page.ToString(CultureInfo.InvariantCulture),
                PageCount => Math.Max(c.Total, c.Page).ToString(CultureInfo.InvariantCulture),
                _ => text,
            };
            foreach (var word in Words(value))
            {
                if (word == "\n") { Finish(); continue; }
                float ww = Width(c, word, font);
                if (cur.Runs.Count > 0 && cur.W + Width(c, word.TrimEnd(), font) > w + Eps)
                {
                    Finish();
                    if (word.Trim().Length == 0) continue;
                }
                if (ww > w + Eps && cur.Runs.Count == 0) // a word wider than the line: break it at characters
                {
                    var rest = word;
                    while (rest.Length > 0 && Width(c, rest.TrimEnd(), font) > w + Eps)
                    {
                        int n = 1;
                        while (n < rest.Length && Width(c, rest[..(n + 1)], font) <= w + Eps) n++;
                        Put(cur, rest[..n], font, brush, Width(c, rest[..n], font));
                        Finish();
                        rest = rest[n..];
                    }
                    if (rest.Length > 0) Put(cur, rest, font, brush, Width(c, rest, font));
                    continue;
                }
                Put(cur, word, font, brush, ww);
            }
        }
        if (cur.Runs.Count > 0 || lines.Count == 0) Finish();
        key = (w, c.Page, c.Total, c.Style);
        return cache = lines;
    }

    static void Put(Line line, string text, XFont font, XBrush brush, float width)
    {
        if (line.Runs.Count > 0 && line.Runs[^1].Font == font && line.Runs[^1].Brush is XSolidBrush a
            && brush is XSolidBrush b && a.Color == b.Color)
            line.Runs[^1] = (line.Runs[^1].Text + text, font, a);
        else
            line.Runs.Add((text, font, brush));
        line.W += width;
        Size(line, font);
    }

    static void Size(Line line, XFont font)
    {
        var style = font.Bold ? XFontStyleEx.Bold : XFontStyleEx.Regular;
        float ascent = (float)(font.Size * font.FontFamily.GetCellAscent(style) / font.FontFamily.GetEmHeight(style));
        float descent = (float)(font.Size * font.FontFamily.GetCellDescent(style) / font.FontFamily.GetEmHeight(style));
        line.Ascent = Math.Max(line.Ascent, ascent);
        line.H = Math.Max(line.H, Math.Max((float)font.GetHeight(), ascent + descent));
    }

    static float Width(Ctx c, string text, XFont font) => text.Length == 0 ? 0 : (float)c.M.MeasureString(text, font).Width;

    /// <summary>Words each with the spaces after them, and "\n" for each line break.</summary>
    static IEnumerable<string> Words(string text)
    {
        int start = 0;
        for (int i = 0; i < text.Length; i++)
        {
            if (text[i] == '\n')
            {
                if (i > start) yield return text[start..i].TrimEnd('\r');
                yield return "\n";
                start = i + 1;
            }
            else if (text[i] == ' ' && (i + 1 == text.Length || text[i + 1] != ' '))
            {
                yield return text[start..(i + 1)];
                start = i + 1;
            }
        }
        if (start < text.Length) yield return text[start..];
    }
}

internal static class Colors
{
    /// <summary>#RGB, #RRGGBB or #AARRGGBB; anything else (a bad colour, "none") is null, never an error.</summary>
    public static XColor? Parse(string? value)
    {
        var s = value?.Trim().TrimStart('#') ?? "";
        if (s.Length == 3) s = string.Concat(s.Select(ch => $"{ch}{ch}"));
        if (s.Length == 6) s = "FF" + s;
        if (s.Length != 8 || !uint.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var v)) return null;
        return XColor.FromArgb((int)(v >> 24), (int)(v >> 16 & 255), (int)(v >> 8 & 255), (int)(v & 255));
    }
}

/// <summary>Fonts: any family name PDFsharp cannot find on the machine (on Linux: all of them) falls back
/// to Segoe WP, which ships inside the PDFsharp package (PdfSharp.WPFonts), so no system font is needed.</summary>
internal sealed class Fonts : IFontResolver
{
    static readonly object Gate = new();
    static readonly Dictionary<(string, float, bool), XFont> Made = [];

    public static void Ensure()
    {
        lock (Gate) GlobalFontSettings.FallbackFontResolver ??= new Fonts();
    }

    public static XFont Get(string[]? families, float size, bool bold)
    {
        var family = families?.FirstOrDefault(f => !string.IsNullOrWhiteSpace(f)) ?? "Segoe UI";
        lock (Gate)
        {
            if (!Made.TryGetValue((family, size, bold), out var font))
                Made[(family, size, bold)] = font = new XFont(family, size, bold ? XFontStyleEx.Bold : XFontStyleEx.Regular,
                    new XPdfFontOptions(PdfSharp.Pdf.PdfFontEncoding.Unicode)); // any character, not just WinAnsi
            return font;
        }
    }

    public FontResolverInfo? ResolveTypeface(string familyName, bool bold, bool italic)
        => new(bold ? "SegoeWP-Bold" : "SegoeWP", false, italic);

    public byte[]? GetFont(string faceName) => faceName == "SegoeWP-Bold" ? FontDataHelper.SegoeWPBold : FontDataHelper.SegoeWP;
}

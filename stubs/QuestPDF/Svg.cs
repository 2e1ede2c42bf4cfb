// Stand-in for QuestPDF (not served by NuGet here), drawn with PDFsharp 6.2.4; written from Lorrazo's callers.
// The SVG subset the demo plan (DemoSeed.PlanSvg) uses: <svg viewBox>, <rect x y width height>, <g> and
// <path d> with M H V A (absolute and relative); fill, stroke and stroke-width, inherited from <g>.
// The drawing keeps its proportions and is fitted into the space given.
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using PdfSharp.Drawing;

namespace QuestPDF.Elements;

internal sealed class SvgImage : El
{
    readonly List<(List<XGraphicsPath> Paths, XColor? Fill, XColor? Stroke, double Width)> shapes = [];
    readonly double vx, vy, vw = 100, vh = 100;

    public SvgImage(string svg)
    {
        var root = XElement.Parse(svg);
        var box = Numbers((string?)root.Attribute("viewBox") ?? "");
        if (box.Count == 4 && box[2] > 0 && box[3] > 0) (vx, vy, vw, vh) = (box[0], box[1], box[2], box[3]);
        Walk(root, "#000000", "none", 1);
    }

    void Walk(XElement e, string fill, string stroke, double width)
    {
        fill = (string?)e.Attribute("fill") ?? fill;
        stroke = (string?)e.Attribute("stroke") ?? stroke;
        width = Num((string?)e.Attribute("stroke-width")) ?? width;
        List<XGraphicsPath>? paths = null;
        // Only rect and path elements produce shapes in this stub; circles, lines, polygons, text
        // and any other element draw nothing, though their children are still walked. QuestPDF, by
        // contrast, renders SVG through Skia's SVG support.
        switch (e.Name.LocalName)
        {
            case "rect":
                paths = [new XGraphicsPath()];
                paths[0].AddRectangle(Num((string?)e.Attribute("x")) ?? 0, Num((string?)e.Attribute("y")) ?? 0,
                    Num((string?)e.Attribute("width")) ?? 0, Num((string?)e.Attribute("height")) ?? 0);
                break;
            case "path":
                paths = Path((string?)e.Attribute("d") ?? "");
                break;
        }
        if (paths != null) shapes.Add((paths, Colors.Parse(fill), Colors.Parse(stroke), width));
        foreach (var child in e.Elements()) Walk(child, fill, stroke, width);
    }

    static double? Num(string? s)
        => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : null;

    static List<double> Numbers(string s) => Regex.Matches(s, @"[-+]?(?:\d+\.?\d*|\.\d+)(?:[eE][-+]?\d+)?")
        .Select(m => double.Parse(m.Value, CultureInfo.InvariantCulture)).ToList();

    /// <summary>One PDFsharp path per subpath (each M starts a new one, so subpaths are never joined).</summary>
    static List<XGraphicsPath> Path(string d)
    {
        var paths = new List<XGraphicsPath>();
        var path = new XGraphicsPath();
        var tokens = Regex.Matches(d, @"[MmHhVvAa]|[-+]?(?:\d+\.?\d*|\.\d+)(?:[eE][-+]?\d+)?").Select(m => m.Value).ToList();
        XPoint p = new(0, 0);
        char cmd = 'M';
        int i = 0;
        double Next() => i < tokens.Count && !char.IsLetter(tokens[i][0]) ? double.Parse(tokens[i++], CultureInfo.InvariantCulture) : 0;
        while (i < tokens.Count)
        {
            int before = i;
            if (char.IsLetter(tokens[i][0])) cmd = tokens[i++][0];
            bool rel = char.IsLower(cmd);
            double ox = rel ? p.X : 0, oy = rel ? p.Y : 0;
            // Only M, H, V and A, in either case, are handled in this stub. Letters such as L, C
            // or Z are not even tokenised, so the numbers after them are read as more arguments of
            // the previous command. QuestPDF's own SVG rendering draws full path data.
            switch (char.ToUpperInvariant(cmd))
            {
                case 'M':
                    paths.Add(path = new XGraphicsPath());
                    p = new XPoint(ox + Next(), oy + Next());
                    break;
                case 'H': { var q = new XPoint(ox + Next(), p.Y); path.AddLine(p, q); p = q; break; }
                case 'V': { var q = new XPoint(p.X, oy + Next()); path.AddLine(p, q); p = q; break; }
                case 'A':
                {
                    double rx = Next(), ry = Next(), rot = Next(), large = Next(), sweep = Next();
                    var q = new XPoint(ox + Next(), oy + Next());
                    path.AddArc(p, q, new XSize(Math.Abs(rx), Math.Abs(ry)), rot, large != 0,
                        sweep != 0 ? XSweepDirection.Clockwise : XSweepDirection.Counterclockwise);
                    p = q;
                    break;
                }
            }
            if (i == before) i++; // never stuck on a token
        }
        return paths;
    }

    public override Sz Measure(Ctx c, float w, float h)
    {
        float fw = w >= Big / 2 ? (float)vw : w;
        return new(fw, Math.Min(h, (float)(fw * vh / vw)), Fit.Full);
    }

    public override void Draw(Ctx c, float x, float y, float w, float h)
    {
        if (c.G == null) return;
        double scale = Math.Min(w / vw, h / vh);
        var state = c.G.Save();
        c.G.TranslateTransform(x + (w - vw * scale) / 2, y);
        c.G.ScaleTransform(scale);
        c.G.TranslateTransform(-vx, -vy);
        foreach (var (paths, fill, stroke, width) in shapes)
        foreach (var path in paths)
        {
            var pen = stroke is { } s ? new XPen(s, width) : null;
            var brush = fill is { } f ? new XSolidBrush(f) : null;
            if (pen != null && brush != null) c.G.DrawPath(pen, brush, path);
            else if (brush != null) c.G.DrawPath(brush, path);
            else if (pen != null) c.G.DrawPath(pen, path);
        }
        c.G.Restore(state);
    }
}

// Stand-in for QuestPDF (not served by NuGet here), drawn with PDFsharp 6.2.4; written from Lorrazo's callers.
// The layout engine: every element measures itself in a given space (all of it fits, part of it fits and
// the rest goes on the next page, or nothing fits), then draws what fits and remembers where to go on.
using PdfSharp.Drawing;
using QuestPDF.Infrastructure;

namespace QuestPDF.Elements;

internal enum Fit { Full, Partial, Wrap }

internal readonly record struct Sz(float W, float H, Fit Fit)
{
    public static readonly Sz Wrap = new(0, 0, Fit.Wrap);
    public static readonly Sz Empty = new(0, 0, Fit.Full);
}

/// <summary>What a layout pass carries: the measuring surface, the page being drawn (null while counting).</summary>
internal sealed class Ctx
{
    public XGraphics M = null!;
    public XGraphics? G;
    public int Page, Total;
    public TextStyle Style = new();
}

internal abstract class El
{
    public const float Big = 100000f, Eps = 0.01f;
    public abstract Sz Measure(Ctx c, float w, float h);
    public abstract void Draw(Ctx c, float x, float y, float w, float h);
    public virtual void Reset() { }
}

/// <summary>An element with one child; also the plain container (page parts, column and row items).</summary>
internal class Slot : El, IContainer
{
    public El? Child;

    public static T Put<T>(IContainer at, T el) where T : El
    {
        ((Slot)at).Child = el;
        return el;
    }

    public override Sz Measure(Ctx c, float w, float h) => Child?.Measure(c, w, h) ?? Sz.Empty;
    public override void Draw(Ctx c, float x, float y, float w, float h) => Child?.Draw(c, x, y, w, h);
    public override void Reset() => Child?.Reset();
}

internal sealed class Pad(float l, float t, float r, float b) : Slot
{
    public override Sz Measure(Ctx c, float w, float h)
    {
        if (h < t + b - Eps) return Sz.Wrap;
        var s = base.Measure(c, Math.Max(0, w - l - r), h - t - b);
        return s.Fit == Fit.Wrap ? s : new(s.W + l + r, s.H + t + b, s.Fit);
    }

    public override void Draw(Ctx c, float x, float y, float w, float h)
        => base.Draw(c, x + l, y + t, Math.Max(0, w - l - r), Math.Max(0, h - t - b));
}

internal sealed class Background(string color) : Slot
{
    public override void Draw(Ctx c, float x, float y, float w, float h)
    {
        if (c.G != null && Colors.Parse(color) is { } col) c.G.DrawRectangle(new XSolidBrush(col), x, y, w, h);
        base.Draw(c, x, y, w, h);
    }
}

/// <summary>Lines along the chosen edges, drawn over the content just inside the box (so the next row's
/// background does not cover them); they take no room.</summary>
internal sealed class Border(float l, float t, float r, float b) : Slot
{
    public string Color = "#000000";

    public override void Draw(Ctx c, float x, float y, float w, float h)
    {
        base.Draw(c, x, y, w, h);
        if (c.G == null || Colors.Parse(Color) is not { } col) return;
        void Edge(float width, float x1, float y1, float x2, float y2)
        {
            if (width > 0) c.G.DrawLine(new XPen(col, width), x1, y1, x2, y2);
        }
        Edge(t, x, y + t / 2, x + w, y + t / 2);
        Edge(b, x, y + h - b / 2, x + w, y + h - b / 2);
        Edge(l, x + l / 2, y, x + l / 2, y + h);
        Edge(r, x + w - r / 2, y, x + w - r / 2, y + h);
    }
}

/// <summary>Places the child at its own size: h/v are 0 start, .5 centre, 1 end; null fills that way.</summary>
internal sealed class Align(float? ha, float? va) : Slot
{
    public override void Draw(Ctx c, float x, float y, float w, float h)
    {
        var s = base.Measure(c, w, h);
        if (s.Fit == Fit.Wrap) return;
        float cw = ha is null ? w : s.W, ch = va is null ? h : s.H;
        base.Draw(c, x + (w - cw) * (ha ?? 0), y + (h - ch) * (va ?? 0), cw, ch);
    }
}

internal sealed class Rotate(float degrees) : Slot
{
    public override void Draw(Ctx c, float x, float y, float w, float h)
    {
        if (c.G == null) { base.Draw(c, x, y, w, h); return; }
        var state = c.G.Save();
        c.G.RotateAtTransform(degrees, new XPoint(x + w / 2, y + h / 2));
        base.Draw(c, x, y, w, h);
        c.G.Restore(state);
    }
}

/// <summary>Height() and Width(): a set size, which must fit in the space given.</summary>
internal sealed class Fixed(float? fw, float? fh) : Slot
{
    public override Sz Measure(Ctx c, float w, float h)
    {
        if (fw > w + Eps || fh > h + Eps) return Sz.Wrap;
        var s = base.Measure(c, fw ?? w, fh ?? h);
        return s.Fit == Fit.Wrap ? s : new(fw ?? s.W, fh ?? s.H, s.Fit);
    }

    public override void Draw(Ctx c, float x, float y, float w, float h) => base.Draw(c, x, y, fw ?? w, fh ?? h);
}

internal sealed class Translate(float dx, float dy) : Slot
{
    public override void Draw(Ctx c, float x, float y, float w, float h) => base.Draw(c, x + dx, y + dy, w, h);
}

/// <summary>Takes no room; the child is drawn at its natural size with no limit.</summary>
internal sealed class Unconstrained : Slot
{
    public override Sz Measure(Ctx c, float w, float h) => Sz.Empty;

    public override void Draw(Ctx c, float x, float y, float w, float h)
    {
        var s = base.Measure(c, Big, Big);
        if (s.Fit != Fit.Wrap) base.Draw(c, x, y, s.W, s.H);
    }
}

/// <summary>Items one under another; flows onto the next page item by item.</summary>
internal sealed class Column : El
{
    public readonly List<Slot> Items = [];
    public float Gap;
    int at;

    public override Sz Measure(Ctx c, float w, float h) => Run(c, 0, 0, w, h, false);
    public override void Draw(Ctx c, float x, float y, float w, float h) => Run(c, x, y, w, h, true);
    public override void Reset() { at = 0; Items.ForEach(i => i.Reset()); }

    Sz Run(Ctx c, float x, float y, float w, float h, bool draw)
    {
        float used = 0, wide = 0;
        int i = at;
        for (; i < Items.Count; i++)
        {
            float gap = i > at ? Gap : 0;
            if (used + gap > h + Eps) break;
            var s = Items[i].Measure(c, w, h - used - gap);
            if (s.Fit == Fit.Wrap)
            {
                if (i == at) return Sz.Wrap;
                break;
            }
            if (draw) Items[i].Draw(c, x, y + used + gap, w, s.H);
            used += gap + s.H;
            wide = Math.Max(wide, s.W);
            if (s.Fit == Fit.Partial) break;
        }
        if (draw) at = i;
        return new(wide, used, i >= Items.Count ? Fit.Full : Fit.Partial);
    }
}

/// <summary>Items side by side: constant width, auto (content width) or an equal share of the rest.</summary>
internal sealed class Row : El
{
    public readonly List<(Slot Item, float Constant, bool Auto)> Items = [];
    bool[] done = [];

    float[] Widths(Ctx c, float w, float h)
    {
        var ws = new float[Items.Count];
        int shares = 0;
        for (int i = 0; i < Items.Count; i++)
        {
            var (item, constant, auto) = Items[i];
            if (auto) ws[i] = item.Measure(c, Big, h).W;
            else if (constant >= 0) ws[i] = constant;
            else shares++;
        }
        float share = shares == 0 ? 0 : Math.Max(0, w - ws.Sum()) / shares;
        for (int i = 0; i < Items.Count; i++)
            if (!Items[i].Auto && Items[i].Constant < 0) ws[i] = share;
        return ws;
    }

    public override Sz Measure(Ctx c, float w, float h)
    {
        if (done.Length != Items.Count) done = new bool[Items.Count];
        var ws = Widths(c, w, h);
        float high = 0;
        var fit = Fit.Full;
        for (int i = 0; i < Items.Count; i++)
        {
            if (done[i]) continue;
            var s = Items[i].Item.Measure(c, ws[i], h);
            if (s.Fit == Fit.Wrap) return Sz.Wrap;
            if (s.Fit == Fit.Partial) fit = Fit.Partial;
            high = Math.Max(high, s.H);
        }
        return new(ws.Sum(), high, fit);
    }

    public override void Draw(Ctx c, float x, float y, float w, float h)
    {
        if (Measure(c, w, h).Fit == Fit.Wrap) return;
        var ws = Widths(c, w, h);
        for (int i = 0; i < Items.Count; i++)
        {
            if (!done[i])
            {
                var s = Items[i].Item.Measure(c, ws[i], h);
                Items[i].Item.Draw(c, x, y, ws[i], h);
                done[i] = s.Fit == Fit.Full;
            }
            x += ws[i];
        }
    }

    public override void Reset() { done = new bool[Items.Count]; Items.ForEach(i => i.Item.Reset()); }
}

/// <summary>Layers drawn over one another in order; the primary one sets the size.</summary>
internal sealed class Layers : El
{
    public readonly List<Slot> All = [];
    public Slot? Primary;

    public override Sz Measure(Ctx c, float w, float h) => Primary?.Measure(c, w, h) ?? Sz.Empty;

    public override void Draw(Ctx c, float x, float y, float w, float h)
    {
        foreach (var l in All)
        {
            if (l != Primary) l.Reset(); // the other layers repeat on each page the primary one spans
            l.Draw(c, x, y, w, h);
        }
    }

    public override void Reset() => All.ForEach(l => l.Reset());
}

internal sealed class TableCell : Slot, ITableCellContainer
{
    public int Span = 1, Col;
}

/// <summary>Columns of set or relative width; cells fill rows left to right; rows never split;
/// the header rows are drawn again at the top of each page.</summary>
internal sealed class Table : El
{
    public readonly List<(float Constant, float Relative)> Columns = [];
    public readonly List<TableCell> Head = [], Body = [];
    int at;
    bool done;

    List<List<TableCell>> Rows(List<TableCell> cells)
    {
        var rows = new List<List<TableCell>>();
        int n = Math.Max(1, Columns.Count), col = n;
        foreach (var cell in cells)
        {
            int span = Math.Min(cell.Span, n);
            if (col + span > n) { rows.Add([]); col = 0; }
            cell.Col = col;
            rows[^1].Add(cell);
            col += span;
        }
        return rows;
    }

    float[] Lefts(float w)
    {
        float fixedW = Columns.Sum(k => k.Constant), shares = Columns.Sum(k => k.Relative);
        var xs = new float[Columns.Count + 1];
        for (int i = 0; i < Columns.Count; i++)
            xs[i + 1] = xs[i] + (Columns[i].Relative > 0 ? Math.Max(0, w - fixedW) * Columns[i].Relative / shares : Columns[i].Constant);
        return xs;
    }

    static float Width(TableCell cell, float[] xs) => xs[Math.Min(xs.Length - 1, cell.Col + cell.Span)] - xs[cell.Col];

    static float Height(Ctx c, List<TableCell> row, float[] xs)
    {
        float h = 0;
        foreach (var cell in row)
        {
            cell.Reset();
            h = Math.Max(h, cell.Measure(c, Width(cell, xs), Big).H);
        }
        return h;
    }

    static void DrawRow(Ctx c, List<TableCell> row, float[] xs, float x, float y, float h)
    {
        foreach (var cell in row)
        {
            cell.Reset();
            cell.Draw(c, x + xs[cell.Col], y, Width(cell, xs), h);
        }
    }

    public override Sz Measure(Ctx c, float w, float h) => Run(c, 0, 0, w, h, false);
    public override void Draw(Ctx c, float x, float y, float w, float h) => Run(c, x, y, w, h, true);
    public override void Reset() { at = 0; done = false; }

    Sz Run(Ctx c, float x, float y, float w, float h, bool draw)
    {
        if (done || Columns.Count == 0) return Sz.Empty;
        var xs = Lefts(w);
        var head = Rows(Head);
        var body = Rows(Body);
        var headH = head.Select(r => Height(c, r, xs)).ToList();
        float used = headH.Sum();
        if (used > h + Eps) return Sz.Wrap;
        int i = at;
        var bodyH = new List<float>();
        for (; i < body.Count; i++)
        {
            float rh = Height(c, body[i], xs);
            if (used + rh > h + Eps) break;
            bodyH.Add(rh);
            used += rh;
        }
        if (i == at && i < body.Count) return Sz.Wrap;
        if (draw)
        {
            float top = y;
            for (int k = 0; k < head.Count; k++) { DrawRow(c, head[k], xs, x, top, headH[k]); top += headH[k]; }
            for (int k = at; k < i; k++) { DrawRow(c, body[k], xs, x, top, bodyH[k - at]); top += bodyH[k - at]; }
            at = i;
            done = i >= body.Count;
        }
        return new(xs[^1], used, i >= body.Count ? Fit.Full : Fit.Partial);
    }
}

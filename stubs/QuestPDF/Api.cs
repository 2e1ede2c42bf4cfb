// Stand-in for QuestPDF (not served by NuGet here), drawn with PDFsharp 6.2.4.
// Written from Lorrazo's callers (EstimatePdf, DemoSeed.Report/Doc, Program): only the members they call,
// under QuestPDF's namespaces and shapes. The fluent calls are instance members (not extension methods),
// so callers compile with or without `using QuestPDF.Fluent`. Style calls change the descriptor in place.
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using QuestPDF.Elements;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace QuestPDF
{
    public static class Settings
    {
        /// <summary>
        /// Nothing in this stub reads this value and generation goes ahead without it, whereas
        /// QuestPDF throws when a document is generated and no license has been set.
        /// </summary>
        public static LicenseType? License { get; set; }
    }
}

namespace QuestPDF.Infrastructure
{
    public enum LicenseType { Community }

    /// <summary>Only points are used; the other units are never called.</summary>
    public enum Unit { Point }

    public sealed class DocumentMetadata
    {
        public string? Title { get; set; }
        public string? Creator { get; set; }
        public string? Producer { get; set; }
    }

    /// <summary>A text style; each call sets one property on this same object.</summary>
    public sealed class TextStyle
    {
        internal string[]? Families;
        internal float? Size;
        internal string? Color;
        internal bool? IsBold;

        public TextStyle FontFamily(params string[] names) { Families = names; return this; }
        public TextStyle FontSize(float size) { Size = size; return this; }
        public TextStyle FontColor(string color) { Color = color; return this; }
    }

    public interface IDocumentContainer
    {
        IDocumentContainer Page(Action<PageDescriptor> handler);
    }

    /// <summary>A slot for one element; each call fills it and returns the new element's own slot.</summary>
    public interface IContainer
    {
        IContainer AlignCenter() => Slot.Put(this, new Align(.5f, null));
        IContainer AlignRight() => Slot.Put(this, new Align(1f, null));
        IContainer AlignMiddle() => Slot.Put(this, new Align(null, .5f));
        IContainer Rotate(float degrees) => Slot.Put(this, new Rotate(degrees));

        IContainer Padding(float value, Unit unit = Unit.Point) => Slot.Put(this, new Pad(value, value, value, value));
        IContainer PaddingTop(float value, Unit unit = Unit.Point) => Slot.Put(this, new Pad(0, value, 0, 0));
        IContainer PaddingRight(float value) => Slot.Put(this, new Pad(0, 0, value, 0));
        IContainer PaddingBottom(float value, Unit unit = Unit.Point) => Slot.Put(this, new Pad(0, 0, 0, value));
        IContainer PaddingVertical(float value) => Slot.Put(this, new Pad(0, value, 0, value));
        IContainer PaddingHorizontal(float value) => Slot.Put(this, new Pad(value, 0, value, 0));

        IContainer Background(string color) => Slot.Put(this, new Background(color));
        IContainer Border(float value) => Slot.Put(this, new Border(value, value, value, value));
        IContainer BorderTop(float value) => Slot.Put(this, new Border(0, value, 0, 0));
        IContainer BorderBottom(float value, Unit unit = Unit.Point) => Slot.Put(this, new Border(0, 0, 0, value));
        /// <summary>Colours the border just made; elsewhere it changes nothing.</summary>
        IContainer BorderColor(string color)
        {
            if (this is Border b) b.Color = color;
            return this;
        }

        IContainer Height(float value, Unit unit = Unit.Point) => Slot.Put(this, new Fixed(null, value));
        IContainer Width(float value) => Slot.Put(this, new Fixed(value, null));
        IContainer TranslateX(float value) => Slot.Put(this, new Translate(value, 0));
        IContainer TranslateY(float value) => Slot.Put(this, new Translate(0, value));
        IContainer Unconstrained() => Slot.Put(this, new Unconstrained());

        void Svg(string svg) => Slot.Put(this, new SvgImage(svg));
        void Layers(Action<LayersDescriptor> handler) { var d = new LayersDescriptor(); handler(d); Slot.Put(this, d.El); }
        void Column(Action<ColumnDescriptor> handler) { var d = new ColumnDescriptor(); handler(d); Slot.Put(this, d.El); }
        void Row(Action<RowDescriptor> handler) { var d = new RowDescriptor(); handler(d); Slot.Put(this, d.El); }
        void Table(Action<TableDescriptor> handler) { var d = new TableDescriptor(); handler(d); Slot.Put(this, d.El); }

        TextSpanDescriptor Text(string text)
        {
            var t = Slot.Put(this, new TextBlock());
            return t.Add(text, TextBlock.Plain);
        }
        void Text(Action<TextDescriptor> handler)
        {
            var d = new TextDescriptor();
            handler(d);
            Slot.Put(this, d.El);
        }
    }

    public interface ITableCellContainer : IContainer
    {
        ITableCellContainer ColumnSpan(uint columns)
        {
            ((TableCell)this).Span = (int)Math.Max(1, columns);
            return this;
        }
    }
}

namespace QuestPDF.Helpers
{
    public sealed class PageSize
    {
        internal readonly float Width, Height;
        internal PageSize(float width, float height) { Width = width; Height = height; }
        public PageSize Landscape() => new(Math.Max(Width, Height), Math.Min(Width, Height));
    }

    public static class PageSizes
    {
        public static PageSize Letter => new(612, 792);
    }
}

namespace QuestPDF.Fluent
{
    public sealed class Document
    {
        internal readonly List<PageDescriptor> Pages = [];
        DocumentMetadata meta = new();

        public static Document Create(Action<IDocumentContainer> handler)
        {
            var d = new Document();
            handler(new Container(d));
            return d;
        }

        public Document WithMetadata(DocumentMetadata metadata) { meta = metadata; return this; }

        public void GeneratePdf(string filePath) => File.WriteAllBytes(filePath, GeneratePdf());

        /// <summary>Lays the pages out twice: first to count them (for "page n of m"), then to draw.</summary>
        public byte[] GeneratePdf()
        {
            Fonts.Ensure();
            using var measure = XGraphics.CreateMeasureContext(new XSize(2000, 2000), XGraphicsUnit.Point, XPageDirection.Downwards);
            var c = new Ctx { M = measure };
            foreach (var p in Pages) p.Render(c, null);
            c.Total = c.Page;
            c.Page = 0;

            var pdf = new PdfDocument();
            if (meta.Title is { } title) pdf.Info.Title = title;
            if (meta.Creator is { } creator) pdf.Info.Creator = creator;
            // PDFsharp saves a Producer X as "PDFsharp 6.2.4 (Original: X)"
            if (!string.IsNullOrEmpty(meta.Producer)) pdf.Info.Elements.SetString("/Producer", meta.Producer);
            foreach (var p in Pages) p.Render(c, pdf);
            using var ms = new MemoryStream();
            pdf.Save(ms);
            return ms.ToArray();
        }

        sealed class Container(Document d) : IDocumentContainer
        {
            public IDocumentContainer Page(Action<PageDescriptor> handler)
            {
                var p = new PageDescriptor();
                handler(p);
                d.Pages.Add(p);
                return this;
            }
        }
    }

    public sealed class PageDescriptor
    {
        internal PageSize PageSize = PageSizes.Letter;
        internal float Margins;
        internal TextStyle Style = new();
        internal readonly Slot Head = new(), Body = new(), Foot = new(), Front = new();

        public void Size(PageSize size) => PageSize = size;
        public void Margin(float value, Unit unit = Unit.Point) => Margins = value;
        public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => Style = handler(Style) ?? Style;
        public IContainer Header() => Head;
        public IContainer Content() => Body;
        public IContainer Footer() => Foot;
        public IContainer Foreground() => Front;

        /// <summary>Draws this page's content over as many sheets as it needs (counts only when pdf is null).</summary>
        internal void Render(Ctx c, PdfDocument? pdf)
        {
            Body.Reset();
            c.Style = Style;
            float x = Margins, y = Margins, w = PageSize.Width - 2 * Margins, h = PageSize.Height - 2 * Margins;
            while (true)
            {
                c.Page++;
                if (pdf != null)
                {
                    var page = pdf.AddPage();
                    page.Width = XUnit.FromPoint(PageSize.Width);
                    page.Height = XUnit.FromPoint(PageSize.Height);
                    c.G = XGraphics.FromPdfPage(page);
                }
                Head.Reset();
                Foot.Reset();
                Front.Reset();
                var hs = Head.Measure(c, w, h);
                float hh = hs.Fit == Fit.Wrap ? 0 : hs.H;
                var fs = Foot.Measure(c, w, h - hh);
                float fh = fs.Fit == Fit.Wrap ? 0 : fs.H;
                var bs = Body.Measure(c, w, h - hh - fh);
                // When the body wraps even on a fresh sheet, it is simply not drawn and the loop
                // ends, so the output silently drops the rest of the content; QuestPDF throws a
                // layout exception instead.
                if (bs.Fit != Fit.Wrap) Body.Draw(c, x, y + hh, w, h - hh - fh);
                Head.Draw(c, x, y, w, hh);
                Foot.Draw(c, x, y + h - fh, w, fh);
                Front.Draw(c, x, y, w, h);
                c.G?.Dispose();
                c.G = null;
                // a Wrap here means the rest cannot fit even on an empty sheet: stop rather than loop
                if (bs.Fit != Fit.Partial || c.Page > 10000) break;
            }
        }
    }

    public sealed class ColumnDescriptor
    {
        internal readonly Column El = new();
        public IContainer Item() { var s = new Slot(); El.Items.Add(s); return s; }
        public void Spacing(float value, Unit unit = Unit.Point) => El.Gap = value;
    }

    public sealed class RowDescriptor
    {
        internal readonly Row El = new();
        IContainer Add(float constant, bool auto) { var s = new Slot(); El.Items.Add((s, constant, auto)); return s; }
        public IContainer RelativeItem() => Add(-1, false);
        public IContainer ConstantItem(float size, Unit unit = Unit.Point) => Add(size, false);
        public IContainer AutoItem() => Add(0, true);
    }

    public sealed class LayersDescriptor
    {
        internal readonly Layers El = new();
        IContainer Add(bool primary) { var s = new Slot(); El.All.Add(s); if (primary) El.Primary = s; return s; }
        public IContainer PrimaryLayer() => Add(true);
        public IContainer Layer() => Add(false);
    }

    public sealed class TableDescriptor
    {
        internal readonly Table El = new();
        public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler) => handler(new TableColumnsDefinitionDescriptor(El));
        public void Header(Action<TableCellDescriptor> handler) => handler(new TableCellDescriptor(El.Head));
        public ITableCellContainer Cell() { var c = new TableCell(); El.Body.Add(c); return c; }
    }

    public sealed class TableColumnsDefinitionDescriptor
    {
        readonly Table t;
        internal TableColumnsDefinitionDescriptor(Table table) => t = table;
        public void ConstantColumn(float width) => t.Columns.Add((width, 0));
        public void RelativeColumn(float size = 1) => t.Columns.Add((0, size));
    }

    public sealed class TableCellDescriptor
    {
        readonly List<TableCell> cells;
        internal TableCellDescriptor(List<TableCell> list) => cells = list;
        public ITableCellContainer Cell() { var c = new TableCell(); cells.Add(c); return c; }
    }

    public sealed class TextDescriptor
    {
        internal readonly TextBlock El = new();
        public TextSpanDescriptor Span(string text) => El.Add(text, TextBlock.Plain);
        public TextSpanDescriptor CurrentPageNumber() => El.Add("", TextBlock.PageNumber);
        public TextSpanDescriptor TotalPages() => El.Add("", TextBlock.PageCount);
    }

    /// <summary>The style of one span (or of a whole Text(string) block); calls change it in place.</summary>
    public sealed class TextSpanDescriptor
    {
        internal readonly TextStyle S = new();
        public TextSpanDescriptor FontSize(float size) { S.Size = size; return this; }
        public TextSpanDescriptor FontColor(string color) { S.Color = color; return this; }
        public TextSpanDescriptor Bold() { S.IsBold = true; return this; }
    }
}

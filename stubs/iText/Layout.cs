// iText 8 yerine geçen stand-in (stubs/iText): Paragraph/Div/Table/Cell yerleşimi, Layout.Canvas ve
// imza görünümü (SignatureFieldAppearance); çizimi PDFsharp 6.2.4 XGraphics ile yapar.
using iText.Kernel.Colors;
using iText.Kernel.Font;
using iText.Kernel.Geom;
using iText.Kernel.Pdf.Canvas;
using iText.Layout.Borders;
using iText.Layout.Element;
using iText.Layout.Properties;
using PdfSharp.Drawing;
using Props = System.Collections.Generic.Dictionary<int, object?>;

namespace iText.Layout.Properties
{
    public static class Property
    {
        public const int BOLD_SIMULATION = 1;
        public const int FONT_SIZE = 2;
        internal const int FONT = 3, FONT_COLOR = 4, TEXT_ALIGNMENT = 5, BACKGROUND = 6, BORDER = 7, MARGIN = 8,
            PADDING = 9, HEIGHT = 10, WIDTH = 11, VERTICAL_ALIGNMENT = 12;
        // Passed from parent to child, like iText's inherited properties.
        internal static readonly int[] Inherited = [FONT, FONT_SIZE, FONT_COLOR, TEXT_ALIGNMENT, BOLD_SIMULATION];
    }

    public enum TextAlignment { LEFT, CENTER, RIGHT, JUSTIFIED }

    public enum VerticalAlignment { TOP, MIDDLE, BOTTOM }

    public class UnitValue
    {
        readonly bool _percent;
        readonly float _value;
        UnitValue(bool percent, float value) { _percent = percent; _value = value; }
        public static UnitValue CreatePointValue(float value) => new(false, value);
        public static UnitValue CreatePercentValue(float value) => new(true, value);
        public float GetValue() => _value;
        public bool IsPercentValue() => _percent;
        internal double Resolve(double whole) => _percent ? whole * _value / 100 : _value;
    }
}

namespace iText.Layout.Borders
{
    public class Border
    {
        /// <summary>
        /// NO_BORDER here is an object with no colour and zero width, whereas in iText it is null.
        /// </summary>
        public static readonly Border NO_BORDER = new(null, 0);
        internal readonly Color? Color;
        internal readonly float Width;
        internal Border(Color? color, float width) { Color = color; Width = width; }
    }

    public class SolidBorder(Color color, float width) : Border(color, width);
}

namespace iText.Layout.Element
{
    public interface IBlockElement { }

    internal interface ILayoutNode
    {
        /// <summary>Lays the element out top-down from the top of box (XGraphics space) and returns
        /// the height it takes; draws only when <paramref name="draw"/> is set.</summary>
        double Render(XGraphics g, XRect box, Props inherited, bool draw);
    }

    /// <summary>Holds the properties the setters store; lays out and draws the element box.</summary>
    public abstract class BlockElement<T> : IBlockElement, ILayoutNode where T : BlockElement<T>
    {
        internal readonly Props Props = new();
        internal readonly List<IBlockElement> Children = new();

        T With(int key, object? value) { Props[key] = value; return (T)this; }

        public void SetProperty(int property, object? value) => Props[property] = value;
        public T SetFont(PdfFont font) => With(Property.FONT, font);
        public T SetFontSize(float fontSize) => With(Property.FONT_SIZE, UnitValue.CreatePointValue(fontSize));
        public T SetFontColor(Color fontColor) => With(Property.FONT_COLOR, fontColor);
        public T SetTextAlignment(TextAlignment alignment) => With(Property.TEXT_ALIGNMENT, alignment);
        public T SetBackgroundColor(Color backgroundColor) => With(Property.BACKGROUND, backgroundColor);
        public T SetBorder(Border border) => With(Property.BORDER, border);
        public T SetMargin(float margin) => With(Property.MARGIN, margin);
        public T SetPadding(float padding) => With(Property.PADDING, padding);
        public T SetHeight(float height) => With(Property.HEIGHT, height);
        public T SetWidth(UnitValue width) => With(Property.WIDTH, width);
        public T SetVerticalAlignment(VerticalAlignment alignment) => With(Property.VERTICAL_ALIGNMENT, alignment);

        internal static double? FontSize(Props p) => p.GetValueOrDefault(Property.FONT_SIZE) switch
        {
            UnitValue u => u.GetValue(), float f => f, double d => d, int i => i, _ => null,
        };

        // Box model: margin, then border and padding around the content; HEIGHT is the border-box height.
        double ILayoutNode.Render(XGraphics g, XRect box, Props inherited, bool draw)
        {
            var p = inherited.Where(kv => Property.Inherited.Contains(kv.Key)).ToDictionary();
            foreach (var (k, v) in Props) p[k] = v;
            double m = Convert.ToDouble(Props.GetValueOrDefault(Property.MARGIN) ?? 0f);
            double inset = (Props.GetValueOrDefault(Property.BORDER) as Border)?.Width ?? 0;
            inset += Convert.ToDouble(Props.GetValueOrDefault(Property.PADDING) ?? 0f);
            double w = (Props.GetValueOrDefault(Property.WIDTH) as UnitValue)?.Resolve(box.Width - 2 * m) ?? box.Width - 2 * m;
            var outer = new XRect(box.X + m, box.Y + m, Math.Max(0, w), 0);
            var content = new XRect(outer.X + inset, outer.Y + inset, Math.Max(0, w - 2 * inset), Math.Max(0, box.Height - 2 * (m + inset)));
            double contentH = RenderContent(g, content, p, false);
            outer.Height = Props.GetValueOrDefault(Property.HEIGHT) is float h ? h : contentH + 2 * inset;
            if (draw)
            {
                if (Props.GetValueOrDefault(Property.BACKGROUND) is Color bg) g.DrawRectangle(new XSolidBrush(bg.X), outer);
                if (Props.GetValueOrDefault(Property.BORDER) is Border { Color: { } bc, Width: > 0 } b)
                    g.DrawRectangle(new XPen(bc.X, b.Width), outer.X + b.Width / 2, outer.Y + b.Width / 2, outer.Width - b.Width, outer.Height - b.Width);
                double free = outer.Height - 2 * inset - contentH;
                content.Y += Props.GetValueOrDefault(Property.VERTICAL_ALIGNMENT) switch
                {
                    VerticalAlignment.MIDDLE => free / 2, VerticalAlignment.BOTTOM => free, _ => 0,
                };
                content.Height = contentH;
                RenderContent(g, content, p, true);
            }
            return outer.Height + 2 * m;
        }

        /// <summary>Default content: the children stacked top-down.</summary>
        internal virtual double RenderContent(XGraphics g, XRect box, Props p, bool draw)
        {
            double y = 0;
            foreach (ILayoutNode c in Children)
                y += c.Render(g, new XRect(box.X, box.Y + y, box.Width, Math.Max(0, box.Height - y)), p, draw);
            return y;
        }
    }

    public class Paragraph : BlockElement<Paragraph>
    {
        readonly string _text;
        float? _fixedLeading;
        float _multipliedLeading = 1.2f;

        public Paragraph(string text) => _text = text;

        public Paragraph SetFixedLeading(float leading) { _fixedLeading = leading; return this; }

        public Paragraph SetMultipliedLeading(float leading) { _fixedLeading = null; _multipliedLeading = leading; return this; }

        // Words wrap to the width; lines split on '\n'. Each line takes one leading; the glyph box
        // (ascent + descent) sits centred in it. JUSTIFIED spreads the words of every line but the
        // last of each '\n'-separated part. Layout uses the regular advance widths (what GetWidth
        // returns), also for bold simulation.
        internal override double RenderContent(XGraphics g, XRect box, Props p, bool draw)
        {
            var font = p.GetValueOrDefault(Property.FONT) as PdfFont ?? PdfFont.Default;
            double size = FontSize(p) ?? 12;
            bool bold = p.GetValueOrDefault(Property.BOLD_SIMULATION) is true;
            var align = p.GetValueOrDefault(Property.TEXT_ALIGNMENT) as TextAlignment? ?? TextAlignment.LEFT;
            double leading = _fixedLeading ?? _multipliedLeading * size;

            var lines = new List<(string[] Words, bool Last)>();
            foreach (var part in _text.Split('\n'))
            {
                var words = part.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                int start = 0;
                for (int i = 1; i <= words.Length; i++)
                {
                    bool fits = i < words.Length &&
                                font.MeasureWidth(string.Join(' ', words[start..(i + 1)]), size) <= box.Width + 0.01;
                    if (fits) continue;
                    lines.Add((words[start..i], i == words.Length));
                    start = i;
                }
                if (words.Length == 0) lines.Add(([], true));
            }
            if (!draw) return lines.Count * leading;

            var (asc, desc) = font.VerticalMetrics(size);
            var xf = font.MakeXFont(size, bold);
            var brush = new XSolidBrush((p.GetValueOrDefault(Property.FONT_COLOR) as Color ?? ColorConstants.BLACK).X);
            for (int i = 0; i < lines.Count; i++)
            {
                var (words, last) = lines[i];
                double baseline = box.Y + i * leading + leading / 2 + (asc - desc) / 2;
                if (align == TextAlignment.JUSTIFIED && !last && words.Length > 1)
                {
                    var widths = words.Select(w => font.MeasureWidth(w, size)).ToArray();
                    double gap = (box.Width - widths.Sum()) / (words.Length - 1), x = box.X;
                    for (int k = 0; k < words.Length; k++)
                    {
                        Show(words[k], x, widths[k]);
                        x += widths[k] + gap;
                    }
                    continue;
                }
                var line = string.Join(' ', words);
                double width = font.MeasureWidth(line, size), free = box.Width - width;
                Show(line, box.X + align switch { TextAlignment.CENTER => free / 2, TextAlignment.RIGHT => free, _ => 0 }, width);

                void Show(string text, double x, double width)
                {
                    if (text.Length == 0) return;
                    // PDFsharp's bold simulation also adds character spacing; squeeze the run back
                    // to its regular width so the layout computed by the caller still holds.
                    double drawn = bold ? font.MeasureWidth(text, size, true) : width;
                    if (drawn <= width) { g.DrawString(text, xf, brush, x, baseline, XStringFormats.BaseLineLeft); return; }
                    var state = g.Save();
                    g.TranslateTransform(x, baseline);
                    g.ScaleTransform(width / drawn, 1);
                    g.DrawString(text, xf, brush, 0, 0, XStringFormats.BaseLineLeft);
                    g.Restore(state);
                }
            }
            return lines.Count * leading;
        }
    }

    public class Div : BlockElement<Div>
    {
        public Div Add(IBlockElement element) { Children.Add(element); return this; }
    }

    /// <summary>
    /// A Cell here has no default border or padding, unlike iText, where a cell defaults to a 0.5
    /// pt solid border and 2 pt padding.
    /// </summary>
    public class Cell : BlockElement<Cell>
    {
        public Cell Add(IBlockElement element) { Children.Add(element); return this; }
    }

    /// <summary>Cells fill rows left to right; all columns get the same width.</summary>
    public class Table : BlockElement<Table>
    {
        readonly int _columns;

        /// <summary><paramref name="largeTable"/> is ignored: the table is drawn at once.</summary>
        public Table(int numColumns, bool largeTable) => _columns = Math.Max(1, numColumns);

        /// <summary>
        /// Does nothing in this stub, whereas iText sets the table's layout to fixed.
        /// </summary>
        public Table SetFixedLayout() => this;

        public Table AddCell(Cell cell) { Children.Add(cell); return this; }

        internal override double RenderContent(XGraphics g, XRect box, Props p, bool draw)
        {
            double cw = box.Width / _columns, y = 0;
            for (int r = 0; r < Children.Count; r += _columns)
            {
                var row = Children.Skip(r).Take(_columns).Cast<ILayoutNode>().ToList();
                XRect Slot(int i, double h) => new(box.X + i * cw, box.Y + y, cw, h);
                double rowH = row.Select((c, i) => c.Render(g, Slot(i, 0), p, false)).Max();
                if (draw) for (int i = 0; i < row.Count; i++) row[i].Render(g, Slot(i, rowH), p, true);
                y += rowH;
            }
            return y;
        }
    }
}

namespace iText.Layout
{
    /// <summary>Lays block elements out top-down inside a rectangle (PDF points) of a page.</summary>
    public class Canvas(PdfCanvas pdfCanvas, Rectangle rootArea) : IDisposable
    {
        double _used;

        public Canvas Add(IBlockElement element)
        {
            var page = pdfCanvas.Page;
            var box = page.ToX(rootArea.GetLeft(), rootArea.GetBottom(), rootArea.GetWidth(), rootArea.GetHeight());
            box = new XRect(box.X, box.Y + _used, box.Width, Math.Max(0, box.Height - _used));
            _used += ((ILayoutNode)element).Render(page.Graphics, box, new Props(), true);
            return this;
        }

        /// <summary>Drawing already happened in Add.</summary>
        public void Close() { }

        public void Dispose() => Close();
    }
}

namespace iText.Forms.Form.Element
{
    /// <summary>The signature's visible box: background, frame, and the content centred vertically.</summary>
    public class SignatureFieldAppearance : BlockElement<SignatureFieldAppearance>
    {
        string? _text;

        /// <summary>
        /// The id is ignored here, unlike iText, which keeps it as the element's identifier.
        /// </summary>
        public SignatureFieldAppearance(string id) => SetVerticalAlignment(VerticalAlignment.MIDDLE);

        public SignatureFieldAppearance SetContent(string text)
        {
            Children.Clear();
            _text = text;
            return this;
        }

        public SignatureFieldAppearance SetContent(IBlockElement content)
        {
            Children.Clear();
            _text = null;
            Children.Add(content);
            return this;
        }

        /// <summary>Draws into box (XGraphics space, usually the whole form).</summary>
        internal void Draw(XGraphics g, XRect box)
        {
            Props[Property.HEIGHT] = (float)box.Height;
            if (_text != null)
            {
                // Plain text: one paragraph; without FONT_SIZE the largest size whose lines fit the box.
                var para = new Paragraph(_text);
                if (FontSize(Props) == null)
                {
                    var font = Props.GetValueOrDefault(Property.FONT) as PdfFont ?? PdfFont.Default;
                    double pad = 2 + ((Props.GetValueOrDefault(Property.BORDER) as Border)?.Width ?? 0);
                    var lines = _text.Split('\n');
                    double size = (box.Height - 2 * pad) / (lines.Length * 1.2);
                    foreach (var l in lines.Where(l => l.Length > 0))
                        size = Math.Min(size, (box.Width - 2 * pad) / font.MeasureWidth(l, 1));
                    para.SetFontSize((float)Math.Max(4, size));
                }
                Children.Clear();
                Children.Add(para);
            }
            ((ILayoutNode)this).Render(g, box, new Props(), true);
        }
    }
}

// iText 8 yerine geçen stand-in (stubs/iText): PDF belgesi, sayfa, geometri, renk ve PdfCanvas;
// işi PDFsharp 6.2.4 ile yapar.
using iText.Kernel.Colors;
using iText.Kernel.Font;
using iText.Kernel.Geom;
using PdfSharp.Drawing;
using PdfSharp.Pdf.IO;
using PS = PdfSharp.Pdf;

namespace iText.Kernel.Geom
{
    /// <summary>PDF points, origin bottom-left (PDF user space).</summary>
    public class Rectangle(float x, float y, float width, float height)
    {
        public float GetLeft() => x;
        public float GetBottom() => y;
        public float GetWidth() => width;
        public float GetHeight() => height;
        public float GetTop() => y + height;
    }
}

namespace iText.Kernel.Colors
{
    public class Color
    {
        internal readonly XColor X;
        internal Color(XColor x) => X = x;
    }

    public class DeviceRgb(int r, int g, int b) : Color(XColor.FromArgb(r, g, b));

    public static class ColorConstants
    {
        public static readonly Color WHITE = new DeviceRgb(255, 255, 255);
        public static readonly Color BLACK = new DeviceRgb(0, 0, 0);
    }
}

namespace iText.Kernel.Pdf
{
    public class PdfReader(Stream stream) { internal Stream Stream => stream; }

    public class PdfWriter(Stream stream) { internal Stream Stream => stream; }

    /// <summary>
    /// Opens the PDF with PDFsharp. With a writer the document is opened for modification and
    /// written (as a whole, not incrementally) to the writer's stream on Close/Dispose.
    /// </summary>
    public class PdfDocument : IDisposable
    {
        readonly PS.PdfDocument _doc;
        readonly PdfWriter? _writer;
        readonly Dictionary<int, PdfPage> _pages = new();
        bool _closed;

        public PdfDocument(PdfReader reader) : this(reader, null) { }

        public PdfDocument(PdfReader reader, PdfWriter? writer)
        {
            _writer = writer;
            _doc = PdfSharp.Pdf.IO.PdfReader.Open(reader.Stream,
                writer == null ? PdfDocumentOpenMode.Import : PdfDocumentOpenMode.Modify);
        }

        public int GetNumberOfPages() => _doc.PageCount;

        /// <summary>1-based. The same page object is returned each time, so canvases share its graphics.</summary>
        public PdfPage GetPage(int pageNum)
        {
            if (pageNum < 1 || pageNum > _doc.PageCount)
                throw new ArgumentOutOfRangeException(nameof(pageNum), $"Sayfa {pageNum} yok (1..{_doc.PageCount}).");
            if (!_pages.TryGetValue(pageNum, out var p)) _pages[pageNum] = p = new PdfPage(_doc.Pages[pageNum - 1]);
            return p;
        }

        public PdfPage GetFirstPage() => GetPage(1);

        public void Close()
        {
            if (_closed) return;
            _closed = true;
            foreach (var p in _pages.Values) p.EndGraphics();
            if (_writer != null) _doc.Save(_writer.Stream, false);
            _doc.Dispose();
        }

        public void Dispose() => Close();
    }

    public class PdfPage
    {
        internal readonly PS.PdfPage Page;
        XGraphics? _gfx;

        internal PdfPage(PS.PdfPage page) => Page = page;

        /// <summary>The media box in PDF points, origin bottom-left.</summary>
        public Rectangle GetPageSize()
        {
            var m = Page.MediaBox;
            return new Rectangle((float)m.X1, (float)m.Y1, (float)m.Width, (float)m.Height);
        }

        // PDFsharp allows one XGraphics per page at a time: every canvas on this page draws through
        // this one, appended to the existing content, so drawing order follows the call order.
        internal XGraphics Graphics => _gfx ??= XGraphics.FromPdfPage(Page, XGraphicsPdfPageOptions.Append);

        internal void EndGraphics() { _gfx?.Dispose(); _gfx = null; }

        // PDF space (bottom-up) → XGraphics space (top-down). PDFsharp maps XGraphics (x, y) to PDF
        // (x, page height - y), whatever the media box origin.
        internal XPoint ToX(double x, double y) => new(x, Page.Height.Point - y);

        internal XRect ToX(double x, double y, double w, double h)
        {
            var p = ToX(x, y + h);
            return new XRect(p.X, p.Y, w, h);
        }
    }
}

namespace iText.Kernel.Pdf.Canvas
{
    /// <summary>
    /// The PDF content operators the Agent uses, drawn immediately with the page's shared XGraphics
    /// (coordinates are PDF points, bottom-up).
    /// </summary>
    public class PdfCanvas(PdfPage page)
    {
        readonly Stack<(Color Fill, PdfFont? Font, float Size)> _states = new();
        readonly List<XRect> _path = new();
        Color _fill = ColorConstants.BLACK;
        PdfFont? _font;
        float _size = 12f;
        double _lineX, _lineY;

        internal PdfPage Page => page;
        XGraphics G => page.Graphics;

        public PdfCanvas SaveState() { G.Save(); _states.Push((_fill, _font, _size)); return this; }

        public PdfCanvas RestoreState() { G.Restore(); (_fill, _font, _size) = _states.Pop(); return this; }

        public PdfCanvas SetFillColor(Color color) { _fill = color; return this; }

        public PdfCanvas Rectangle(double x, double y, double width, double height)
        {
            _path.Add(page.ToX(x, y, width, height));
            return this;
        }

        public PdfCanvas Fill()
        {
            var brush = new XSolidBrush(_fill.X);
            foreach (var r in _path) G.DrawRectangle(brush, r);
            _path.Clear();
            return this;
        }

        public PdfCanvas BeginText() { _lineX = _lineY = 0; return this; }

        public PdfCanvas SetFontAndSize(PdfFont font, float size) { _font = font; _size = size; return this; }

        /// <summary>Moves to the start of the next line, offset from the start of the current line (Td).</summary>
        public PdfCanvas MoveText(double x, double y) { _lineX += x; _lineY += y; return this; }

        public PdfCanvas ShowText(string text)
        {
            if (_font == null) throw new InvalidOperationException("ShowText: önce SetFontAndSize çağrılmalı.");
            _font.Use(page.Page.Owner);
            G.DrawString(text, _font.MakeXFont(_size), new XSolidBrush(_fill.X), page.ToX(_lineX, _lineY),
                XStringFormats.BaseLineLeft);
            return this;
        }

        public PdfCanvas EndText() => this;

        /// <summary>Nothing to free: the page graphics is closed with the document.</summary>
        public void Release() { }
    }
}

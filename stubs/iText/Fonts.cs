// iText 8 yerine geçen stand-in (stubs/iText): font dosyası yükleme, ölçme ve gömme;
// işi PDFsharp 6.2.4 ile yapar (Unicode/Identity-H gömülü TrueType, Linux için kendi IFontResolver'ı).
using System.Buffers.Binary;
using iText.IO.Font;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;

namespace iText.IO.Font
{
    public static class PdfEncodings
    {
        /// <summary>Only this encoding is supported: text is always embedded as Unicode (CID, Identity-H).</summary>
        public const string IDENTITY_H = "Identity-H";
    }

    /// <summary>A loaded font file, known to PDFsharp under its own face name.</summary>
    public class FontProgram
    {
        internal readonly string FaceName;
        internal FontProgram(string faceName) => FaceName = faceName;
    }

    public static class FontProgramFactory
    {
        public static FontProgram CreateFont(string path) => new(FontFiles.Register(path, 0));

        /// <summary>Only face 0 of a plain font file; <paramref name="cached"/> is ignored (files are always cached).</summary>
        public static FontProgram CreateFont(string path, int ttcIndex, bool cached) => new(FontFiles.Register(path, ttcIndex));
    }

    /// <summary>
    /// PDFsharp's font resolver: every loaded file gets a face name "itext-font-N". A bold request
    /// resolves to the same file with bold simulation (Property.BOLD_SIMULATION).
    /// </summary>
    internal sealed class FontFiles : IFontResolver
    {
        static readonly FontFiles Instance = new();
        static readonly Dictionary<string, string> FaceByFile = new();
        static readonly Dictionary<string, byte[]> DataByFace = new();

        static FontFiles()
        {
            if (GlobalFontSettings.FontResolver == null) GlobalFontSettings.FontResolver = Instance;
            else if (GlobalFontSettings.FallbackFontResolver == null) GlobalFontSettings.FallbackFontResolver = Instance;
        }

        internal static string Register(string path, int ttcIndex)
        {
            var key = System.IO.Path.GetFullPath(path) + "#" + ttcIndex;
            lock (DataByFace)
            {
                if (FaceByFile.TryGetValue(key, out var face)) return face;
                var data = SingleFace(System.IO.File.ReadAllBytes(path), ttcIndex);
                face = "itext-font-" + DataByFace.Count;
                DataByFace[face] = data;
                return FaceByFile[key] = face;
            }
        }

        // Checks the file is TrueType/OpenType, which is what PDFsharp reads; collections (.ttc) are not.
        static byte[] SingleFace(byte[] f, int index)
        {
            uint tag = f.Length >= 12 ? BinaryPrimitives.ReadUInt32BigEndian(f) : 0;
            if (tag != 0x00010000 && tag != 0x74727565 && tag != 0x4F54544F) // 1.0, "true", "OTTO"
                throw new IOException("TrueType/OpenType font değil.");
            if (index > 0) throw new ArgumentOutOfRangeException(nameof(index), "Font koleksiyon (.ttc) değil.");
            return f;
        }

        public FontResolverInfo? ResolveTypeface(string familyName, bool bold, bool italic)
        {
            lock (DataByFace) return DataByFace.ContainsKey(familyName) ? new FontResolverInfo(familyName, bold, italic) : null;
        }

        public byte[]? GetFont(string faceName)
        {
            lock (DataByFace) return DataByFace.GetValueOrDefault(faceName);
        }
    }
}

namespace iText.Kernel.Font
{
    public class PdfFont
    {
        internal readonly string FaceName;
        internal PdfFont(string faceName) => FaceName = faceName;

        // As in a real PDF, a font object belongs to the first document it is drawn in (the shared
        // default font aside); drawing it in another document fails.
        object? _document;
        internal void Use(object document)
        {
            if (this != _default && (_document ??= document) != document)
                throw new InvalidOperationException("PdfFont başka bir PDF belgesine ait.");
        }

        // Default font for text whose element sets none (SignatureFieldAppearance.SetContent(string)).
        static PdfFont? _default;
        internal static PdfFont Default => _default ??= new PdfFont(
            FontFiles.Register("/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf", 0));

        static readonly XGraphics Measure = XGraphics.CreateMeasureContext(
            new XSize(1000, 1000), XGraphicsUnit.Point, XPageDirection.Downwards, null!);

        internal XFont MakeXFont(double size, bool simulateBold = false) =>
            new(FaceName, size, simulateBold ? XFontStyleEx.Bold : XFontStyleEx.Regular,
                new XPdfFontOptions(PdfFontEncoding.Unicode, PdfFontEmbedding.TryComputeSubset));

        /// <summary>Advance width of the text in points at the given size.</summary>
        public float GetWidth(string text, float fontSize) => (float)MeasureWidth(text, fontSize);

        internal double MeasureWidth(string text, double size, bool simulateBold = false)
        {
            if (text.Length == 0) return 0;
            lock (Measure) return Measure.MeasureString(text, MakeXFont(size, simulateBold)).Width;
        }

        /// <summary>Ascent and descent (both positive) in points.</summary>
        internal (double Ascent, double Descent) VerticalMetrics(double size)
        {
            var m = MakeXFont(size).Metrics;
            return (m.Ascent * size / m.UnitsPerEm, Math.Abs(m.Descent) * size / m.UnitsPerEm);
        }
    }

    public static class PdfFontFactory
    {
        public enum EmbeddingStrategy { FORCE_EMBEDDED }

        /// <summary>The font is always embedded (subset) with Unicode/Identity-H encoding.</summary>
        public static PdfFont CreateFont(string path, string encoding, EmbeddingStrategy embeddingStrategy) =>
            CreateFont(FontProgramFactory.CreateFont(path), encoding, embeddingStrategy);

        public static PdfFont CreateFont(FontProgram fontProgram, string encoding, EmbeddingStrategy embeddingStrategy) =>
            new(fontProgram.FaceName);
    }
}

/*
 * Stamps a person's certificate details onto the first page of a PDF template and returns the new
 * PDF bytes. Generate opens the template for editing and loads fonts through LoadFont. For each
 * field it first paints a white rectangle over the template's placeholder, then draws the new text
 * at the same spot with Text, with CenterTwo, or, for the training paragraph, with DrawParagraph.
 * Positions are written as distances from the page top and converted by Top. The font cache lives
 * on the instance and is cleared at the start of every Generate call, so concurrent calls on one
 * instance would share and reset it.
 */
using iText.IO.Font;
using iText.Kernel.Colors;
using iText.Kernel.Font;
using iText.Kernel.Geom;
using iText.Kernel.Pdf;
using iText.Kernel.Pdf.Canvas;
using iText.Layout;
using iText.Layout.Element;
using iText.Layout.Properties;

namespace WeldaLio.Agent.Services;

public class CertificateGeneratorService
{
    /// <summary>
    /// Page height in points used to flip top-measured coordinates: Top(243) gives 612 − 243 = 369,
    /// the PDF y value measured from the bottom edge.
    /// </summary>
    const float PAGE_H = 612f;
    /// <summary>
    /// Dark gray fill used for every piece of drawn text, including the paragraph.
    /// </summary>
    static readonly Color Dark = new DeviceRgb(0x28, 0x28, 0x28);
    private readonly ILogger<CertificateGeneratorService> _logger;

    public CertificateGeneratorService(ILogger<CertificateGeneratorService> logger)
    {
        _logger = logger;
        _cache = new Dictionary<FontKind, PdfFont>();
    }

    /// <summary>
    /// The output is read only after the PdfDocument block ends, because disposing the document
    /// finishes writing the PDF into outMs; the template bytes are only read.
    /// </summary>
    public byte[] Generate(byte[] templatePdf, CertPersonData p)
    {
        // A PdfFont belongs to the document it was first used in, so fonts are loaded anew for each
        // certificate.
        _cache.Clear();
        using var inMs  = new MemoryStream(templatePdf);
        using var outMs = new MemoryStream();

        using (var doc = new PdfDocument(new PdfReader(inMs), new PdfWriter(outMs)))
        {
            var page = doc.GetFirstPage();
            var cv   = new PdfCanvas(page);

            var corsiva  = LoadFont(FontKind.Corsiva);
            // The bold and Times kinds fall back to the script font when their own lookup returns
            // null.
            var corsivaB = LoadFont(FontKind.CorsivaBold) ?? corsiva!;
            var times    = LoadFont(FontKind.Times)        ?? corsiva!;

            // ---------------- Belge bilgileri ----------------
            WhiteOut(cv, 173, Top(243), 175, 17);
            // Each field is covered first and then written, so the template's placeholder is
            // hidden under the white box. The baseline sits a few points inside the box, for
            // example box bottom at Top(243)=369 and baseline at Top(240)=372.
            Text(cv, corsivaB, p.BelgeNo, 175, Top(240), 11);
            // Geçerlilik tarihi
            WhiteOut(cv, 242, Top(265), 70, 17);
            Text(cv, corsivaB, D(p.Gecerlilik), 244, Top(262), 11);

            // ---------------- "Sayın ..." ----------------
            WhiteOut(cv, 150, Top(338), 530, 30);
            // The greeting is centered on x=414 as a 13 pt regular prefix followed by the name in
            // 21 pt bold.
            CenterTwo(cv, corsiva!, "Sayın ", 13, corsivaB, p.FullName, 21, 414, Top(333));

            // ---------------- Eğitim paragrafı ----------------
            WhiteOut(cv, 138, Top(402), 555, 58);
            // The paragraph goes through the layout engine inside the same rectangle that was just
            // whited out, so it wraps and justifies instead of running as one line.
            DrawParagraph(doc, corsiva!, p);

            // ---------------- Mesul müdür ----------------
            WhiteOut(cv, 138, Top(446), 120, 17);
            Text(cv, corsivaB, p.MesulMudur, 140, Top(442), 13);

            // ---------------- Doğrulama URL'i ----------------
            WhiteOut(cv, 314, Top(580), 320, 12);
            Text(cv, times, p.VerifyUrl, 316, Top(578), 8);

            cv.Release();
        }
        _logger.LogInformation("Sertifika üretildi: {Name}", p.FullName);
        return outMs.ToArray();
    }

    /// <summary>
    /// Wording depends on whether start and end fall on the same calendar day; .Date drops the time
    /// of day. Equal dates give a single date and the renewal sentence, while different dates give
    /// a range and the completion sentence.
    /// </summary>
    static string BuildParagraph(CertPersonData p)
    {
        bool single = p.EgitimBaslangic.Date == p.EgitimBitis.Date;
        string range = single
            ? D(p.EgitimBaslangic) + " tarihinde"
            : D(p.EgitimBaslangic) + " - " + D(p.EgitimBitis) + " tarihleri arasında";
        string body = single
            ? "İLKYARDIM EĞİTİMİ (GÜN.) eğitim programına katılarak ilkyardımcı belgesi süresi uzatılmıştır."
            : "İLKYARDIM EĞİTİMİ programını başarı ile bitirerek İLKYARDIMCI olmaya hak kazanmıştır.";
        return $"İlkyardım Yönetmeliği kapsamında {range}, {p.EgitimMerkezi} tarafından düzenlenen {body}";
    }

    /// <summary>
    /// A new PdfCanvas on the first page is wrapped in a layout Canvas bounded by rect, whose y is
    /// the box's lower edge, Top(402)=210, with its top at 268.
    /// </summary>
    void DrawParagraph(PdfDocument doc, PdfFont font, CertPersonData p)
    {
        var rect = new Rectangle(138, Top(402), 555, 58);

        using var canvas = new iText.Layout.Canvas(new PdfCanvas(doc.GetFirstPage()), rect);

        var paragraph = new Paragraph(BuildParagraph(p))
            .SetFont(font)
            .SetFontSize(11f)
            .SetTextAlignment(TextAlignment.JUSTIFIED)
            .SetMultipliedLeading(1.05f)
            .SetMargin(0)
            .SetFontColor(Dark);

        canvas.Add(paragraph);
        canvas.Close();
    }

    /// <summary>Üstten ölçülen koordinatı PDF koordinatına çevirir.</summary>
    static float Top(float yTop) => PAGE_H - yTop;
    /// <summary>
    /// Formats a date as day.month.four-digit year with zero padding, so the 5th of March prints as
    /// 05.03 followed by the year.
    /// </summary>
    static string D(DateTime d) => d.ToString("dd.MM.yyyy");
    static string Clean(string b) => b.Replace("SB.", "", StringComparison.OrdinalIgnoreCase).Replace("SB", "");

    /// <summary>
    /// The fill sits between SaveState and RestoreState, so the white fill color does not carry
    /// into later drawing on the same canvas.
    /// </summary>
    static void WhiteOut(PdfCanvas cv, float x, float y, float w, float h)
    {
        cv.SaveState().SetFillColor(ColorConstants.WHITE)
          .Rectangle(x, y, w, h).Fill().RestoreState();
    }

    /// <summary>
    /// Draws one line of text with its baseline starting at (x, y), with no wrapping or width
    /// check.
    /// </summary>
    static void Text(PdfCanvas cv, PdfFont f, string s, float x, float y, float size)
    {
        cv.SaveState().BeginText().SetFontAndSize(f, size).SetFillColor(Dark)
          .MoveText(x, y).ShowText(s).EndText().RestoreState();
    }

    /// <summary>İki parçalı (normal + koyu) metni merkezlenmiş olarak yazar.</summary>
    static void CenterTwo(PdfCanvas cv, PdfFont f1, string s1, float sz1,
                          PdfFont f2, string s2, float sz2, float cx, float y)
    {
        // Example: if the prefix measures 40 pt and the name 160 pt, the pair spans 200 pt. It
        // then starts at 414 − 100 = 314, and the name begins at 354.
        float w1 = f1.GetWidth(s1, sz1), w2 = f2.GetWidth(s2, sz2);
        float x = cx - (w1 + w2) / 2f;
        Text(cv, f1, s1, x, y, sz1);
        Text(cv, f2, s2, x + w1, y, sz2);
    }

    // ---------------- Font yükleme (Windows: Monotype Corsiva / macOS denk system path) ----------------
    enum FontKind { Corsiva, CorsivaBold, Times, TimesBold }
    readonly Dictionary<FontKind, PdfFont> _cache;

    /// <summary>
    /// Returns null when neither a platform font nor the bundled font could be loaded, and that
    /// null is cached as well.
    /// </summary>
    PdfFont? LoadFont(FontKind kind)
    {
        // Failed lookups are cached too, so a missing font is searched for only once per
        // certificate.
        if (_cache.TryGetValue(kind, out var cached)) return cached;

        PdfFont? result = TryFromCandidates(kind);
        _cache[kind] = result!;
        return result;
    }

    PdfFont? TryFromCandidates(FontKind kind)
    {
        // Candidates are tried in order and the first one that loads is returned, embedded with
        // Identity-H encoding so Turkish letters can be shown. Missing paths are skipped, and load
        // errors are logged at debug level before the next path is tried.
        foreach (var (path, ttcIndex) in Candidates(kind))
        {
            try
            {
                if (!File.Exists(path)) continue;
                // A non-negative index selects one face inside a font collection file; every
                // listed candidate uses -1, so the plain-file overload is taken.
                var program = ttcIndex >= 0 ? FontProgramFactory.CreateFont(path, ttcIndex, false)
                                            : FontProgramFactory.CreateFont(path);
                return PdfFontFactory.CreateFont(program, PdfEncodings.IDENTITY_H, PdfFontFactory.EmbeddingStrategy.FORCE_EMBEDDED);
            }
            catch (Exception ex) { _logger.LogDebug(ex, "font denen/atlandı: {Path}", path); }
        }
        // Son çare: app ile kopyalanmış Inter fontu
        try
        {
            // Last fallback is a font file in the Assets folder under the application's base
            // directory. Any error here is swallowed and null is returned.
            var interPath = System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "Inter-Regular.ttf");
            if (File.Exists(interPath))
                return PdfFontFactory.CreateFont(interPath, PdfEncodings.IDENTITY_H, PdfFontFactory.EmbeddingStrategy.FORCE_EMBEDDED);
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Lazily yields candidate paths for a font kind, Windows locations first and then macOS ones.
    /// Both script kinds share one list.
    /// </summary>
    static IEnumerable<(string Path, int TtcIndex)> Candidates(FontKind kind)
    {
        string win  = @"C:\Windows\Fonts\";
        string mac  = "/System/Library/Fonts/Supplemental/";
        switch (kind)
        {
            case FontKind.Corsiva:
            case FontKind.CorsivaBold:
                yield return (win + "mtcorsva.ttf", -1);               // Windows Monotype Corsiva
                yield return ("/Library/Fonts/Monotype Corsiva.ttf", -1);
                yield return (Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + "/Library/Fonts/Monotype Corsiva.ttf", -1);
                yield return (mac + "Times New Roman Italic.ttf", -1);  // mac'te corsiva yok
                break;
            case FontKind.Times:
                yield return (win + "times.ttf", -1);
                yield return (mac + "Times New Roman.ttf", -1);
                break;
            case FontKind.TimesBold:
                yield return (win + "timesbd.ttf", -1);
                yield return (mac + "Times New Roman Bold.ttf", -1);
                break;
        }
    }
}

/*
 * Turns one batch row into a signed certificate PDF and a PNG ID card, both written to the output
 * folder. ProcessRowAsync fills the certificate template through CertificateGeneratorService. It
 * signs the result with the demo signer or the token signer, then draws the card with SkiaSharp. A
 * thrown error, or a failure returned by the signer, becomes a failed BatchRowResult instead of an
 * exception, so the caller can go on with the next row.
 */
using SkiaSharp;
using WeldaLio.Shared.DTOs;

namespace WeldaLio.Agent.Services;

/// <summary>
/// On failure both byte arrays are null while both file names are still set.
/// </summary>
public record BatchRowResult(BatchRowProgress Progress, string CertName, byte[]? CertBytes, string CardName, byte[]? CardBytes);

/// <summary>Toplu işin bir satırı: sertifikayı üretir, imzalar ve kimlik kartını çizer.</summary>
public class BatchSigningService(
    IConfiguration config,
    CertificateGeneratorService generator,
    PdfSigningService signingService,
    DemoSigningService demoSigner,
    ILogger<BatchSigningService> logger)
{
    public async Task<BatchRowResult> ProcessRowAsync(
        BatchPersonRow person, Guid batchJobId, int page, float x, float y, float width, float height,
        string outputDir, string? pin, string driverPath, bool demoMode, string egitimMerkezi,
        SignatureAppearance? appearance = null)
    {
        // The names are built before the try block so Failed can report them. For example, row 7
        // becomes "007_<TcNo>_sertifika.pdf". Rows above 999 simply get more digits.
        string certName = $"{person.RowIndex:D3}_{person.TcNo}_sertifika.pdf", cardName = $"{person.RowIndex:D3}_{person.TcNo}_kimlik.png";
        BatchRowResult Failed(string? error) =>
            new(new(batchJobId, person.RowIndex, person.FullName, false, error, null, null), certName, null, cardName, null);
        try
        {
            // BelgeDate fills both the training start and end. A blank per-row training centre
            // falls back to the batch-wide egitimMerkezi. A missing Agent:MesulMudur setting
            // becomes an empty string.
            var data = new CertPersonData(person.FullName, person.BelgeNo, person.GecerlilikDate,
                person.BelgeDate, person.BelgeDate,
                string.IsNullOrWhiteSpace(person.EgitimMerkezi) ? egitimMerkezi : person.EgitimMerkezi,
                config["Agent:MesulMudur"] ?? "", person.QrUrl);
            // The template is read again from the Assets folder for every row.
            var template = await File.ReadAllBytesAsync(Path.Combine(AppContext.BaseDirectory, "Assets", "sertifika-sablon.pdf"));
            var cert = generator.Generate(template, data);

            // The command gets a fresh job id and the relative flag false, so page, x, y, width
            // and height are passed as given.
            var cmd = new SignPdfCommand(Guid.NewGuid(), Guid.Empty, "", page, x, y, width, height, false, cert, appearance);
            // A null PIN becomes an empty string for the token signer. The demo signer receives
            // neither PIN nor driver path.
            var signed = demoMode ? await demoSigner.SignAsync(cmd) : await signingService.SignAsync(cmd, pin ?? "", driverPath);
            // When the signer reports failure, its message is returned and no file is written.
            if (!signed.Success) return Failed(signed.ErrorMessage);

            // The card is drawn before either file is written. A bad photo therefore fails the row
            // before anything reaches the disk.
            var card = DrawIdCard(person);
            string certPath = Path.Combine(outputDir, certName), cardPath = Path.Combine(outputDir, cardName);
            await File.WriteAllBytesAsync(certPath, signed.SignedBytes!);
            await File.WriteAllBytesAsync(cardPath, card);
            return new(new(batchJobId, person.RowIndex, person.FullName, true, null, certPath, cardPath), certName, signed.SignedBytes, cardName, card);
        }
        catch (Exception ex)
        {
            // Exceptions from any step, including file I/O and drawing, are logged with the row
            // index and reported as a failed row.
            logger.LogError(ex, "Toplu satır hatası: {Row}", person.RowIndex);
            return Failed(ex.Message);
        }
    }

    /// <summary>Kimlik kartı (PNG): arka planı beyazlatılmış fotoğraf, ad, T.C. no, belge no ve geçerlilik.</summary>
    static byte[] DrawIdCard(BatchPersonRow p)
    {
        // The card is 860×540 pixels: a white background with a 4-pixel dark frame inset 10 pixels
        // from each edge.
        using var bmp = new SKBitmap(860, 540);
        using var canvas = new SKCanvas(bmp);
        canvas.Clear(SKColors.White);
        using var frame = new SKPaint { Color = new SKColor(0x28, 0x28, 0x28), Style = SKPaintStyle.Stroke, StrokeWidth = 4 };
        canvas.DrawRect(10, 10, 840, 520, frame);

        if (!string.IsNullOrEmpty(p.PhotoBase64))
        {
            // The photo's background is whitened before decoding. Invalid base64 throws a
            // FormatException, which fails the row. Undecodable image data gives null, and the
            // photo is then skipped.
            using var photo = SKBitmap.Decode(PhotoCutout.WhitenBackground(Convert.FromBase64String(p.PhotoBase64)));
            // The photo is stretched into a 240×300 box at (40,100) whatever its aspect ratio.
            if (photo != null) canvas.DrawBitmap(photo, new SKRect(40, 100, 280, 400));
        }

        // If the bundled font file cannot be loaded, the default typeface is used instead.
        using var face = SKTypeface.FromFile(Path.Combine(AppContext.BaseDirectory, "Assets", "Inter-Regular.ttf")) ?? SKTypeface.Default;
        using var text = new SKPaint { Color = frame.Color, IsAntialias = true, Typeface = face, TextSize = 30 };
        string[] lines = { p.FullName, $"T.C. No: {p.TcNo}", $"Belge No: {p.BelgeNo}", $"Geçerlilik: {p.GecerlilikDate:dd.MM.yyyy}" };
        // The four lines sit at x=320 with baselines 150, 220, 290 and 360, 70 pixels apart.
        for (int i = 0; i < lines.Length; i++)
            canvas.DrawText(lines[i], 320, 150 + i * 70, text);

        using var img = SKImage.FromBitmap(bmp);
        using var png = img.Encode(SKEncodedImageFormat.Png, 95);
        return png.ToArray();
    }
}

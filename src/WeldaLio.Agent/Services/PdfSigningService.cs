/*
 * Signs PDFs with a key held on a PKCS#11 token and produces a PAdES baseline-B signature with a
 * visible stamp. SignAsync does the whole job in one pass. GetCertChainForRemote,
 * SignMessageForRemote, ChainFromDer and SignPdfRemote expose the same steps separately, ending in
 * the shared SignPdf core. Every token access waits on Pkcs11Sync.Gate and releases it in a
 * finally, so only one caller talks to the driver at a time. The chain is ordered from a pool of
 * token certificates plus two process-wide CA lists: one bundled under Assets and one in a
 * per-user cache directory that CacheCaCerts fills from the certificates tokens have shown.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using iText.Bouncycastle.X509;
using iText.Commons.Bouncycastle.Cert;
using iText.Forms.Form.Element;
using iText.IO.Font;
using iText.Kernel.Colors;
using iText.Kernel.Font;
using iText.Kernel.Geom;
using iText.Kernel.Pdf;
using iText.Layout;
using iText.Layout.Borders;
using iText.Layout.Element;
using iText.Layout.Properties;
using iText.Signatures;
using Org.BouncyCastle.Crypto.Prng;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.X509;
using WeldaLio.Agent.Token;
using WeldaLio.Shared.DTOs;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using Microsoft.Extensions.Logging;

namespace WeldaLio.Agent.Services;

/// <summary>
/// Holds no per-instance state except the logger; the CA lists and the cache directory are static
/// and shared by all instances and threads.
/// </summary>
public class PdfSigningService
{
    private readonly ILogger<PdfSigningService> _logger;

    // CA sertifika listeleri process boyunca önbellekte tutulur.
    private static readonly object _caLock = new();

    // Paketlenmiş CA sertifikaları (Assets/ca-certs).
    private static List<X509Certificate>? _bundledCa;
    /// <summary>
    /// Both CA lists are loaded lazily under _caLock. Only _cachedCa is set back to null, by
    /// CacheCaCerts after it writes new files, so the next read reloads the directory.
    /// </summary>
    private static List<X509Certificate>? _cachedCa;

    // Token'dan görülen CA'ların kullanıcı-başı önbelleği — sonraki imzalarda da zincir tam kurulur.
    private static readonly string CaCacheDir = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".weldalio", "ca-cache");

    public PdfSigningService(ILogger<PdfSigningService> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Uses command.FileBytes and falls back to reading command.FilePath. Returns a SignPdfResult
    /// instead of throwing, because any exception becomes a failed result carrying ex.Message.
    /// </summary>
    public async Task<SignPdfResult> SignAsync(SignPdfCommand command, string pin, string driverPath)
    {
        try
        {
            var pdfBytes = command.FileBytes ?? await File.ReadAllBytesAsync(command.FilePath);
            byte[] signedPdf = [];

            // The gate is held for the whole token conversation, including the PDF signing, since
            // the external signature uses the open session. The finally releases it even on the
            // early Fail returns inside.
            await Pkcs11Sync.Gate.WaitAsync();
            try
            {
            var factories = new Pkcs11InteropFactories();
            using var library = Pkcs11Loader.Load(factories, driverPath);

            // Only the first slot with a token present is used; other attached tokens are ignored.
            var slots = library.GetSlotList(SlotsType.WithTokenPresent);
            if (slots.Count == 0)
                return Fail(command.JobId, "Token bulunamadı. Token takılı mı?");

            using var session = slots[0].OpenSession(SessionType.ReadOnly);
            session.Login(CKU.CKU_USER, pin);

            // The signing certificate is the X.509 certificate whose CKA_ID matches a key on the
            // token, so CA certificates stored beside it are not picked.
            var certHandle = FindCertificate(session, factories);
            if (certHandle == null)
                return Fail(command.JobId, "Token'da imza sertifikası bulunamadı.");

            var privKeyHandle = FindPrivateKey(session, factories);
            if (privKeyHandle == null)
                return Fail(command.JobId, "Token'da özel anahtar bulunamadı.");

            var certDer = ReadCertificateDer(session, certHandle, factories);
            var parser = new X509CertificateParser();
            var bcCert = parser.ReadCertificate(certDer);

            // Token'daki tüm sertifikaları oku, kök CA bul, zinciri gömüleştir
            var allTokenCerts = ReadAllCerts(session, factories);

            // Token'dan gördüğümüz CA'ları global cache'te tut — sonraki imzalarda
            // token'a her istek tekrar sormadan zinciri tam kurabilelim
            CacheCaCerts(allTokenCerts, bcCert);

            // Pool order matters because OrderChain takes the first subject match. Token
            // certificates therefore win over bundled ones, and bundled ones win over cached ones.
            var poolForChain = new List<X509Certificate>(allTokenCerts);
            poolForChain.AddRange(BundledCaCerts());
            poolForChain.AddRange(CachedCaCerts());
            var itextChain = BuildChain(bcCert, poolForChain);
            _logger.LogInformation("İmza zinciri: {Count} sertifika gömülüyor", itextChain.Length);

            var signerName = ExtractCn(bcCert) ?? "İmza Sahibi";

            var externalSignature = new Pkcs11ExternalSignature(session, privKeyHandle, factories, _logger);

            signedPdf = SignPdf(pdfBytes, itextChain, externalSignature, command, signerName, _logger);

            session.Logout();
            }
            finally { Pkcs11Sync.Gate.Release(); }

            _logger.LogInformation("PDF imzalandı: {JobId}", command.JobId);
            return new SignPdfResult(command.JobId, true, null, null, signedPdf);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "İmzalama hatası: {JobId}", command.JobId);
            return Fail(command.JobId, ex.Message);
        }
    }

    // ============================================================
    // ORTAK İMZALAMA ÇEKİRDEĞİ (yerel + uzak)
    // ============================================================

    /// <summary>
    /// PDF bytes + imzacı sertifika zinciri + dış imza sağlayıcı + görünür alan parametreleri
    /// → imzalanmış PDF bytes.
    /// </summary>
    public byte[] SignPdfRemote(byte[] pdfBytes, IX509Certificate[] chain, IExternalSignature externalSig,
                                SignPdfCommand cmd, string signerName)
        => SignPdf(pdfBytes, chain, externalSig, cmd, signerName, _logger);

    /// <summary>
    /// Runs entirely in memory. PdfPadesSigner reads the input bytes and writes the signed document
    /// into outputStream, whose contents are returned after signing finishes. ResolveRect reopens
    /// the same bytes on its own to learn the page size.
    /// </summary>
    private static byte[] SignPdf(byte[] pdfBytes, IX509Certificate[] chain,
                                  IExternalSignature externalSig, SignPdfCommand cmd,
                                  string signerName, ILogger logger)
    {
        using var inputStream  = new MemoryStream(pdfBytes);
        using var outputStream = new MemoryStream();

        var reader = new PdfReader(inputStream);
        var stamper = new PdfPadesSigner(reader, outputStream);

        var rect = ResolveRect(pdfBytes, cmd);

        // The field name embeds the job Guid in N format (32 hex digits, no hyphens), so each job
        // adds a distinct signature field.
        var signerProps = new SignerProperties()
            .SetFieldName($"OtoSig_{cmd.JobId:N}")
            .SetPageNumber(cmd.PageNumber)
            .SetPageRect(rect)
            .SetSignatureAppearance(BuildAppearance(rect, signerName, cmd.Appearance))
            .SetReason("WeldaLio ile imzalandı")
            .SetLocation("Türkiye");

        // PAdES B-B profili.
        stamper.SignWithBaselineBProfile(signerProps, chain, externalSig);

        return outputStream.ToArray();
    }

    // ============================================================
    // APPEARANCE
    // ============================================================

    // Görünen ad biçimi:
    // (a) tek kelime: tamamı BÜYÜK harf
    // (b) 2+ kelime: son kelime (soyad) BÜYÜK, öncekiler baş harf büyük, kalanı küçük (tr-TR)
    private static string FormatSignerName(string name)
    {
        // Null gives an empty string, and an all-whitespace name comes back unchanged. Only spaces
        // separate words, and runs of spaces collapse because empty entries are dropped. tr-TR
        // casing maps i to İ, so "ismail" becomes "İSMAİL" and "ayse nur kaya" becomes "Ayse Nur
        // KAYA".
        if (string.IsNullOrWhiteSpace(name)) return name ?? "";
        var tr = new CultureInfo("tr-TR");
        var tokens = name.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);

        if (tokens.Length == 1)
            return tokens[0].ToUpper(tr); // tek kelime → tamamı büyük

        for (int i = 0; i < tokens.Length - 1; i++)
        {
            var token = tokens[i];
            tokens[i] = token.Substring(0, 1).ToUpper(tr) + (token.Length > 1 ? token.Substring(1).ToLower(tr) : "");
        }
        tokens[tokens.Length - 1] = tokens[tokens.Length - 1].ToUpper(tr);
        return string.Join(' ', tokens);
    }

    /// <summary>
    /// Builds the font anew on every call. A missing file or any exception yields null, which sends
    /// BuildAppearance down its plain-text path.
    /// </summary>
    internal static PdfFont? LoadTrFont()
    {
        try
        {
            // Türkçe glifler için gömülü TTF (Identity-H + embed).
            // Dosya yoksa null döner ve varsayılan font yoluna düşülür.
            string path = System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "Inter-Regular.ttf");
            return File.Exists(path)
                ? PdfFontFactory.CreateFont(path, PdfEncodings.IDENTITY_H, PdfFontFactory.EmbeddingStrategy.FORCE_EMBEDDED)
                : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// A null appearance takes every default: caption above the name, name formatting on, no frame,
    /// bold, automatic size. An empty TopText drops the caption line entirely, while a null TopText
    /// gets the default caption.
    /// </summary>
    internal static SignatureFieldAppearance BuildAppearance(Rectangle rect, string signerName, SignatureAppearance? ap)
    {
        string topText  = ap?.TopText    ?? "Dijital olarak imzalayan";
        bool   doFormat = ap?.FormatName ?? true;
        bool   showFrame = ap?.ShowFrame ?? false;
        bool   bold      = ap?.Bold      ?? true;
        float  userFontSize = ap?.FontSizePt ?? 0f;           // 0 → otomatik font

        var displayName = doFormat ? FormatSignerName(signerName) : (signerName ?? "");
        var lines = string.IsNullOrEmpty(topText) ? [displayName] : new[] { topText, displayName };
        var content = string.Join('\n', lines);
        var sigApp      = new SignatureFieldAppearance("");
        sigApp.SetBackgroundColor(ColorConstants.WHITE);
        Border border = showFrame ? new SolidBorder(ColorConstants.BLACK, 0.75f) : Border.NO_BORDER;
        sigApp.SetBorder(border);

        var trFont = LoadTrFont();
        if (trFont == null)
        {
            // Gömülü font yoksa varsayılan font ile düz metin.
            sigApp.SetContent(content);
            // Without the embedded font, a zero size leaves the size to iText's default rather
            // than fitting it to the box.
            if (userFontSize > 0) sigApp.SetProperty(Property.FONT_SIZE, UnitValue.CreatePointValue(userFontSize));
            sigApp.SetFontColor(ColorConstants.BLACK);
            sigApp.SetTextAlignment(TextAlignment.CENTER);
            sigApp.SetProperty(Property.BOLD_SIMULATION, bold);
            return sigApp;
        }

        float boxWidth = rect.GetWidth();
        float boxHeight = rect.GetHeight();

        float fontSize = userFontSize;
        if (fontSize <= 0f)
        {
            // Otomatik font: padding = min(genişlik,yükseklik)*0.06; tüm satırlar hem
            // yüksekliğe (satır adımı 1.22) hem genişliğe sığan en büyük font, en az 4.
            float pad = MathF.Max(2f, MathF.Min(boxWidth, boxHeight) * 0.06f);
            float innerWidth = MathF.Max(1f, boxWidth - 2f * pad);
            float innerHeight = MathF.Max(1f, boxHeight - 2f * pad);
            // Example: a 150 × 50 box gives pad max(2, 3) = 3 and an inner area of 144 × 44. With
            // two lines, the height limit is 44 / 2.44 ≈ 18.0.
            fontSize = innerHeight / (lines.Length * 1.22f);
            foreach (var satirIcerik in lines)
            {
                if (satirIcerik.Length == 0) continue;
                float lineWidth = trFont.GetWidth(satirIcerik, 10f);
                if (lineWidth > 0f) fontSize = MathF.Min(fontSize, 10f * MathF.Max(1f, innerWidth) / lineWidth);
            }
            // The 4 pt floor applies even when text at that size overflows a very small box.
            fontSize = MathF.Max(4f, fontSize);
        }

        // Leading is fixed at the same 1.22 step used to compute the size, so the lines take the
        // height the calculation assumed.
        var paragraph = new Paragraph(content)
            .SetFont(trFont)
            .SetFontSize(fontSize)
            .SetFixedLeading(fontSize * 1.22f)
            .SetTextAlignment(TextAlignment.CENTER)
            .SetFontColor(ColorConstants.BLACK)
            .SetMargin(0f);
        paragraph.SetProperty(Property.BOLD_SIMULATION, bold);

        // Metin hücrede dikeyde ortalanır; çerçeve varsa hücre yüksekliğinden 1.5 pt düşülür.
        float cellH = showFrame ? boxHeight - 1.5f : boxHeight;
        // The 1.5 pt taken off when framed equals the 0.75 pt border counted at both top and
        // bottom.
        var cell = new Cell()
            .Add(paragraph)
            .SetVerticalAlignment(VerticalAlignment.MIDDLE)
            .SetHeight(cellH)
            .SetBorder(Border.NO_BORDER)
            .SetPadding(0);

        // Tablo alanı doldurur (%100 genişlik).
        var table = new Table(1, false).SetFixedLayout().SetWidth(UnitValue.CreatePercentValue(100f));
        table.AddCell(cell);

        var container = new Div().Add(table).SetMargin(0).SetPadding(0);
        sigApp.SetContent(container);
        return sigApp;
    }

    /// <summary>Göreli koordinatlar (0..1) sayfa boyutuna göre mutlak dikdörtgene çevrilir.</summary>
    internal static Rectangle ResolveRect(byte[] pdfBytes, SignPdfCommand cmd)
    {
        // In absolute mode the command's numbers pass straight through as PDF points.
        if (!cmd.Relative)
            return new Rectangle(cmd.X, cmd.Y, cmd.Width, cmd.Height);

        try
        {
            using var doc = new PdfDocument(new PdfReader(new MemoryStream(pdfBytes)));
            // An out-of-range page number is clamped, so page 0 measures page 1 and a too-large
            // number measures the last page.
            int p = Math.Clamp(cmd.PageNumber, 1, doc.GetNumberOfPages());
            var ps = doc.GetPage(p).GetPageSize();
            // Example: on a 595 × 842 page with its origin at 0, X 0.1, Y 0.05, Width 0.3 and
            // Height 0.08 give a rectangle at (59.5, 42.1) sized 178.5 × 67.36. Y counts up from
            // the bottom edge.
            float x = ps.GetLeft() + cmd.X * ps.GetWidth();
            float y = ps.GetBottom() + cmd.Y * ps.GetHeight();
            float w = cmd.Width * ps.GetWidth();
            float h = cmd.Height * ps.GetHeight();
            return new Rectangle(x, y, w, h);
        }
        catch
        {
            // If the PDF cannot be opened, values meant as fractions are used as points.
            return new Rectangle(cmd.X, cmd.Y, cmd.Width, cmd.Height);
        }
    }

    /// <summary>
    /// Returns the first CN value of the subject, or null when there is none or reading fails;
    /// callers supply their own fallback name.
    /// </summary>
    static string? ExtractCn(X509Certificate cert)
    {
        try
        {
            var cns = cert.SubjectDN.GetValueList(Org.BouncyCastle.Asn1.X509.X509Name.CN);
            return cns.Count > 0 ? cns[0]?.ToString() : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Collects the CKA_ID of every private and public key object as hex, then returns the first
    /// X.509 certificate whose ID is in that set. If none matches, it falls back to the first
    /// certificate found. It returns null only when the token holds no X.509 certificate.
    /// </summary>
    static IObjectHandle? FindCertificate(ISession session, Pkcs11InteropFactories f)
    {
        var attrs = new List<IObjectAttribute>
        {
            f.ObjectAttributeFactory.Create(CKA.CKA_CLASS,       CKO.CKO_CERTIFICATE),
            f.ObjectAttributeFactory.Create(CKA.CKA_CERTIFICATE_TYPE, CKC.CKC_X_509)
        };
        string Id(IObjectHandle h) => Convert.ToHexString(session.GetAttributeValue(h, new List<CKA> { CKA.CKA_ID })[0].GetValueAsByteArray() ?? []);
        var keyIds = new[] { CKO.CKO_PRIVATE_KEY, CKO.CKO_PUBLIC_KEY }
            .SelectMany(c => session.FindAllObjects(new List<IObjectAttribute> { f.ObjectAttributeFactory.Create(CKA.CKA_CLASS, c) }))
            .Select(Id).ToHashSet();
        var certs = session.FindAllObjects(attrs);
        return certs.FirstOrDefault(c => keyIds.Contains(Id(c))) ?? certs.FirstOrDefault();
    }

    /// <summary>
    /// Takes the first private key allowed to sign. It is found independently of the certificate,
    /// so with several keys the driver's reporting order decides.
    /// </summary>
    static IObjectHandle? FindPrivateKey(ISession session, Pkcs11InteropFactories f)
    {
        var attrs = new List<IObjectAttribute>
        {
            f.ObjectAttributeFactory.Create(CKA.CKA_CLASS,  CKO.CKO_PRIVATE_KEY),
            f.ObjectAttributeFactory.Create(CKA.CKA_SIGN,   true)
        };
        return session.FindAllObjects(attrs).FirstOrDefault();
    }

    /// <summary>
    /// A certificate object's CKA_VALUE holds its DER encoding, which callers hand to
    /// X509CertificateParser.
    /// </summary>
    static byte[] ReadCertificateDer(ISession session, IObjectHandle certHandle, Pkcs11InteropFactories f)
    {
        var attrs = session.GetAttributeValue(certHandle, new List<CKA> { CKA.CKA_VALUE });
        return attrs[0].GetValueAsByteArray();
    }

    /// <summary>
    /// Returns every parsable X.509 certificate on the token, the signing certificate included.
    /// Objects that cannot be read or parsed are dropped one at a time without failing the call.
    /// </summary>
    static List<X509Certificate> ReadAllCerts(ISession session, Pkcs11InteropFactories f)
    {
        var result = new List<X509Certificate>();
        var parser = new X509CertificateParser();
        var attrs = new List<IObjectAttribute>
        {
            f.ObjectAttributeFactory.Create(CKA.CKA_CLASS,            CKO.CKO_CERTIFICATE),
            f.ObjectAttributeFactory.Create(CKA.CKA_CERTIFICATE_TYPE, CKC.CKC_X_509)
        };
        foreach (var h in session.FindAllObjects(attrs))
        {
            try
            {
                var val = session.GetAttributeValue(h, new List<CKA> { CKA.CKA_VALUE });
                result.Add(parser.ReadCertificate(val[0].GetValueAsByteArray()));
            }
            catch { /* skip */ }
        }
        return result;
    }

    /// <summary>
    /// Leaf'ten yukarı doğru CA sertifikalarını takip eder ve sıralı zinciri
    /// iText sertifika tipine (X509CertificateBC) sarar.
    /// </summary>
    static IX509Certificate[] BuildChain(X509Certificate leaf, List<X509Certificate> pool)
        => OrderChain(leaf, pool).Select(c => (IX509Certificate)new X509CertificateBC(c)).ToArray();

    /// <summary>
    /// Walks up from the leaf and stops at a self-signed certificate, or when no pool entry has a
    /// subject equal to the current issuer. The Same check keeps a certificate from entering twice,
    /// which matters because the pool joins lists that can overlap. At most ten issuers are added,
    /// so a chain has at most eleven entries; leaf, intermediate and self-signed root give three.
    /// </summary>
    static List<X509Certificate> OrderChain(X509Certificate leaf, List<X509Certificate> pool)
    {
        var ordered = new List<X509Certificate> { leaf };
        var current = leaf;
        for (int depth = 0; depth < 10; depth++)
        {
            if (current.IssuerDN.Equivalent(current.SubjectDN)) break;
            var issuer = pool.FirstOrDefault(c => c.SubjectDN.Equivalent(current.IssuerDN)
                                              && !ordered.Any(o => Same(o, c)));
            if (issuer == null) break;
            ordered.Add(issuer);
            current = issuer;
        }
        return ordered;
    }

    /// <summary>
    /// Token'daki imza sertifikasının zincirini (token CA'ları + paketlenmiş + önbellekteki CA'lar)
    /// DER listesi olarak döner.
    /// </summary>
    public static RemoteCertResult GetCertChainForRemote(string driverPath)
    {
        // Blocks the calling thread on the gate, unlike SignAsync, and never logs in, so reading
        // the chain needs no PIN.
        Pkcs11Sync.Gate.Wait();
        try
        {
            var factories = new Pkcs11InteropFactories();
            using var library = Pkcs11Loader.Load(factories, driverPath);
            var slots = library.GetSlotList(SlotsType.WithTokenPresent);
            if (slots.Count == 0) throw new InvalidOperationException("Token bulunamadı.");
            using var session = slots[0].OpenSession(SessionType.ReadOnly);

            var certHandle = FindCertificate(session, factories) ?? throw new InvalidOperationException("Sertifika yok.");
            var cert = new X509CertificateParser().ReadCertificate(ReadCertificateDer(session, certHandle, factories));

            var pool = ReadAllCerts(session, factories);
            // CacheCaCerts runs before CachedCaCerts, so any CA newly written from this token is
            // included when the list reloads.
            CacheCaCerts(pool, cert);
            pool.AddRange(BundledCaCerts());
            pool.AddRange(CachedCaCerts());

            // The list runs from the leaf to the highest issuer found, as DER encodings.
            var der = OrderChain(cert, pool).Select(c => c.GetEncoded()).ToList();
            return new RemoteCertResult(der);
        }
        finally { Pkcs11Sync.Gate.Release(); }
    }

    /// <summary>Verilen mesajı token'daki özel anahtarla imzalar.</summary>
    public static byte[] SignMessageForRemote(string driverPath, string pin, byte[] message)
    {
        Pkcs11Sync.Gate.Wait();
        try
        {
            var factories = new Pkcs11InteropFactories();
            using var library = Pkcs11Loader.Load(factories, driverPath);
            var slots = library.GetSlotList(SlotsType.WithTokenPresent);
            if (slots.Count == 0) throw new InvalidOperationException("Token bulunamadı.");
            using var session = slots[0].OpenSession(SessionType.ReadOnly);

            // Login comes before the key search and Logout after the signature, all while the gate
            // is held.
            session.Login(CKU.CKU_USER, pin);
            var priv = FindPrivateKey(session, factories) ?? throw new InvalidOperationException("Özel anahtar yok.");
            var sig = new Pkcs11ExternalSignature(session, priv, factories, null);
            var bytes = sig.Sign(message);
            session.Logout();
            return bytes;
        }
        finally { Pkcs11Sync.Gate.Release(); }
    }

    /// <summary>DER sertifika listesini iText sertifika zincirine çevirir.</summary>
    public static IX509Certificate[] ChainFromDer(IEnumerable<byte[]> der)
    {
        // Keeps the input order, so the leaf must come first, as GetCertChainForRemote produces
        // it.
        var parser = new X509CertificateParser();
        return der.Select(d => (IX509Certificate)new X509CertificateBC(parser.ReadCertificate(d))).ToArray();
    }

    /// <summary>Listedeki ilk (leaf) sertifikanın CN'i.</summary>
    public static string? LeafCn(IEnumerable<byte[]> der)
    {
        // An empty sequence gives null; only the first entry is parsed.
        var leaf = der.FirstOrDefault();
        return leaf == null ? null : ExtractCn(new X509CertificateParser().ReadCertificate(leaf));
    }

    /// <summary>
    /// Two certificates count as the same when both serial number and issuer name match; the
    /// encoded bytes are not compared.
    /// </summary>
    static bool Same(X509Certificate a, X509Certificate b)
        => a.SerialNumber.Equals(b.SerialNumber) && a.IssuerDN.Equivalent(b.IssuerDN);

    /// <summary>Paketlenmiş CA'lar (Assets/ca-certs). Klasör yoksa boş liste.</summary>
    static List<X509Certificate> BundledCaCerts()
    {
        // Checked once without the lock and again inside it through ??=, so only one caller reads
        // the folder. A missing folder caches an empty list, which is never retried.
        if (_bundledCa != null) return _bundledCa;
        lock (_caLock) return _bundledCa ??= LoadCertsFromDir(System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "ca-certs"));
    }

    /// <summary>Kullanıcı önbelleğindeki CA'lar.</summary>
    static List<X509Certificate> CachedCaCerts()
    {
        // Unlike the bundled list, this one can be reset to null by CacheCaCerts, after which the
        // next call rereads the directory.
        if (_cachedCa != null) return _cachedCa;
        lock (_caLock) return _cachedCa ??= LoadCertsFromDir(CaCacheDir);
    }

    /// <summary>Token'dan gelen (imza sertifikası hariç) CA'ları kullanıcı önbelleğine kopyala.
    /// Kalıcı — bir kez gördüysek sonra zincir eksiksiz.</summary>
    static void CacheCaCerts(List<X509Certificate> tokenCerts, X509Certificate leaf)
    {
        try
        {
            // Every token certificate except the leaf is treated as a CA and written to the cache.
            var intermediates = tokenCerts.Where(c => !Same(c, leaf)).ToList();
            if (intermediates.Count == 0) return;
            Directory.CreateDirectory(CaCacheDir);
            bool added = false;
            foreach (var c in intermediates)
            {
                var der = c.GetEncoded();
                // Files are named by the SHA-1 hex of the DER, so a certificate seen again maps to
                // the same file and is not rewritten.
                var file = System.IO.Path.Combine(CaCacheDir, Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(der)) + ".cer");
                if (!File.Exists(file)) { File.WriteAllBytes(file, der); added = true; }
            }
            // The reset happens only when a new file was written, so repeated signing with known
            // CAs keeps the loaded list.
            if (added) lock (_caLock) _cachedCa = null; // yeniden oku
        }
        catch { /* cache yazılamadı — sadece token CA'larıyla imzalanır */ }
    }

    static List<X509Certificate> LoadCertsFromDir(string dir)
    {
        var result = new List<X509Certificate>();
        if (!Directory.Exists(dir)) return result;
        var parser = new X509CertificateParser();
        foreach (var f in Directory.EnumerateFiles(dir))
        {
            try
            {
                using var fs = File.OpenRead(f);
                // A file may hold several certificates, and all of them are added. A file that
                // fails to open or parse is skipped.
                foreach (var c in parser.ReadCertificates(fs)) result.Add(c);
            }
            catch { /* bozuk dosya — atlanır */ }
        }
        return result;
    }

    /// <summary>
    /// Failure results carry no signed bytes and put the message in the fourth position of
    /// SignPdfResult.
    /// </summary>
    static SignPdfResult Fail(Guid jobId, string msg) =>
        new(jobId, false, null, msg, null);
}

/*
 * Signs a PDF with a locally generated RSA key and self-signed certificate rather than a token,
 * returning the signed bytes in a SignPdfResult. EnsureCert creates the key pair and certificate
 * once per instance under a lock, and SignAsync reuses them for every document. The field
 * rectangle and visible appearance come from PdfSigningService, and the signature is written as a
 * PAdES baseline B signature. Exceptions do not propagate; they come back as a failed result
 * carrying the exception message.
 */
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using iText.Kernel.Pdf;
using iText.Signatures;
using iText.Bouncycastle.X509;
using iText.Bouncycastle.Crypto;
using WeldaLio.Shared.DTOs;

namespace WeldaLio.Agent.Services;

public class DemoSigningService
{
    private readonly ILogger<DemoSigningService> _logger;
    private AsymmetricCipherKeyPair? _keyPair;
    private Org.BouncyCastle.X509.X509Certificate? _cert;
    private readonly object _lock;

    public DemoSigningService(ILogger<DemoSigningService> logger) { _logger = logger; _lock = new object(); }

    /// <summary>
    /// Double-checked creation: the outer check skips the lock once a certificate exists, and the
    /// inner one stops a thread that waited on the lock from generating a second one.
    /// </summary>
    private void EnsureCert()
    {
        if (_cert != null) return;
        lock (_lock)
        {
            if (_cert != null) return;
            var keyGen = new RsaKeyPairGenerator();
            keyGen.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
            _keyPair = keyGen.GenerateKeyPair();
            var gen = new X509V3CertificateGenerator();
            // The serial number is the current UTC tick count, and Abs keeps it non-negative.
            gen.SetSerialNumber(BigInteger.ValueOf(Math.Abs(DateTime.UtcNow.Ticks)));
            var dn = new X509Name("CN=WeldaLio Demo Imza, O=Telrenix, C=TR");
            gen.SetIssuerDN(dn); gen.SetSubjectDN(dn);
            // Validity starts one day before creation and ends three years after it.
            gen.SetNotBefore(DateTime.UtcNow.AddDays(-1)); gen.SetNotAfter(DateTime.UtcNow.AddYears(3));
            gen.SetPublicKey(_keyPair.Public);
            var sigFactory = new Asn1SignatureFactory("SHA256WITHRSA", _keyPair.Private, new SecureRandom());
            _cert = gen.Generate(sigFactory);
            _logger.LogWarning("DEMO imza sertifikası üretildi (token YOK — yalnızca test amaçlı).");
        }
    }

    public async Task<SignPdfResult> SignAsync(SignPdfCommand command)
    {
        try
        {
            EnsureCert();
            // Uses the in-memory bytes when present and otherwise reads FilePath; if both are null
            // the read throws and the catch returns a failed result.
            var fileBytes = command.FileBytes ?? await File.ReadAllBytesAsync(command.FilePath!);
            using var ms = new MemoryStream(fileBytes);
            using var output = new MemoryStream();
            var reader = new PdfReader(ms);
            var stamper = new iText.Signatures.PdfPadesSigner(reader, output);

            var rect = PdfSigningService.ResolveRect(fileBytes, command);

            var appearance = PdfSigningService.BuildAppearance(rect, "Demo Kullanıcı", command.Appearance);

            // The field name embeds the job id in N format, 32 hex digits without hyphens, so each
            // job gets its own field.
            var signerProps = new SignerProperties()
                .SetFieldName($"OtoSigDemo_{command.JobId:N}")
                .SetPageNumber(command.PageNumber)
                .SetPageRect(rect)
                .SetSignatureAppearance(appearance)
                .SetReason("WeldaLio DEMO imza (token yok)")
                .SetLocation("Türkiye");

            // The chain holds only the self-signed certificate, which is both issuer and subject.
            var chain = new iText.Commons.Bouncycastle.Cert.IX509Certificate[] { new X509CertificateBC(_cert!) };
            var signature = new iText.Signatures.PrivateKeySignature(new PrivateKeyBC(_keyPair!.Private), "SHA256");
            stamper.SignWithBaselineBProfile(signerProps, chain, signature);

            _logger.LogInformation("PDF DEMO imzalandı: {JobId}", command.JobId);
            return new SignPdfResult(command.JobId, true, null, null, output.ToArray());
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Demo imzalama hatası: {JobId}", command.JobId);
            return new SignPdfResult(command.JobId, false, null, ex.Message, null);
        }
    }
}

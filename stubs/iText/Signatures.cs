// iText 8 yerine geçen stand-in (stubs/iText): PAdES B-B görünür imza; PDF'i PDFsharp 6.2.4
// (PdfSharp.Pdf.Signatures) yazar, CMS/PKCS#7 imza yapısını BouncyCastle ile kurar.
using iText.Commons.Bouncycastle.Cert;
using iText.Forms.Form.Element;
using iText.Kernel.Geom;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.Ess;
using PkcsObjectIdentifiers = Org.BouncyCastle.Asn1.Pkcs.PkcsObjectIdentifiers;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using PdfSharp.Drawing;
using PdfSharp.Pdf.Annotations;
using PdfSharp.Pdf.Signatures;
using BcCertificate = Org.BouncyCastle.X509.X509Certificate;
using CmsAttribute = Org.BouncyCastle.Asn1.Cms.Attribute;
using PS = PdfSharp.Pdf;

namespace iText.Commons.Bouncycastle.Cert
{
    public interface IX509Certificate
    {
        byte[] GetEncoded();
    }
}

namespace iText.Bouncycastle.X509
{
    public class X509CertificateBC(BcCertificate certificate) : IX509Certificate
    {
        public BcCertificate GetCertificate() => certificate;
        public byte[] GetEncoded() => certificate.GetEncoded();
    }
}

namespace iText.Bouncycastle.Crypto
{
    public class PrivateKeyBC(AsymmetricKeyParameter privateKey)
    {
        public AsymmetricKeyParameter GetPrivateKey() => privateKey;
    }
}

namespace iText.Signatures
{
    using iText.Bouncycastle.Crypto;
    using iText.Kernel.Pdf;

    public interface ISignatureMechanismParams { }

    public interface IExternalSignature
    {
        string GetDigestAlgorithmName();
        string GetSignatureAlgorithmName();
        ISignatureMechanismParams? GetSignatureMechanismParameters();
        /// <summary>Signs the message (the DER-encoded signed attributes), hashing it itself.</summary>
        byte[] Sign(byte[] message);
    }

    /// <summary>RSA PKCS#1 v1.5 with the given digest (e.g. "SHA256"), done by BouncyCastle.</summary>
    public class PrivateKeySignature : IExternalSignature
    {
        readonly AsymmetricKeyParameter _key;
        readonly string _digest;

        public PrivateKeySignature(PrivateKeyBC privateKey, string hashAlgorithm)
        {
            _key = privateKey.GetPrivateKey();
            // Only an RSA private key is accepted here, unlike iText's PrivateKeySignature, which
            // also signs with elliptic-curve keys.
            if (_key is not RsaKeyParameters { IsPrivate: true })
                throw new NotSupportedException("Yalnızca RSA özel anahtarı destekleniyor.");
            var oid = DigestUtilities.GetObjectIdentifier(hashAlgorithm)
                      ?? throw new ArgumentException("Bilinmeyen özet algoritması: " + hashAlgorithm);
            _digest = DigestUtilities.GetAlgorithmName(oid);
        }

        public string GetDigestAlgorithmName() => _digest;
        public string GetSignatureAlgorithmName() => "RSA";
        public ISignatureMechanismParams? GetSignatureMechanismParameters() => null;

        public byte[] Sign(byte[] message)
        {
            var signer = new RsaDigestSigner(DigestUtilities.GetDigest(_digest));
            signer.Init(true, _key);
            signer.BlockUpdate(message, 0, message.Length);
            return signer.GenerateSignature();
        }
    }

    public class SignerProperties
    {
        internal string? FieldName, Reason, Location;
        internal int PageNumber = 1;
        internal Rectangle? PageRect;
        internal SignatureFieldAppearance? Appearance;

        /// <summary>Kept, but PDFsharp names the field itself ("Signature1", ...).</summary>
        public SignerProperties SetFieldName(string fieldName) { FieldName = fieldName; return this; }
        public SignerProperties SetPageNumber(int pageNumber) { PageNumber = pageNumber; return this; }
        /// <summary>PDF points, origin bottom-left.</summary>
        public SignerProperties SetPageRect(Rectangle pageRect) { PageRect = pageRect; return this; }
        public SignerProperties SetSignatureAppearance(SignatureFieldAppearance appearance) { Appearance = appearance; return this; }
        public SignerProperties SetReason(string reason) { Reason = reason; return this; }
        public SignerProperties SetLocation(string location) { Location = location; return this; }
    }

    /// <summary>
    /// Signs with PDFsharp's signature handler: the whole PDF is rewritten (not an incremental
    /// update) with a visible signature field whose /Contents is a detached CMS built here.
    /// </summary>
    public class PdfPadesSigner(PdfReader reader, Stream outputStream)
    {
        public void SignWithBaselineBProfile(SignerProperties properties, IX509Certificate[] chain, IExternalSignature externalSignature)
        {
            if (chain.Length == 0) throw new ArgumentException("Sertifika zinciri boş.", nameof(chain));
            var parser = new Org.BouncyCastle.X509.X509CertificateParser();
            var certs = chain.Select(c => parser.ReadCertificate(c.GetEncoded())).ToList();

            using var doc = PdfSharp.Pdf.IO.PdfReader.Open(reader.Stream, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Modify);
            if (properties.PageNumber < 1 || properties.PageNumber > doc.PageCount)
                throw new ArgumentOutOfRangeException(nameof(properties), $"Sayfa {properties.PageNumber} yok (1..{doc.PageCount}).");
            var r = properties.PageRect;
            var options = new DigitalSignatureOptions
            {
                PageIndex = properties.PageNumber - 1,
                // PDFsharp takes this rectangle in PDF user space (bottom-left origin), as iText does.
                Rectangle = r == null ? new XRect() : new XRect(r.GetLeft(), r.GetBottom(), r.GetWidth(), r.GetHeight()),
                Reason = properties.Reason ?? "",
                Location = properties.Location ?? "",
                AppearanceHandler = new AppearanceHandler(doc, properties.Appearance),
            };
            DigitalSignatureHandler.ForDocument(doc, new CmsSigner(certs, externalSignature), options);
            doc.Save(outputStream, false);
        }
    }

    /// <summary>Draws the SignatureFieldAppearance into the field's appearance form.</summary>
    sealed class AppearanceHandler(PS.PdfDocument doc, SignatureFieldAppearance? appearance) : IAnnotationAppearanceHandler
    {
        public void DrawAppearance(XGraphics gfx, XRect rect)
        {
            // PDFsharp passes the page rectangle; the form itself starts at (0,0).
            appearance?.Draw(gfx, new XRect(0, 0, rect.Width, rect.Height));
            // The signature dictionary already exists at this point: mark it as a PAdES (CAdES) signature.
            foreach (var sig in doc.Internals.GetAllObjects().OfType<PdfSignature2>())
                sig.Elements.SetName("/SubFilter", "/ETSI.CAdES.detached");
        }
    }

    /// <summary>
    /// Builds the detached CMS SignedData: digest of the byte ranges, signed attributes
    /// (content-type, message-digest, signing-certificate-v2), signature from the external
    /// signature over the DER-encoded attributes, and the whole chain in the certificates set.
    /// </summary>
    sealed class CmsSigner(List<BcCertificate> chain, IExternalSignature external) : IDigitalSigner
    {
        public string CertificateName => chain[0].SubjectDN.ToString();

        public Task<int> GetSignatureSizeAsync()
        {
            int sig = chain[0].GetPublicKey() is RsaKeyParameters rsa ? (rsa.Modulus.BitLength + 7) / 8 : 512;
            return Task.FromResult(chain.Sum(c => c.GetEncoded().Length) + sig + 2048);
        }

        public Task<byte[]> GetSignatureAsync(Stream stream)
        {
            if (external.GetSignatureAlgorithmName() != "RSA")
                throw new NotSupportedException("Yalnızca RSA imzası destekleniyor.");
            var digestOid = DigestUtilities.GetObjectIdentifier(external.GetDigestAlgorithmName())
                            ?? throw new NotSupportedException("Bilinmeyen özet: " + external.GetDigestAlgorithmName());
            var digest = DigestUtilities.GetDigest(digestOid);
            stream.Position = 0; // PDFsharp hands the ranged stream over positioned at its end
            var buf = new byte[81920];
            for (int n; (n = stream.Read(buf, 0, buf.Length)) > 0;) digest.BlockUpdate(buf, 0, n);

            var leaf = chain[0];
            var certId = new EssCertIDv2(DigestUtilities.CalculateDigest("SHA-256", leaf.GetEncoded()),
                new IssuerSerial(new GeneralNames(new GeneralName(leaf.IssuerDN)), new DerInteger(leaf.SerialNumber)));
            var signedAttrs = new DerSet(
                new CmsAttribute(CmsAttributes.ContentType, new DerSet(CmsObjectIdentifiers.Data)),
                new CmsAttribute(CmsAttributes.MessageDigest, new DerSet(new DerOctetString(DigestUtilities.DoFinal(digest)))),
                new CmsAttribute(PkcsObjectIdentifiers.IdAASigningCertificateV2, new DerSet(new SigningCertificateV2(certId))));
            var signature = external.Sign(signedAttrs.GetEncoded(Asn1Encodable.Der));

            var digestAlg = new AlgorithmIdentifier(digestOid, DerNull.Instance);
            var signerInfo = new SignerInfo(
                new SignerIdentifier(new IssuerAndSerialNumber(leaf.IssuerDN, leaf.SerialNumber)), digestAlg, signedAttrs,
                new AlgorithmIdentifier(PkcsObjectIdentifiers.RsaEncryption, DerNull.Instance), new DerOctetString(signature), null);
            var signedData = new SignedData(new DerSet(digestAlg), new ContentInfo(CmsObjectIdentifiers.Data, null),
                new DerSet(chain.Select(c => (Asn1Encodable)c.CertificateStructure).ToArray()), null, new DerSet(signerInfo));
            return Task.FromResult(new ContentInfo(CmsObjectIdentifiers.SignedData, signedData).GetEncoded(Asn1Encodable.Der));
        }
    }
}

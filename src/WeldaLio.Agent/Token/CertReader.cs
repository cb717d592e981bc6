/*
 * Reads identity fields of the token's signing certificate without a PIN. It takes the first DER
 * certificate of the chain from PdfSigningService.GetCertChainForRemote and parses it with
 * BouncyCastle. It returns subject CN, subject serial number, validity, issuer CN and the
 * uppercase hex serial. Any failure gives null.
 */
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.X509;
using WeldaLio.Agent.Services;

namespace WeldaLio.Agent.Token;

public record CertInfo(string? HolderName, string? TcNo, DateTime ValidFrom, DateTime ValidTo, string? Issuer, string CertSerial);

/// <summary>Token'daki imza sertifikasının kimlik bilgilerini PIN'siz okur.</summary>
public static class CertReader
{
    public static CertInfo? Read(string driverPath)
    {
        try
        {
            // Zincirin ilki imza sertifikasıdır; okuma PKCS#11 kapısını alır.
            var cert = new X509CertificateParser().ReadCertificate(PdfSigningService.GetCertChainForRemote(driverPath).ChainDer[0]);
            // Gives the first value of the attribute, or null when the name lacks it.
            string? First(X509Name n, DerObjectIdentifier oid) => n.GetValueList(oid).FirstOrDefault();
            return new CertInfo(First(cert.SubjectDN, X509Name.CN), First(cert.SubjectDN, X509Name.SerialNumber),
                cert.NotBefore, cert.NotAfter, First(cert.IssuerDN, X509Name.CN), cert.SerialNumber.ToString(16).ToUpperInvariant());
        }
        catch { return null; }
    }
}

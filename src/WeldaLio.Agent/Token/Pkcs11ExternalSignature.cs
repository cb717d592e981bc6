using iText.Signatures;
using Microsoft.Extensions.Logging;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;

namespace WeldaLio.Agent.Token;

/// <summary>
/// iText IExternalSignature implementation that delegates signing to a
/// PKCS#11 token (Net.Pkcs11Interop 5.x).
///
/// CKM_RSA_PKCS requires an explicitly prepended ASN.1 DigestInfo header.
/// For SHA-256 the header is: 30 31 30 0d 06 09 60 86 48 01 65 03 04 02 01 05 00 04 20
/// CKM_SHA256_RSA_PKCS is used as fallback when CKM_RSA_PKCS fails.
/// </summary>
public class Pkcs11ExternalSignature : IExternalSignature
{
    /// <summary>
    /// DER DigestInfo header for SHA-256; followed by the 32-byte hash it makes 51 bytes, the input
    /// CKM_RSA_PKCS expects for PKCS#1 v1.5 signing.
    /// </summary>
    private static readonly byte[] Sha256DigestInfoPrefix = new byte[]
    {
        0x30, 0x31, 0x30, 0x0d,           // SEQUENCE (49 bytes content)
        0x06, 0x09,                        // OID length 9
        0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x01, // 2.16.840.1.101.3.4.2.1 (SHA-256)
        0x05, 0x00,                        // NULL
        0x04, 0x20                         // OCTET STRING (32 bytes)
    };

    private readonly ISession _session;
    private readonly IObjectHandle _privateKey;
    private readonly Pkcs11InteropFactories _factories;
    private readonly ILogger? _logger;

    public Pkcs11ExternalSignature(
        ISession session,
        IObjectHandle privateKey,
        Pkcs11InteropFactories factories,
        ILogger? logger = null)
    {
        _session = session;
        _privateKey = privateKey;
        _factories = factories;
        _logger = logger;
    }

    public string GetDigestAlgorithmName() => "SHA-256";

    public string GetSignatureAlgorithmName() => "RSA";

    public ISignatureMechanismParams? GetSignatureMechanismParameters() => null;

    /// <summary>
    /// Hashes the message with SHA-256, wraps it in a DigestInfo and signs it with
    /// CKM_RSA_PKCS; on a PKCS#11 error falls back to CKM_SHA256_RSA_PKCS over the raw message.
    /// </summary>
    public byte[] Sign(byte[] message)
    {
        try
        {
            // Compute SHA-256 of the message (PDF hash provided by iText)
            var hash = System.Security.Cryptography.SHA256.HashData(message);

            // CKM_RSA_PKCS — token expects pre-hashed DigestInfo input.
            // Wrap with the fixed ASN.1 prefix before sending to the device.
            var digestInfo = new byte[Sha256DigestInfoPrefix.Length + hash.Length];
            Buffer.BlockCopy(Sha256DigestInfoPrefix, 0, digestInfo, 0, Sha256DigestInfoPrefix.Length);
            Buffer.BlockCopy(hash, 0, digestInfo, Sha256DigestInfoPrefix.Length, hash.Length);

            // Raw CKM_RSA_PKCS only pads and signs, so the hash and DigestInfo must be built on
            // this side.
            using var rsaMechanism = _factories.MechanismFactory.Create(CKM.CKM_RSA_PKCS);
            return _session.Sign(rsaMechanism, _privateKey, digestInfo);
        }
        catch (Pkcs11Exception ex)
        {
            // Only Pkcs11Exception triggers the fallback; any other exception, or a failure of the
            // fallback itself, reaches the caller.
            _logger?.LogWarning(
                "CKM_RSA_PKCS başarısız ({RV}), CKM_SHA256_RSA_PKCS deneniyor.",
                ex.RV);

            // Fallback: provide raw message, let the token do SHA-256 internally
            using var shaRsaMechanism = _factories.MechanismFactory.Create(CKM.CKM_SHA256_RSA_PKCS);
            return _session.Sign(shaRsaMechanism, _privateKey, message);
        }
    }
}

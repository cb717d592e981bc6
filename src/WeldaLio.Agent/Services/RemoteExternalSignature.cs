using iText.Signatures;

namespace WeldaLio.Agent.Services;

/// <summary>
/// İmzayı UZAKTAN yapar: imzalanacak veriyi verilen delegeye iletir ve dönen
/// RSA+SHA-256 imzasını döndürür.
/// </summary>
public class RemoteExternalSignature : IExternalSignature
{
    private readonly Func<byte[], byte[]> _remoteSign;

    /// <summary>
    /// The delegate gets the raw data to be signed, not a hash, and must return an RSA PKCS#1 v1.5
    /// SHA-256 signature to match the algorithm names reported below.
    /// </summary>
    public RemoteExternalSignature(Func<byte[], byte[]> remoteSign) => _remoteSign = remoteSign;

    public string GetDigestAlgorithmName() => "SHA-256";
    public string GetSignatureAlgorithmName() => "RSA";
    public ISignatureMechanismParams? GetSignatureMechanismParameters() => null;

    public byte[] Sign(byte[] message) => _remoteSign(message);
}

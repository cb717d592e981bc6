namespace WeldaLio.Shared.DTOs;

/// <summary>Cihazın sertifika zinciri — her öğe bir DER sertifika baytıdır.</summary>
/// <param name="ChainDer">Sertifika zinciri (DER baytları).</param>
public record RemoteCertResult(List<byte[]> ChainDer);

/// <summary>Uzaktan imza komutu: imzalanacak mesaj ve token PIN'i.</summary>
/// <param name="Message">İmzalanacak mesaj baytları.</param>
/// <param name="Pin">Token PIN'i.</param>
public record RemoteSignCommand(byte[] Message, string Pin);

/// <summary>Sunucunun cihaza gönderdiği uzaktan imza isteği.</summary>
/// <param name="Message">İmzalanacak mesaj baytları.</param>
public record RemoteSignRequest(byte[] Message);

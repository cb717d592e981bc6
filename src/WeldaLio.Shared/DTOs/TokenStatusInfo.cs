namespace WeldaLio.Shared.DTOs;

/// <summary>Uçtaki akıllı kartın anlık durumu.</summary>
/// <param name="Present">Kart takılı mı?</param>
/// <param name="Label">Token etiketi.</param>
/// <param name="HolderName">Sertifika sahibinin adı.</param>
/// <param name="TcNo">Sertifikadaki TC kimlik numarası.</param>
/// <param name="ValidFrom">Sertifika geçerlilik başlangıcı.</param>
/// <param name="ValidTo">Sertifika geçerlilik bitimi.</param>
/// <param name="Issuer">Sertifikayı imzalayan.</param>
/// <param name="CertSerial">Sertifika seri numarası.</param>
/// <param name="UpdatedAt">Durumun son güncellendiği an.</param>
public record TokenStatusInfo(
    bool Present,
    string? Label,
    string? HolderName,
    string? TcNo,
    DateTime? ValidFrom,
    DateTime? ValidTo,
    string? Issuer,
    string? CertSerial,
    DateTime? UpdatedAt = null);

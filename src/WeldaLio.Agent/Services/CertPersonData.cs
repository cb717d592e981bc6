namespace WeldaLio.Agent.Services;

/// <summary>Sertifika şablonuna yazılan kişi bilgileri.</summary>
public record CertPersonData(
    string FullName,
    string BelgeNo,
    DateTime Gecerlilik,
    DateTime EgitimBaslangic,
    DateTime EgitimBitis,
    string EgitimMerkezi,
    string MesulMudur,
    string VerifyUrl);

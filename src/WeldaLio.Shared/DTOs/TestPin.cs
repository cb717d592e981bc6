namespace WeldaLio.Shared.DTOs;

/// <summary>Token PIN'ini doğrulama isteği.</summary>
/// <param name="Pin">Denenen PIN.</param>
public record TestPinCommand(string Pin);

/// <summary>PIN doğrulama sonucu.</summary>
/// <param name="Success">PIN doğru mu?</param>
/// <param name="Message">Başarısızsa gösterilecek açıklama.</param>
/// <param name="Locked">PIN kilitlendi mi?</param>
public record TestPinResult(bool Success, string? Message, bool Locked = false);

namespace WeldaLio.Shared.DTOs;

/// <summary>Client'ın imzacı servisinden aldığı sonuç.</summary>
/// <param name="JobId">İşin benzersiz kimliği.</param>
/// <param name="Success">İşlem başarılı mı?</param>
/// <param name="SignedFilePath">(Geriye dönük uyumluluk) İmzalı dosya yolu; imzalı içerik için <see cref="SignedBytes"/> kullanılır.</param>
/// <param name="ErrorMessage">Hata mesajı (varsa).</param>
/// <param name="SignedBytes">İmzalı PDF baytı (başarı durumunda).</param>
public record SignPdfResult(
    Guid JobId,
    bool Success,
    string? SignedFilePath,
    string? ErrorMessage,
    byte[]? SignedBytes = null);

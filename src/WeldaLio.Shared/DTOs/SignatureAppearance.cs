namespace WeldaLio.Shared.DTOs;

/// <summary>
/// Bir imza için metin/çerçeve görünüm yapılandırması.
/// </summary>
public record SignatureAppearance(
    string? TopText = null,
    float FontSizePt = 0f,
    bool ShowFrame = false,
    bool Bold = true,
    bool FormatName = true);

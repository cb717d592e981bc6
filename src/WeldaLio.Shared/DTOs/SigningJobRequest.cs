namespace WeldaLio.Shared.DTOs;

/// <summary>
/// <see cref="SigningJobRequest"/>, API girdisi olarak (X, Y, Genişlik, Yükseklik) formatını alır.
/// </summary>
public record SigningJobRequest(
    int PageNumber,
    float X,
    float Y,
    float Width,
    float Height,
    bool HasAppearance = false,
    string? TopText = null,
    float FontSizePt = 0f,
    bool ShowFrame = false,
    bool Bold = true,
    bool FormatName = true);

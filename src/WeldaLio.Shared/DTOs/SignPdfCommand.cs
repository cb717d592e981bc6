/*
 * Describes one PDF signing job: job, user, source file, page number and signature rectangle.
 */
namespace WeldaLio.Shared.DTOs;

public record SignPdfCommand(
    Guid JobId,
    Guid UserId,
    string FilePath,
    int PageNumber,
    float X,
    float Y,
    float Width,
    float Height,
    bool Relative = false,
    byte[]? FileBytes = null,
    SignatureAppearance? Appearance = null);

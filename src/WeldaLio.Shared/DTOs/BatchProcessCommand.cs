/*
 * Carries the inputs for processing one batch job: its rows, a page number and float rectangle for
 * the signature, an output directory and an optional appearance.
 */
namespace WeldaLio.Shared.DTOs;

/// <summary>
/// Appearance defaults to null, so positional callers may omit it.
/// </summary>
public record BatchProcessCommand(
    Guid BatchJobId,
    Guid UserId,
    List<BatchPersonRow> Rows,
    int SignPageNumber,
    float SignX,
    float SignY,
    float SignWidth,
    float SignHeight,
    string OutputDir,
    string EgitimMerkezi,
    SignatureAppearance? Appearance = null
);

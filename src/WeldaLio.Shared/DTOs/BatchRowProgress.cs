/*
 * Reports the result of one row within a batch job, identified by job id and row index.
 */
namespace WeldaLio.Shared.DTOs;

/// <summary>
/// All strings are nullable, so this record does not itself require Error on failure or paths on
/// success.
/// </summary>
public record BatchRowProgress(
    Guid BatchJobId,
    int RowIndex,
    string? FullName,
    bool Success,
    string? Error,
    string? SignedCertPath,
    string? IdCardPath
);

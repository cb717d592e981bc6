/*
 * Reports a signing job's status, creation time and download URL.
 */
namespace WeldaLio.Shared.DTOs;

public record SigningJobResponse(
    Guid JobId,
    string FileName,
    string Status,
    DateTime CreatedAt,
    string DownloadUrl);

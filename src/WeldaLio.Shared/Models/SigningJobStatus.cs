namespace WeldaLio.Shared.Models;

/// <summary>İmza işinin durumu.</summary>
public enum SigningJobStatus
{
    /// <summary>
    /// Pending is first, so it is the enum's default value; reordering members changes their
    /// numeric values.
    /// </summary>
    Pending,
    Processing,
    Completed,
    Failed
}

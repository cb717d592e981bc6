/*
 * Per-job counts; Total, Done and Failed are plain ints whose relation to each other is not
 * enforced here.
 */
namespace WeldaLio.Shared.DTOs;
public record BatchJobSummary(Guid BatchJobId, int Total, int Done, int Failed, bool IsComplete);

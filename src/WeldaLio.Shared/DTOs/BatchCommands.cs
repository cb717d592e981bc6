/*
 * Declares two immutable positional records tied to a batch job by id: one pairs it with an action
 * string, the other with a user, file name and file bytes.
 */
namespace WeldaLio.Shared.DTOs;
public record BatchControlCommand(Guid BatchJobId, string Action);
/// <summary>
/// Content holds the whole file in memory as a byte array.
/// </summary>
public record BatchFile(Guid UserId, Guid BatchJobId, string FileName, byte[] Content);

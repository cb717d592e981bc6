/*
 * Positional record of one row's person data; PhotoBase64 and EgitimNo may be omitted and then
 * default to null.
 */
namespace WeldaLio.Shared.DTOs;

public record BatchPersonRow(
    int    RowIndex,
    string FotoNo,
    string TcNo,
    string FullName,
    string BelgeNo,
    DateTime BelgeDate,
    DateTime GecerlilikDate,
    string QrUrl,
    string EgitimMerkezi,
    string? PhotoBase64 = null,
    string? EgitimNo = null);

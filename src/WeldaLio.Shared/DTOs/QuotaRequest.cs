namespace WeldaLio.Shared.DTOs;

/// <summary>Kota ek talebi.</summary>
/// <param name="Amount">Talep edilen adet.</param>
/// <param name="Kind">Talep edilen kota türü.</param>
public record QuotaRequest(int Amount, string Kind);

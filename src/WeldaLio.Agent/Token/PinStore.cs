namespace WeldaLio.Agent.Token;

/// <summary>Kullanıcının bu makinede (yerel köprü üzerinden) verdiği PIN; yoksa null.</summary>
public static class PinStore
{
    private static volatile string? _pin;

    public static string? Get() => _pin;
    public static void Set(string? pin) => _pin = string.IsNullOrEmpty(pin) ? null : pin;
}

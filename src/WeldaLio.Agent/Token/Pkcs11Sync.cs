namespace WeldaLio.Agent.Token;

/// <summary>Süreçteki tüm PKCS#11 kullanımını sıraya sokan tek kapı.</summary>
public static class Pkcs11Sync
{
    public static readonly SemaphoreSlim Gate = new(1, 1);
}

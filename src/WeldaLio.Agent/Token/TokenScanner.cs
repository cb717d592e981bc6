/*
 * Finds tokens by loading every PKCS#11 driver file that exists and listing its slots that hold a
 * token, giving one TokenInfo per slot in driver order. A path in OTO_PKCS11_DRIVER, when set, is
 * tried first, so its tokens lead the list. The whole scan holds Pkcs11Sync.Gate and blocks until
 * other PKCS#11 use ends.
 */
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;

namespace WeldaLio.Agent.Token;

public record TokenInfo(string Label, string DriverPath);

/// <summary>Takılı e-imza token'larını bilinen PKCS#11 sürücüleriyle arar; önce kullanılacak olan başta.</summary>
public static class TokenScanner
{
    static readonly string[] KnownDrivers =
    {
        @"C:\Windows\System32\akisp11.dll", @"C:\Windows\System32\eTPKCS11.dll",
        "/usr/local/lib/libakisp11.dylib", "/usr/local/lib/libeTPkcs11.dylib",
        "/usr/lib/libakisp11.so", "/usr/lib/libeTPkcs11.so",
    };

    public static List<TokenInfo> Scan()
    {
        var env = Environment.GetEnvironmentVariable("OTO_PKCS11_DRIVER");
        var drivers = string.IsNullOrEmpty(env) ? KnownDrivers : KnownDrivers.Prepend(env);
        var found = new List<TokenInfo>();
        Pkcs11Sync.Gate.Wait();
        try
        {
            // Distinct drops the environment path when it repeats a known one. A driver that fails
            // to load or list its slots is skipped, and tokens already found from it are kept.
            foreach (var driver in drivers.Distinct().Where(File.Exists))
            {
                try
                {
                    using var library = Pkcs11Loader.Load(new Pkcs11InteropFactories(), driver);
                    foreach (var slot in library.GetSlotList(SlotsType.WithTokenPresent))
                        found.Add(new TokenInfo(slot.GetTokenInfo().Label, driver));
                }
                catch { /* yüklenmeyen sürücü atlanır */ }
            }
        }
        finally { Pkcs11Sync.Gate.Release(); }
        return found;
    }
}

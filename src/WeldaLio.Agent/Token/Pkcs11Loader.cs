using System.Runtime.InteropServices;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;

namespace WeldaLio.Agent.Token;

/// <summary>PKCS#11 sürücüsünü (token kütüphanesini) yükler.</summary>
public static class Pkcs11Loader
{
    // Pkcs11Interop sürücüyü "libdl" üzerinden açar; glibc 2.34 ve sonrası yalnız libdl.so.2 taşır.
    static Pkcs11Loader()
    {
        if (OperatingSystem.IsLinux())
            NativeLibrary.SetDllImportResolver(typeof(IPkcs11Library).Assembly,
                (name, _, _) => name == "libdl" ? NativeLibrary.Load("libdl.so.2") : IntPtr.Zero);
    }

    public static IPkcs11Library Load(Pkcs11InteropFactories factories, string driverPath)
        => factories.Pkcs11LibraryFactory.LoadPkcs11Library(factories, driverPath, AppType.MultiThreaded);
}

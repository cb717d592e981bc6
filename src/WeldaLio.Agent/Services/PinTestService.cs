/*
 * Checks a PIN against the first token present by logging in and out on a read-only session, and
 * returns a result with a user-facing message instead of throwing. The shared Pkcs11Sync.Gate
 * serializes access to the token. It is awaited before the try and released in finally, so every
 * path that acquires it releases it exactly once.
 */
using Microsoft.Extensions.Logging;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using WeldaLio.Shared.DTOs;
using WeldaLio.Agent.Token;

namespace WeldaLio.Agent.Services;

public class PinTestService(ILogger<PinTestService> logger)
{
    public TestPinResult Test(string pin, string driverPath)
    {
        // Kilit alınana kadar BEKLE — aynı token'a eşzamanlı erişimi önlemek için.
        Pkcs11Sync.Gate.Wait();
        try
        {
            var factories = new Pkcs11InteropFactories();
            using var library = Pkcs11Loader.Load(factories, driverPath);
            var slots = library.GetSlotList(SlotsType.WithTokenPresent);
            if (slots.Count == 0)
                return new TestPinResult(false, "Token bulunamadı. Token takılı mı?");

            var slot = slots[0];
            var flags = slot.GetTokenInfo().TokenFlags;
            // A locked PIN is reported with the third argument set to true, and no login is
            // attempted.
            if (flags.UserPinLocked)
                return new TestPinResult(false, "PIN BLOKE (kilitli). Test yapılamaz — token sağlayıcınızla iletişime geçin.", true);
            // SON DENEME HAKKI varken yanlış login TOKEN'I KİLİTLER — bu durumda test login YAPILMAZ.
            if (flags.UserPinFinalTry)
                return new TestPinResult(false,
                    "⚠️ Son deneme hakkı kaldı! Yanlış PIN token'ı kilitler. Güvenlik için test login YAPILMADI. PIN'den eminseniz doğrudan imzalamada kullanın.");

            using var session = slot.OpenSession(SessionType.ReadOnly);
            try
            {
                session.Login(CKU.CKU_USER, pin);
                session.Logout();
                return new TestPinResult(true, "PIN doğru ✓ — imzalamaya hazırsınız.");
            }
            catch (Pkcs11Exception ex) when (ex.RV == CKR.CKR_PIN_INCORRECT)
            {
                // The flags are read again after the failed login so that they reflect the token's
                // updated retry state; the final-try warning takes precedence over the low-count
                // notice.
                var f = slot.GetTokenInfo().TokenFlags;
                var hint = f.UserPinFinalTry ? " ⚠️ DİKKAT: Son deneme hakkı kaldı, bir daha yanlış girilirse BLOKE olur!"
                         : f.UserPinCountLow ? " (deneme hakkınız azaldı)" : "";
                return new TestPinResult(false, "PIN YANLIŞ." + hint, f.UserPinLocked);
            }
            catch (Pkcs11Exception ex) when (ex.RV == CKR.CKR_PIN_LOCKED)
            {
                return new TestPinResult(false, "PIN bu denemeyle BLOKE oldu.", true);
            }
        }
        catch (Exception ex)
        {
            // Any other failure, such as a loader or slot error or a PKCS#11 return code not
            // matched above, is logged and returned as a failed result that carries the exception
            // message.
            logger.LogError(ex, "PIN testi hatası");
            return new TestPinResult(false, $"PIN testi yapılamadı: {ex.Message}");
        }
        finally
        {
            Pkcs11Sync.Gate.Release();
        }
    }
}

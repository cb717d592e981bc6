namespace WeldaLio.Shared.Models;

/// <summary>Admin panelindeki ayarlar tablosu (Settings) için bilinen anahtarlar.</summary>
public static class AppSettingKeys
{
    /// <summary>Gizlilik politikası URL'i.</summary>
    public const string PrivacyUrl = "privacyUrl";

    /// <summary>Hangi e-posta sağlayıcısının kullanılacağı.</summary>
    public const string MailProvider = "mail.provider";
    /// <summary>
    /// These strings are the keys saved in the Settings table; renaming one leaves rows stored
    /// under the old key unread.
    /// </summary>
    public const string MailHost = "mail.host";
    public const string MailPort = "mail.port";
    public const string MailUseSsl = "mail.useSsl";
    public const string MailUser = "mail.user";
    public const string MailPassword = "mail.password";
    /// <summary>Gönderen adresi.</summary>
    public const string MailFromEmail = "mail.fromEmail";
    /// <summary>
    /// Sender display name, paired with MailFromEmail.
    /// </summary>
    public const string MailFromName = "mail.fromName";

    /// <summary>E-posta doğrulama açık mı — true / false.</summary>
    public const string RequireEmailConfirmation = "auth.requireEmailConfirmation";

    /// <summary>En son indirilebilir sürüm numarası.</summary>
    public const string LatestVersion = "app.latestVersion";

    /// <summary>Mac kurulum paketinin indirme URL'i.</summary>
    public const string DownloadUrlMac = "app.downloadUrlMac";

    /// <summary>Windows kurulum paketinin indirme URL'i.</summary>
    public const string DownloadUrlWin = "app.downloadUrlWin";

    /// <summary>Yeni kullanıcı bildirimlerinin gideceği adres.</summary>
    public const string NotifyNewUserEmail = "notify.newUserEmail";
}

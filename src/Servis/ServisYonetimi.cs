/*
 * Installs, reconfigures, starts, stops and removes the connector's Windows service through
 * ServiceController and sc.exe. Yukseltilmis runs Calistir in the current process when it already
 * holds administrator rights. Otherwise it relaunches the same executable under the runas verb,
 * with --yonetici and the operation name, and waits for it. Across that process boundary the
 * result comes back only as an exit code plus yonetici_hata.txt, which Calistir writes on failure
 * and SonHata reads back. Installing also sets the settings folder's ACL and, for Windows
 * authentication, grants the SYSTEM account database access.
 */
using System.ServiceProcess;
using BrataDor.Core;
using Microsoft.Data.SqlClient;

namespace BrataDor.Servis;

/// <summary>
/// Uygulamanın kurulum/kaldırma girişleri. Servis yöneticisine yazma yetkisi yönetici
/// gerektirdiği için gerektiğinde aynı çalıştırılabilir dosya yükseltilerek tekrar açılıyor
/// (<see cref="Program"/> başındaki yöneticilik kancası).
/// </summary>
public static class ServisYonetimi
{
    /// <summary>
    /// Enumerates every installed service on each access and matches the exact service name.
    /// </summary>
    public static bool Kurulu => ServiceController.GetServices().Any(s => s.ServiceName == ConnectServisi.Ad);

    public static ServiceControllerStatus? Durum
    {
        get
        {
            // Returns null when the service is absent instead of reading Status from a controller
            // for an unknown service.
            if (!Kurulu) return null;
            using var s = new ServiceController(ConnectServisi.Ad);
            return s.Status;
        }
    }

    /// <summary>
    /// Under UAC a non-elevated administrator's token is filtered, so this is true only in an
    /// elevated process.
    /// </summary>
    public static bool YoneticiMi => new System.Security.Principal.WindowsPrincipal(
        System.Security.Principal.WindowsIdentity.GetCurrent())
        .IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);

    /// <summary>Yönetici gerektiren bir işi; zaten yöneticiysek doğrudan, değilsek aynı programı
    /// yönetici olarak tekrar açarak (UAC penceresi) çalıştırıyor.</summary>
    public static bool Yukseltilmis(string islem, out string hata)
    {
        hata = "";
        if (YoneticiMi)
        {
            int sonuc = Calistir(islem);
            // Even in-process, the error text comes from the file Calistir wrote, so both paths
            // report failures the same way.
            hata = sonuc == 0 ? "" : SonHata();
            return sonuc == 0;
        }

        try
        {
            // UseShellExecute must be true for the runas verb, which brings up the UAC prompt.
            var psi = new System.Diagnostics.ProcessStartInfo(Environment.ProcessPath!, "--yonetici " + islem)
            {
                UseShellExecute = true,
                Verb = "runas"
            };
            using var p = System.Diagnostics.Process.Start(psi)!;
            // Blocks until the elevated process ends; exit code 0 means success.
            p.WaitForExit();
            if (p.ExitCode != 0)
            {
                hata = SonHata();
            }

            return p.ExitCode == 0;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            hata = "Yönetici izni verilmedi.";
            return false;
        }
    }

    private static string HataDosyasi => Path.Combine(Ayarlar.Dizin, "yonetici_hata.txt");

    private static string SonHata()
    {
        try
        {
            // If the other process failed without leaving a file, a generic message is returned.
            return File.Exists(HataDosyasi) ? File.ReadAllText(HataDosyasi) : "İşlem tamamlanamadı.";
        }
        catch (IOException)
        {
            return "İşlem tamamlanamadı.";
        }
    }

    /// <summary>Yönetici komutu: 0 başarı. Hata ayrıntısı hatayı çağırana (UAC sonrası ayrı
    /// süreç) dosya üzerinden iletiliyor — söz dizimi ya da yetki nedeniyle hata yutulmasın.</summary>
    public static int Calistir(string islem)
    {
        try
        {
            // Clears the previous run's message first so an older error is not mistaken for this
            // run's; File.Delete does not throw when the file is absent.
            File.Delete(HataDosyasi);
            switch (islem)
            {
                case "kur":
                    Kur();
                    break;
                case "baslat":
                    Baslat();
                    break;
                case "durdur":
                    Durdur();
                    break;
                // Durdur does nothing when the service is not installed, so on a missing service
                // the failure comes from Baslat.
                case "yeniden":
                    Durdur();
                    Baslat();
                    break;
                case "kaldir":
                    Kaldir();
                    break;
                case "kaldir_tam":
                    Kaldir();
                    // AyarlariSil swallows lock and access errors, so this still returns 0 if the
                    // folder could not be removed.
                    AyarlariSil();
                    return 0;
                default:
                    // An unknown operation name ends in exit code 1, with this message in the
                    // error file.
                    throw new InvalidOperationException("Bilinmeyen işlem: " + islem);
            }
            return 0;
        }
        catch (Exception e)
        {
            Gunluk.Yaz($"Servis işlemi ({islem}) başarısız: {e.Message}");
            try
            {
                // The folder is recreated because it may be missing, for example after kaldir_tam
                // removed it. If writing still fails, only the log entry and exit code 1 remain.
                Directory.CreateDirectory(Ayarlar.Dizin);
                File.WriteAllText(HataDosyasi, e.Message);
            }
            catch (IOException)
            {
            }

            return 1;
        }
    }

    /// <summary>Ayar klasörünü (parolalar dahil) siler; kilitli dosyalar için birkaç kez dener.</summary>
    private static void AyarlariSil()
    {
        // Makes up to five attempts one second apart and stops as soon as the folder is gone. For
        // example, a file locked for about two seconds is cleared on the third attempt. After five
        // failures it gives up without an error.
        for (int deneme = 0; deneme < 5 && Directory.Exists(Ayarlar.Dizin); deneme++)
            try
        {
            Directory.Delete(Ayarlar.Dizin, recursive: true);
            break;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            System.Threading.Thread.Sleep(1000);
        }
    }

    private static void Kur()
    {
        // Runs first so the settings folder exists with its ACL before settings are read and the
        // service is created.
        KlasorIzni();
        // Windows kimliğiyle bağlanan bir kurulumda servis de SYSTEM olarak çalışıyor; o hesabın
        // veritabanında bir kullanıcısı olması gerek.
        Ayarlar ayar = Ayarlar.Oku();
        if (ayar.WindowsKimlik)
        {
            var adaptor = AdaptorKatalogu.Bul(ayar.Program);
            // SYSTEM gets database access only when Windows authentication is chosen and the
            // selected adapter reports that it uses the database.
            if (adaptor.VeritabaniKullanir(ayar))
            {
                VeritabaniIzni(ayar);
            }
        }
        string yol = Environment.ProcessPath!;
        // An existing service is stopped and its path reconfigured, so reinstalling from a new
        // executable location takes effect.
        if (Kurulu)
        {
            Durdur();
            // sc.exe needs a space after each option's equals sign. The escaped quotes store the
            // executable path quoted, followed by --servis, so a path with spaces still parses.
            Sc($"config {ConnectServisi.Ad} binPath= \"\\\"{yol}\\\" --servis\" start= delayed-auto");
        }
        else
        {
            Sc($"create {ConnectServisi.Ad} binPath= \"\\\"{yol}\\\" --servis\" start= delayed-auto DisplayName= \"BrataDor\"");
        }

        // The description and failure actions are reapplied on every install. The failure setting
        // restarts the service after 60 s on the first and second failures and after 300 s on
        // later ones. The count resets after 86400 s (one day).
        Sc($"description {ConnectServisi.Ad} \"Muhasebe programı ile Solnomex B2B mağazası arasında stok, cari, sipariş ve bakiye eşitlemesi.\"");
        // Servisin kendisi çökerse Windows yeniden başlatır.
        Sc($"failure {ConnectServisi.Ad} reset= 86400 actions= restart/60000/restart/60000/restart/300000");
        // Baslat throws if the service is not running within 30 s, and Calistir reports that as
        // exit code 1.
        Baslat();
        Gunluk.Yaz("Servis kuruldu: " + yol);
    }

    private static void Baslat()
    {
        using var s = new ServiceController(ConnectServisi.Ad);
        // Skipping Start on a running service keeps baslat repeatable, since Start throws for a
        // service that is already running.
        if (s.Status != ServiceControllerStatus.Running)
        {
            s.Start();
            s.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
        }
    }

    private static void Durdur()
    {
        if (!Kurulu)
        {
            return;
        }

        using var s = new ServiceController(ConnectServisi.Ad);
        if (s.Status != ServiceControllerStatus.Stopped)
        {
            s.Stop();
            // Waits up to 40 s; a timeout throws and fails the calling operation.
            s.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(40));
        }
    }

    private static void Kaldir()
    {
        if (!Kurulu)
        {
            return;
        }

        Durdur();
        // Deletion comes after the stop, so the service is not left running while marked for
        // removal.
        Sc($"delete {ConnectServisi.Ad}");
        Gunluk.Yaz("Servis kaldırıldı.");
    }

    private static void Sc(string argumanlar)
    {
        var psi = new System.Diagnostics.ProcessStartInfo("sc.exe", argumanlar)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = true
        };
        using var p = System.Diagnostics.Process.Start(psi)!;
        // Standard output is read to the end before WaitForExit, so a full pipe cannot block
        // sc.exe.
        string cikti = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        if (p.ExitCode != 0)
        {
            // The message names only the first argument word, for example "sc create: " followed
            // by sc.exe's output.
            throw new InvalidOperationException($"sc {argumanlar.Split(' ')[0]}: {cikti.Trim()}");
        }
    }

    /// <summary>Ayar klasörü yalnız yöneticilere yazılabilir kalıyordu; uygulama yönetici değilken
    /// günlük ve ayar yazamıyordu. Yazma izni yalnız kurulumu yapan kullanıcıya (klasörün sahibi ve
    /// yükseltilen hesap) verilir. ProgramData'dan miras gelen, her kullanıcıya okuma izni kaldırılır:
    /// parolalar, bu makinedeki her hesabın açabildiği makine anahtarıyla şifreli.</summary>
    private static void KlasorIzni()
    {
        var klasor = new DirectoryInfo(Ayarlar.Dizin);
        klasor.Create();
        System.Security.AccessControl.DirectorySecurity guvenlik = klasor.GetAccessControl();
        // Removes inherited ProgramData rules without copying them in, so only the rules added
        // below apply.
        guvenlik.SetAccessRuleProtection(true, false);
        // Also drops any explicit rule for the built-in Users group.
        guvenlik.PurgeAccessRules(new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.BuiltinUsersSid, null));
        // SYSTEM and Administrators get full control, and the folder owner and the current
        // elevated user get Modify. All of these are inherited by subfolders and files.
        foreach (var (kim, hak) in new (System.Security.Principal.IdentityReference, System.Security.AccessControl.FileSystemRights)[]
        {
            (new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.LocalSystemSid, null), System.Security.AccessControl.FileSystemRights.FullControl),
            (new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid, null), System.Security.AccessControl.FileSystemRights.FullControl),
            (guvenlik.GetOwner(typeof(System.Security.Principal.SecurityIdentifier))!, System.Security.AccessControl.FileSystemRights.Modify),
            (System.Security.Principal.WindowsIdentity.GetCurrent().User!, System.Security.AccessControl.FileSystemRights.Modify),
        })
            guvenlik.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
                kim,
                hak,
                System.Security.AccessControl.InheritanceFlags.ContainerInherit | System.Security.AccessControl.InheritanceFlags.ObjectInherit,
                System.Security.AccessControl.PropagationFlags.None,
                System.Security.AccessControl.AccessControlType.Allow));
        // Nothing changes on disk until this call writes the edited descriptor.
        klasor.SetAccessControl(guvenlik);
    }

    private static void VeritabaniIzni(Ayarlar ayar)
    {
        using SqlConnection baglanti = new SqlConnection(AdaptorKatalogu.Bul(ayar.Program).BaglantiMetni(ayar, ayar.Veritabani));
        try
        {
            // Connects with the adapter's connection string for the configured database. That
            // login needs rights to create logins and users.
            baglanti.Open();
            // Each statement checks first, so rerunning Kur skips an existing login, user or role
            // membership and adds only what is missing.
            const string sql = """
                IF NOT EXISTS (SELECT 1 FROM sys.server_principals WHERE name = N'NT AUTHORITY\SYSTEM') CREATE LOGIN [NT AUTHORITY\SYSTEM] FROM WINDOWS;
                IF NOT EXISTS (SELECT 1 FROM sys.database_principals WHERE name = N'NT AUTHORITY\SYSTEM') CREATE USER [NT AUTHORITY\SYSTEM] FOR LOGIN [NT AUTHORITY\SYSTEM];
                IF IS_ROLEMEMBER('db_owner', N'NT AUTHORITY\SYSTEM') = 0 ALTER ROLE db_owner ADD MEMBER [NT AUTHORITY\SYSTEM];
                """;
            using SqlCommand komut = new SqlCommand(sql, baglanti);
            komut.ExecuteNonQuery();
        }
        catch (SqlException e)
        {
            // SqlException becomes InvalidOperationException with a hint to use SQL
            // authentication, and Calistir passes that on as the error text.
            throw new InvalidOperationException("Servisin veritabanına erişim izni verilemedi: " + e.Message
                + " Windows kimliği yerine SQL kullanıcısı (ör. sa) ile bağlanmayı seçin.");
        }
    }
}

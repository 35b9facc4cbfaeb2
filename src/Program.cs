using System.ServiceProcess;
using BrataDor.Core;
using BrataDor.Servis;
using Velopack;

namespace BrataDor;

/// <summary>
/// Tek çalıştırılabilir dosya: argümansız masaüstü uygulaması, "--servis" ile Windows servisi,
/// "--yonetici İŞLEM" ile yükseltilmiş servis komutu (çıkış kodu 0 başarı).
/// </summary>
public static class Program
{
    /// <summary>Otomatik güncelleme uygulanırken bırakılan işaret; yeni sürümün servisi başlayınca silinir.</summary>
    public static string YenidenBaslatIsareti => Path.Combine(Ayarlar.Dizin, "yeniden.baslat");

    [STAThread]
    public static int Main(string[] args)
    {
        // Güncelleyici kurulum, kaldırma ve güncelleme kancaları için programı argümanlarla açar.
        VelopackApp.Build().Run();

        if (args.Length >= 2 && args[0] == "--yonetici")
        {
            return ServisYonetimi.Calistir(args[1]);
        }

        if (args.Length >= 1 && args[0] == "--servis")
        {
            ServiceBase.Run(new ConnectServisi());
            return 0;
        }

        return UygulamaAc();
    }

    /// <summary>WPF türleri ayrı yöntemde: servis ve yönetici komutları WPF yüklenmeden çalışır.</summary>
    private static int UygulamaAc() => new App().Run();
}

using BrataDor.Core;
using Velopack;
using Velopack.Sources;

namespace BrataDor.Servis;

/// <summary>
/// Arka plandaki otomatik güncelleme denetimi. Uygulamadaki denetimle aynı kanaldan okunuyor
/// (<see cref="UpdateManager"/>), günde dört denetimle sınırlı; yeni sürüm varsa indiriliyor ve
/// güncelleyici servis durunca uygulayıp servisi yeniden başlatıyor.
/// </summary>
public static class OtomatikGuncelleme
{
    /// <summary>Güncelleme kaynağı; kurulum paketi ve sürüm dosyası oradan indiriliyor.</summary>
    public const string Adres = "https://guncelleme.example/uygulama/connect/";

    private static readonly TimeSpan Aralik = TimeSpan.FromHours(6);
    private static DateTime _sonDenetim = DateTime.MinValue;

    /// <summary>True dönerse yeni sürüm indirilmiş ve uygulanmak üzere bırakılmıştır.</summary>
    public static async Task<bool> DenetleVeHazirla(CancellationToken iptal)
    {
        // The field lives for the process lifetime, so the first call always checks. It is stamped
        // before the attempt, so a failed check also waits 6 hours.
        if (DateTime.UtcNow - _sonDenetim < Aralik || iptal.IsCancellationRequested) return false;
        _sonDenetim = DateTime.UtcNow;
        try
        {
            var yonetici = new UpdateManager(new SimpleWebSource(Adres));
            // Returns false when the process is not a Velopack installation.
            if (!yonetici.IsInstalled) return false; // geliştirme derlemesi
            UpdateInfo? guncelleme = await yonetici.CheckForUpdatesAsync();
            if (guncelleme is null || iptal.IsCancellationRequested) return false;

            string surum = guncelleme.TargetFullRelease.Version.ToString();
            Gunluk.Yaz($"Yeni sürüm bulundu ({surum}), indiriliyor.");
            await yonetici.DownloadUpdatesAsync(guncelleme, cancelToken: iptal);
            // The service's OnStart deletes this marker once the new version is running.
            try { File.WriteAllText(Program.YenidenBaslatIsareti, "1"); } catch (IOException) { }
            // Güncelleyici bu süreç çıkınca uygular; ardından programı yönetici komutuyla açıp servisi başlatır.
            yonetici.WaitExitThenApplyUpdates(guncelleme.TargetFullRelease, silent: true, restart: true,
                restartArgs: new[] { "--yonetici", "baslat" });
            Gunluk.Yaz($"Sürüm {surum} uygulanıyor; servis kısa süre durup yeniden başlayacak.");
            return true;
        }
        catch (OperationCanceledException) { return false; }
        catch (Exception e)
        {
            Gunluk.Yaz("Otomatik güncelleme yapılamadı: " + e.Message);
            return false;
        }
    }
}

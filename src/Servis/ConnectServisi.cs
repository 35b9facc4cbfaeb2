using System.ServiceProcess;
using BrataDor.Core;

namespace BrataDor.Servis;

/// <summary>
/// Windows servisi: program kapalıyken de aralık aralık eşleme yapar; sipariş geldiğinde
/// muhasebe programına yerleştirir.
/// </summary>
public sealed class ConnectServisi : ServiceBase
{
    public const string Ad = "BrataDor";

    private readonly CancellationTokenSource _iptal = new();
    private Task? _dongu;

    /// <summary>Servisin son tur sonucunu bıraktığı dosya; masaüstü uygulaması buradan okuyor.</summary>
    public static string DurumDosyasi => Path.Combine(Ayarlar.Dizin, "durum.json");

    /// <summary>Masaüstü uygulamasının "şimdi denet" için bıraktığı dosya; dolunca servis bekleme
    /// süresini keser.</summary>
    public static string TetikDosyasi => Path.Combine(Ayarlar.Dizin, "simdi.tetik");

    public ConnectServisi()
    {
        ServiceName = Ad;
        CanStop = true;
        CanShutdown = true;
    }

    protected override void OnStart(string[] args)
    {
        Gunluk.Yaz("Servis başladı (sürüm " + typeof(ConnectServisi).Assembly.GetName().Version?.ToString(3) + ").");
        // Otomatik güncelleme sonrası bu sürüm devraldı; güncellemenin bıraktığı işaret siliniyor.
        try { File.Delete(Program.YenidenBaslatIsareti); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        // Work runs on a pool thread so OnStart returns right away to the service manager.
        _dongu = Task.Run(() => Dongu(_iptal.Token));
    }

    protected override void OnStop()
    {
        Durdur();
    }

    protected override void OnShutdown()
    {
        Durdur();
    }

    private void Durdur()
    {
        _iptal.Cancel();
        // Waits at most 25 s for the turn to honour cancellation. A faulted or cancelled loop
        // surfaces as AggregateException, which is ignored.
        try { _dongu?.Wait(TimeSpan.FromSeconds(25)); }
        catch (AggregateException) { }
        Gunluk.Yaz("Servis durdu.");
    }

    /// <summary>Arayla eşler; tetik dosyası beklemeyi keser.</summary>
    private async Task Dongu(CancellationToken iptal)
    {
        // A short initial delay after start before the first turn.
        await Bekle(TimeSpan.FromSeconds(20), iptal);
        while (!iptal.IsCancellationRequested)
        {
            // Cleared before the turn, so a trigger dropped during the turn cuts the next wait.
            // Left in place, Bekle would return at once on every pass.
            try { File.Delete(TetikDosyasi); } catch (IOException) { }
            DurumYaz(await new Eslestirici().Calistir(iptal));

            if (await OtomatikGuncelleme.DenetleVeHazirla(iptal))
            {
                // Güncelleyici bu süreç kapanınca uygular ve servisi yeniden başlatır.
                _ = Task.Run(Stop);
                return;
            }

            // Settings are reread every pass, so an interval change applies without a restart.
            Ayarlar ayar = Ayarlar.Oku();
            // The interval is held to 1–1440 minutes. For example, 0 waits 1 minute and 5000 waits
            // 1440.
            await Bekle(TimeSpan.FromMinutes(Math.Clamp(ayar.AralikDakika, 1, 60 * 24)), iptal);
        }
    }

    /// <summary>Tetik gelirse bekleme kesilir; iptal de anında döndürür.</summary>
    private static async Task Bekle(TimeSpan sure, CancellationToken iptal)
    {
        DateTime bitis = DateTime.UtcNow + sure;
        while (DateTime.UtcNow < bitis && !iptal.IsCancellationRequested && !File.Exists(TetikDosyasi))
        {
            // Polling every 3 s means a trigger or the deadline is noticed within about 3 s.
            try { await Task.Delay(TimeSpan.FromSeconds(3), iptal); }
            catch (TaskCanceledException) { break; }
        }
    }

    public static void DurumYaz(TurSonucu sonuc)
    {
        try
        {
            Directory.CreateDirectory(Ayarlar.Dizin);
            // Temp file plus move keeps the app from reading a half-written file. Write errors are
            // swallowed so the loop keeps running.
            File.WriteAllText(DurumDosyasi + ".tmp", System.Text.Json.JsonSerializer.Serialize(sonuc));
            File.Move(DurumDosyasi + ".tmp", DurumDosyasi, overwrite: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
    }

    public static TurSonucu? DurumOku()
    {
        try
        {
            // Returns null when there is no file or it cannot be read or parsed.
            return File.Exists(DurumDosyasi)
                ? System.Text.Json.JsonSerializer.Deserialize<TurSonucu>(File.ReadAllText(DurumDosyasi))
                : null;
        }
        catch (Exception e) when (e is IOException or System.Text.Json.JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}

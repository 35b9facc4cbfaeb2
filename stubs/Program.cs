// The stand-ins' program: starts the licence service, the store site, the Mikro Desktop API and
// the SQL Server stand-in on loopback ports and runs until Ctrl+C. Every setting is an argument
// (README, "Stand-ins"); databases are SQLite files in --klasor, made from Sema/*.sql on request.
namespace Sahte;

public static class Program
{
    public static void Main(string[] args)
    {
        var a = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i + 1 < args.Length; i += 2) a[args[i].TrimStart('-')] = args[i + 1];
        string Al(string ad, string varsayilan) => a.TryGetValue(ad, out var d) ? d : varsayilan;
        int Port(string ad, int varsayilan) => int.Parse(Al(ad, varsayilan.ToString()));

        var motor = new SqlMotoru(Al("klasor", "sahte-veri"));
        foreach (var firma in Al("mikro-firma", "").Split(',', StringSplitOptions.RemoveEmptyEntries)) motor.Olustur("MikroDesktop_" + firma, "mikro");
        foreach (var vt in Al("wolvox", "").Split(',', StringSplitOptions.RemoveEmptyEntries)) motor.Olustur(vt, "wolvox");

        using var lisans = new LisansServisi(Port("lisans-port", 5081));
        using var magaza = new Magaza(Al("magaza-anahtar", "deneme-anahtari"), port: Port("magaza-port", 5082));
        if (a.TryGetValue("kuyruk", out var kuyruk)) magaza.KuyrukYukle(kuyruk);
        using var mikro = new MikroApi(motor, Al("mikro-anahtar", "deneme"), Al("mikro-kullanici", "SRV"), Al("mikro-sifre", "1234"), Port("mikro-port", 8094));
        using var sql = new TdsSunucu(motor, Al("sql-kullanici", "sa"), Al("sql-sifre", "Deneme.123"), Port("sql-port", 14330));

        Console.WriteLine($"Lisans servisi : {lisans.Adres}  (BRATADOR_LISANS_ADRESI)");
        Console.WriteLine($"Mağaza sitesi  : {magaza.Adres}  (SiteUrl; içerik: {magaza.Adres}/sahte/icerik)");
        Console.WriteLine($"Mikro API      : {mikro.Adres}  (MikroApiAdres)");
        Console.WriteLine($"SQL Server     : 127.0.0.1,{sql.Port}  (Sunucu); veritabanları: {string.Join(", ", motor.Veritabanlari())}");
        Console.WriteLine("Durdurmak için Ctrl+C.");

        var bitti = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; bitti.Set(); };
        AppDomain.CurrentDomain.ProcessExit += (_, _) => bitti.Set();
        bitti.Wait();
    }
}

/*
 * Holds the connector's settings and keeps them as indented JSON in ayarlar.json under the
 * machine-wide ProgramData folder. Each secret is serialized only as a Base64 string in its
 * *Sifreli property. The matching JsonIgnore property encrypts on set and decrypts on every get,
 * using DPAPI with LocalMachine scope and a fixed entropy value. Oku falls back to a fresh default
 * instance when the file is missing or unreadable. Kaydet replaces the file through a temporary
 * copy.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BrataDor.Core;

/// <summary>
/// Kurulum bilgileri ve kullanım durumu. Parolalar ve mağaza anahtarı Windows'un DPAPI
/// katmanıyla şifreli yazılıyor: aynı bilgisayarda makine hesabıyla açılıyor, başka makinede
/// okunamıyor (dosya kopyalanırsa parola da kopyalanmış sayılmıyor).
/// </summary>
public sealed class Ayarlar
{
    /// <summary>
    /// CommonApplicationData resolves to the same machine-wide folder for every account, so the
    /// service and the desktop app find the same settings and status files here.
    /// </summary>
    public static readonly string Dizin = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BrataDor");

    public static string Dosya => Path.Combine(Dizin, "ayarlar.json");

    /// <summary>Lisansın son olarak başarıyla doğrulandığı zaman.</summary>
    public DateTime? SonLisansKontrolu { get; set; }

    /// <summary>Son doğrulamada lisansın geçerli olduğu bilgisi.</summary>
    public bool LisansAktif { get; set; }

    public int MikroFirmaNo { get; set; }

    /// <summary>Siparişlerin kaydedileceği Mikro şubesi.</summary>
    public int MikroSubeNo { get; set; }

    public bool YeniUrunlerAktif { get; set; }

    public bool FiyatGuncelle { get; set; }

    public bool YalnizWebdeGorunsun { get; set; }

    public bool StokKartiAc { get; set; }

    public long SonAktarilanCariNo { get; set; }

    public string Program { get; set; } = "wolvox";
    public string Sunucu { get; set; } = @".\AKINSOFT";
    public bool WindowsKimlik { get; set; } = true;
    public string Kullanici { get; set; } = "sa";
    public string SifreSifreli { get; set; } = "";
    public string Veritabani { get; set; } = "";
    public bool YeniYilaGec { get; set; } = true;

    public string WolvoxKlasoru { get; set; } = "";

    public bool CarileriAktar { get; set; } = true;
    public bool BakiyeEsitle { get; set; } = true;

    public int AralikDakika { get; set; } = 10;
    public string FaturaSeri { get; set; } = "WEB";
    public string CariOnEk { get; set; } = "WEB";

    public string VarsayilanDepo { get; set; } = "";
    public string TahsilatKasasi { get; set; } = "";
    public bool TeklifModuluVar { get; set; } = true;

    [JsonIgnore]
    public string MagazaAnahtari
    {
        // Decrypts on each read and is JsonIgnore, so only MagazaAnahtariSifreli reaches the file;
        // a value protected on another machine reads back as an empty string.
        get => Coz(MagazaAnahtariSifreli);
        set => MagazaAnahtariSifreli = Sifrele(value);
    }

    [JsonIgnore]
    public string Sifre
    {
        get => Coz(SifreSifreli);
        set => SifreSifreli = Sifrele(value);
    }

    [JsonIgnore]
    public string CariSabitSifre
    {
        get => Coz(CariSabitSifreSifreli);
        set => CariSabitSifreSifreli = Sifrele(value);
    }

    public string CariSabitSifreSifreli { get; set; } = "";

    [JsonIgnore]
    public string MikroApiAnahtari
    {
        get => Coz(MikroApiAnahtariSifreli);
        set => MikroApiAnahtariSifreli = Sifrele(value);
    }

    [JsonIgnore]
    public string MikroSifre
    {
        get => Coz(MikroSifreSifreli);
        set => MikroSifreSifreli = Sifrele(value);
    }

    public string MikroYontem { get; set; } = "api";
    public string MikroApiAdres { get; set; } = "http://localhost:8094";
    public string MikroApiAnahtariSifreli { get; set; } = "";

    public string MikroFirmaKodu { get; set; } = "";
    public string MikroKullanici { get; set; } = "SRV";
    public string MikroSifreSifreli { get; set; } = "";

    public string MikroCalismaYili { get; set; } = "";

    public string KargoStokKodu { get; set; } = "";

    public string TedarikciKodu { get; set; } = "";
    public string SiteUrl { get; set; } = "";
    public string FirmaAdi { get; set; } = "";
    public string MagazaAnahtariSifreli { get; set; } = "";

    [JsonIgnore]
    public bool Tamam => TedarikciKodu != "" && SiteUrl != "" && MagazaAnahtariSifreli != "" && Veritabani != "";

    [JsonIgnore]
    public string KargoKodu => KargoStokKodu.Trim() != "" ? KargoStokKodu.Trim() : "KARGO";

    public bool YeniUrunleriEkle { get; set; } = true;

    /// <summary>
    /// Entropy passed to both Protect and Unprotect; changing it makes every stored secret fail to
    /// decrypt, and Coz then returns empty strings.
    /// </summary>
    private static readonly byte[] Tuz = Encoding.UTF8.GetBytes("BrataDor/1");

    /// <summary>
    /// An empty or null value is stored as "" rather than encrypted, so an unset secret stays
    /// recognisably empty in the JSON.
    /// </summary>
    private static string Sifrele(string duz) => string.IsNullOrEmpty(duz)
        ? ""
        : Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(duz), Tuz, DataProtectionScope.LocalMachine));

    private static string Coz(string sifreli)
    {
        if (string.IsNullOrEmpty(sifreli))
        {
            return "";
        }

        // Bad Base64 throws FormatException, and data protected on another machine or with other
        // entropy throws CryptographicException. Both read as an empty secret instead of stopping
        // the load.
        try
        {
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(sifreli), Tuz, DataProtectionScope.LocalMachine));
        }
        catch (Exception e) when (e is CryptographicException or FormatException)
        {
            return "";
        }
    }

    private static readonly JsonSerializerOptions Secenek = new() { WriteIndented = true };

    public static Ayarlar Oku()
    {
        try
        {
            if (File.Exists(Dosya))
            {
                // A JSON null literal yields a default instance. Properties absent from the file
                // keep their initializer values.
                return JsonSerializer.Deserialize<Ayarlar>(File.ReadAllText(Dosya, Encoding.UTF8), Secenek) ?? new();
            }
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
        {
            // Only I/O, JSON and access errors are logged and replaced by defaults; any other
            // exception reaches the caller.
            Gunluk.Yaz("Ayar dosyası okunamadı: " + e.Message);
        }

        return new Ayarlar();
    }

    /// <summary>Önce geçici dosyaya yazıp sonra yerine taşıyor; yarım kalan yazma ayar dosyasını bozmuyor.</summary>
    public void Kaydet()
    {
        Directory.CreateDirectory(Dizin);
        string dosya = Dosya + ".tmp";
        // UTF8Encoding(false) writes no byte-order mark; Oku reads the file as UTF-8 either way.
        File.WriteAllText(dosya, JsonSerializer.Serialize(this, Secenek), new UTF8Encoding(false));
        // The old settings file is replaced only after the full text has been written to the
        // temporary file in the same folder.
        File.Move(dosya, Dosya, overwrite: true);
    }
}

namespace BrataDor.Core;

/// <summary>
/// Desteklenen bir muhasebe programı: sihirbazdaki metinler, bağlantı seçenekleri, veritabanı
/// listesi ve adaptörün oluşturulması. Yalnız bir programın değiştirdikleri varsayılanlı.
/// </summary>
public abstract class ProgramTanimi
{
    public abstract string Kimlik { get; }
    public abstract string Ad { get; }
    public abstract string KisaAd { get; }

    /// <summary>Kısa adın bulunma hâli: "Wolvox'ta", "Logo'da".</summary>
    public virtual string KisaAdDa
    {
        get
        {
            var ad = KisaAd.ToLowerInvariant();
            var unlu = ad.LastOrDefault(h => "aıoueiöü".Contains(h));
            return KisaAd + "'" + ("fstkçşhpx".Contains(ad[^1]) ? "t" : "d") + ("aıou".Contains(unlu) ? "a" : "e");
        }
    }

    public abstract string Aciklama { get; }
    public abstract string VarsayilanSunucu { get; }
    public abstract string BaglantiAciklamasi { get; }

    /// <summary>Sihirbazda seçilebilir mi (adaptörü hazır mı).</summary>
    public virtual bool Hazir => true;

    /// <summary>Teklif modülü olup olmadığı sihirbazda sorulur mu.</summary>
    public virtual bool TeklifModuluSorulur => true;

    /// <summary>Veritabanı yerine programın kendi API'siyle bağlanma seçeneği var mı.</summary>
    public virtual bool ApiSecenegi => false;

    /// <summary>Her mali yıl için ayrı veritabanı açılıyor mu.</summary>
    public virtual bool YillikVeritabani => false;

    /// <summary>Geçerli veritabanından sonraki mali yılın veritabanı; yoksa null.</summary>
    public virtual string? YeniYilVeritabani(Ayarlar ayar) => null;

    /// <summary>Bu ayarlarla SQL Server'a doğrudan bağlanılıyor mu.</summary>
    public virtual bool VeritabaniKullanir(Ayarlar ayar) => true;

    public abstract List<string> Veritabanlari(Ayarlar ayar);

    public abstract IMuhasebeAdaptoru Olustur(Ayarlar ayar);

    public virtual string BaglantiMetni(Ayarlar ayar, string? veritabani) => SqlSunucu.BaglantiMetni(ayar, veritabani);

    public override string ToString() => KisaAd;
}

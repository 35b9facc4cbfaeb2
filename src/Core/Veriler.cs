namespace BrataDor.Core;

/// <summary>Sitedeki müşteri. CustomerId 0 ise müşteri sitede kayıtlı değil.</summary>
public sealed record Musteri
{
    public long CustomerId { get; init; }
    public string CariKodu { get; init; } = "";
    public string Ad { get; init; } = "";
    public string Soyad { get; init; } = "";
    public string Unvan { get; init; } = "";
    public string Email { get; init; } = "";
    public string Telefon { get; init; } = "";
    public string VergiDairesi { get; init; } = "";
    public string VergiNo { get; init; } = "";
    public string Adres { get; init; } = "";
    public string Il { get; init; } = "";
    public string Ilce { get; init; } = "";
    public string AdSoyad => (Ad.Trim() + " " + Soyad.Trim()).Trim();
}

/// <summary>Siparişin fatura ya da teklifin iletişim bilgisi (misafir alışverişi).</summary>
public sealed record Iletisim
{
    public string Ad { get; init; } = "";
    public string Firma { get; init; } = "";
    public string Eposta { get; init; } = "";
    public string Telefon { get; init; } = "";
    public string Adres { get; init; } = "";
    public string Il { get; init; } = "";
    public string Ilce { get; init; } = "";
}

/// <summary>Sipariş ya da teklif satırı; fiyat KDV hariç, pazaryeri siparişinde KDV dahil.</summary>
public sealed record Satir
{
    public string StokKodu { get; init; } = "";
    public string? Barkod { get; init; }
    public string Ad { get; init; } = "";
    public decimal Miktar { get; init; }
    public decimal BirimFiyat { get; init; }
    public decimal KdvOrani { get; init; }
}

/// <summary>Sipariş toplamı satırı: sub_total, tax, total, shipping ya da indirim/kupon gibi.</summary>
public sealed record SiparisToplami
{
    public string Kod { get; init; } = "";
    public string Baslik { get; init; } = "";
    public decimal Tutar { get; init; }
}

public sealed record Siparis
{
    public int SiparisNo { get; init; }
    public DateTime Tarih { get; init; }
    public string Pazaryeri { get; init; } = "";
    public string TeslimDepo { get; init; } = "";
    public Musteri? Musteri { get; init; }
    public Iletisim Fatura { get; init; } = new();
    public List<Satir> Satirlar { get; init; } = [];
    public List<SiparisToplami> Toplamlar { get; init; } = [];
}

public sealed record Tahsilat
{
    public long HareketId { get; init; }
    public DateTime Tarih { get; init; }
    public decimal Tutar { get; init; }
    public string OdemeSekli { get; init; } = "";
    public int SiparisNo { get; init; }
    public Musteri? Musteri { get; init; }
}

public sealed record Teklif
{
    public string TeklifNo { get; init; } = "";
    public DateTime Tarih { get; init; }
    public decimal IskontoOrani { get; init; }
    public decimal KdvOrani { get; init; }
    public Musteri? Musteri { get; init; }
    public Iletisim Iletisim { get; init; } = new();
    public List<Satir> Satirlar { get; init; } = [];
}

public sealed record SiparisIptali
{
    public int SiparisNo { get; init; }
    public string FaturaNo { get; init; } = "";
}

/// <summary>Web panelinde elle yapılan stok düzeltmesi; Fark = Sonraki − Onceki.</summary>
public sealed record StokDuzeltme
{
    public long HareketId { get; init; }
    public DateTime Tarih { get; init; }
    public string StokKodu { get; init; } = "";
    public string? Barkod { get; init; }
    public string Ad { get; init; } = "";
    public string Depo { get; init; } = "";
    public decimal Onceki { get; init; }
    public decimal Sonraki { get; init; }
    public decimal Fark { get; init; }
}

public sealed record DepoTransferi
{
    public long TransferId { get; init; }
    public DateTime Tarih { get; init; }
    public string StokKodu { get; init; } = "";
    public string? Barkod { get; init; }
    public string Ad { get; init; } = "";
    public string KaynakDepo { get; init; } = "";
    public string HedefDepo { get; init; } = "";
    public decimal Miktar { get; init; }
    public string Aciklama { get; init; } = "";
}

/// <summary>Sitenin kuyruğundaki bir iş; Veri işin tipine göre okunacak JSON metni.</summary>
public sealed record KuyrukIsi(int KuyrukId, string Tip, long RefId, string Veri);

/// <summary>Bir işin siteye bildirilen sonucu: "tamam", "atla" ya da "hata".</summary>
public sealed class IsSonucu
{
    public int KuyrukId { get; set; }
    public string Durum { get; set; } = "tamam";
    public string Hata { get; set; } = "";
    public string CariKodu { get; set; } = "";
    public string HariciRef { get; set; } = "";
}

/// <summary>Muhasebe programındaki stok; Fiyat KDV hariç, Depolar depo adına göre miktar.</summary>
public sealed class MuhasebeStogu
{
    public string Kod { get; init; } = "";
    public string Ad { get; init; } = "";
    public string Barkod { get; init; } = "";
    public string Birim { get; init; } = "";
    public decimal Kdv { get; init; }
    public decimal? Fiyat { get; init; }
    public Dictionary<string, decimal> Depolar { get; } = new(StringComparer.OrdinalIgnoreCase);
    public decimal Toplam => Depolar.Values.Sum();
}

/// <summary>Siteye bayi olarak aktarılacak cari; No aktarım sırasını tutar.</summary>
public sealed record MuhasebeCarisi
{
    public long No { get; init; }
    public string Kod { get; init; } = "";
    public string Unvan { get; init; } = "";
    public string AdSoyad { get; init; } = "";
    public string Email { get; init; } = "";
    public string Telefon { get; init; } = "";
    public string VergiDairesi { get; init; } = "";
    public string VergiNo { get; init; } = "";
    public string Adres { get; init; } = "";
    public string Il { get; init; } = "";
    public string Ilce { get; init; } = "";
}

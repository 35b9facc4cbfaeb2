namespace BrataDor.Core;

/// <summary>
/// Bir muhasebe programına bağlanan adaptör. Desteklenen her program bu arayüzü uygular
/// ve <see cref="AdaptorKatalogu"/> üzerinden oluşturulur.
/// </summary>
public interface IMuhasebeAdaptoru : IDisposable
{
    /// <summary>Muhasebe programının adı.</summary>
    string ProgramAdi { get; }

    /// <summary>Muhasebe programına bağlantıyı sınar.</summary>
    void Dene();

    /// <summary>Muhasebe programındaki depo adları.</summary>
    List<string> Depolar();

    /// <summary>Muhasebe programındaki kasa adları.</summary>
    List<string> Kasalar();

    /// <summary>Siteye gönderilecek stoklar.</summary>
    List<MuhasebeStogu> Stoklar(bool yalnizWebdeGorunsun);

    /// <summary>Verilen numaradan sonraki cariler.</summary>
    List<MuhasebeCarisi> Cariler(long sonrakiNo);

    /// <summary>Cari kodlarına göre bakiyeler.</summary>
    Dictionary<string, decimal> Bakiyeler();

    /// <summary>Müşteriyi muhasebe programında bulur, yoksa ön ekli bir kodla açar; cari kodunu döndürür.</summary>
    string CariBulVeyaAc(Musteri musteri, string onEk);

    /// <summary>
    /// Each write method returns the external reference reported to the site for the job.
    /// </summary>
    string SatisFaturasiYaz(Siparis siparis, string cariKodu, Ayarlar ayar);
    string TahsilatYaz(Tahsilat tahsilat, string cariKodu, Ayarlar ayar);
    string TeklifYaz(Teklif teklif, string cariKodu, Ayarlar ayar);
    /// <summary>
    /// Only the cancellation data is passed in; no account code is resolved for a cancellation.
    /// </summary>
    string SatisFaturasiIptal(SiparisIptali iptal, Ayarlar ayar);
    string StokDuzeltmesiYaz(StokDuzeltme duzeltme);
    string DepoTransferiYaz(DepoTransferi transfer);

    /// <summary>
    /// Faturanın resmi e-belge PDF'i. Program bunu desteklemiyorsa veya belge yoksa null döner.
    /// </summary>
    public EBelgePdf? FaturaPdf(string faturaNo) => null;
}

/// <param name="EBelgeNo">E-belge numarası.</param>
/// <param name="Ettn">Varsa e-belgenin ETTN'si.</param>
/// <param name="Pdf">PDF içeriği.</param>
public sealed record EBelgePdf(string EBelgeNo, string? Ettn, byte[] Pdf);

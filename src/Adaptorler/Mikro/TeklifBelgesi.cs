namespace BrataDor.Adaptorler.Mikro;

/// <summary>Bir teklif: cari, açıklama ve belge satırları.</summary>
internal sealed record TeklifBelgesi(string Seri, string BelgeNo, DateTime Tarih,
    string CariKod, string? Aciklama, List<BelgeSatiri> Satirlar);

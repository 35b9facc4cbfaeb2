namespace BrataDor.Adaptorler.Mikro;

/// <summary>Bir tahsilat evrakı: cari, isteğe bağlı kasa, tutar ve açıklama.</summary>
internal sealed record TahsilatBelgesi(string Seri, string BelgeNo, DateTime Tarih,
    string CariKod, string? KasaKod, decimal Tutar, string? Aciklama);

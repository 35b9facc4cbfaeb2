/*
 * Holds a case-insensitive row whose accessors return trimmed text, decimals or rounded longs,
 * with empty or zero for missing, null or DBNull values, plus immutable records for a new account,
 * a new stock item and an invoice whose totals sum its lines.
 */
using System.Globalization;

namespace BrataDor.Adaptorler.Mikro;

internal sealed class Kayit : Dictionary<string, object?>
{
    public Kayit() : base(StringComparer.OrdinalIgnoreCase) { }
    public string Metin(string ad) => TryGetValue(ad, out var v) && v != null && v is not DBNull ? Convert.ToString(v, CultureInfo.InvariantCulture)?.Trim() ?? "" : "";
    /// <summary>
    /// Text parses with invariant culture and any number style; unparsable text gives 0, and other
    /// types go through Convert.ToDecimal.
    /// </summary>
    public decimal Sayi(string ad) => !TryGetValue(ad, out var v) || v == null || v is DBNull ? 0m : v is string s ? decimal.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var d) ? d : 0m : Convert.ToDecimal(v, CultureInfo.InvariantCulture);
    /// <summary>
    /// Math.Round uses banker's rounding here, so 2.5 gives 2 and 3.5 gives 4.
    /// </summary>
    public long Tam(string ad) => (long)Math.Round(Sayi(ad));
}

internal sealed record YeniCari(
    string Kod,
    string Unvan,
    string Email,
    string CepTel,
    string Tel,
    string VergiDairesi,
    string VergiNo,
    string Adres,
    string Il,
    string Ilce
);

internal sealed record YeniStok(
    string Kod,
    string Ad,
    string Barkod,
    int KdvPntr,
    decimal KdvOrani,
    decimal Fiyat
);

internal sealed record BelgeSatiri(
    string StokKod,
    decimal Miktar,
    decimal BirimFiyat,
    decimal Tutar,
    int KdvPntr,
    decimal Kdv
);

internal sealed record FaturaBelgesi(
    string Seri,
    int Sira,
    string BelgeNo,
    DateTime Tarih,
    string CariKod,
    string Aciklama,
    int Depo,
    List<BelgeSatiri> Satirlar
)
{
    public decimal Net => Satirlar.Sum(x => x.Tutar);
    public decimal Kdv => Satirlar.Sum(x => x.Kdv);
}

/*
 * Abstract base for a Mikro channel: subclasses supply query reading, a connection test, and the
 * writing or deleting of cards and documents, while disposal does nothing unless overridden.
 */
namespace BrataDor.Adaptorler.Mikro;

/// <summary>
/// Mikro yazım/okuma kanalı: sorgu okuma, bağlantı denemesi ve belge yazma/silme işlemleri.
/// </summary>
internal abstract class MikroKanal : IDisposable
{
    public abstract List<Kayit> Oku(string sql, params (string Ad, object? Deger)[] p);
    public abstract void Dene();

    public abstract void CariAc(YeniCari c);
    public abstract void StokAc(YeniStok s);
    public abstract void FaturaYaz(FaturaBelgesi f);
    public abstract void TahsilatYaz(TahsilatBelgesi t);
    public abstract void TeklifYaz(TeklifBelgesi t);
    public abstract void StokFisiYaz(StokFisi f);
    public abstract void FaturaSil(string seri, int sira, string guid);

    public virtual void Dispose() { }

    /// <summary>
    /// Returns s cut to its first n characters, e.g. ("ABCDEF", 4) gives "ABCD"; a string no longer
    /// than n comes back unchanged.
    /// </summary>
    protected static string Kirp(string s, int n) => s.Length <= n ? s : s[..n];
}

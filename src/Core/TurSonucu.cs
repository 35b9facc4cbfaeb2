namespace BrataDor.Core;

/// <summary>Son eşleme turunda yapılanlar; hem arka plandaki servis yazıyor hem uygulama okuyor.</summary>
public sealed class TurSonucu
{
    /// <summary>
    /// Local time, stamped when the object is created.
    /// </summary>
    public DateTime Zaman { get; set; } = DateTime.Now;
    public bool Hata { get; set; }
    public string Mesaj { get; set; } = "";
    /// <summary>
    /// Sent with default JSON options. Property names are the contract with the reader; a renamed
    /// one reads back as zero or empty.
    /// </summary>
    public int Aktarilan { get; set; }
    public int Hatali { get; set; }
    public int StokGonderilen { get; set; }
    public int CariAktarilan { get; set; }
    public int BakiyeGonderilen { get; set; }
    public int FaturaPdfGonderilen { get; set; }
}

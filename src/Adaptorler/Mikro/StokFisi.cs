namespace BrataDor.Adaptorler.Mikro;

/// <summary>
/// Bir stok fişi: tek stok kalemi için evrak tipi, miktar ve giriş/çıkış depoları.
/// </summary>
internal sealed record StokFisi(int EvrakTip, int Tip, int Cins, string Seri, string BelgeNo,
    DateTime Tarih, string? Aciklama, string StokKod, decimal Miktar, int KdvPntr,
    int GirisDepo, int CikisDepo);

using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace BrataDor.Core;

/// <summary>Tedarikçi kodunun Solnomex'taki paket durumu.</summary>
public sealed record Lisans(bool Gecerli, bool UcretliAktif, string SiteUrl = "", string FirmaAdi = "", string? Mesaj = null);

/// <summary>
/// Solnomex lisans servisi: GET {adres}lisans?kod=… → { gecerli, ucretli_aktif, site_url,
/// firma_adi, mesaj }. Adres <see cref="AdresDegiskeni"/> ortam değişkeniyle değiştirilebilir.
/// </summary>
public static class SolnomexApi
{
    public const string VarsayilanAdres = "https://api.solnomex.example/connect/";

    public const string AdresDegiskeni = "BRATADOR_LISANS_ADRESI";

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    public static string Adres => (Environment.GetEnvironmentVariable(AdresDegiskeni) is { Length: > 0 } a ? a : VarsayilanAdres).TrimEnd('/') + "/";

    /// <summary>Solnomex'a ulaşılamazsa ya da yanıt okunamazsa <see cref="BaglantiHatasi"/>.</summary>
    public static async Task<Lisans> LisansSorgula(string kod, CancellationToken iptal = default)
    {
        try
        {
            return await Http.GetFromJsonAsync<Lisans>(Adres + "lisans?kod=" + Uri.EscapeDataString(kod), Json.Secenek, iptal)
                ?? throw new BaglantiHatasi("Solnomex lisans servisi boş yanıt verdi.");
        }
        catch (Exception e) when (e is HttpRequestException or JsonException or NotSupportedException
                                      || (e is TaskCanceledException && !iptal.IsCancellationRequested))
        {
            throw new BaglantiHatasi("Solnomex lisans servisine ulaşılamadı. İnternet bağlantısını kontrol edin. (" + e.Message + ")");
        }
    }
}

/*
 * Wraps the store's connect API. Each public method maps to one endpoint and goes through Cagir,
 * which sends JSON with the shared options and reads the whole response body. Cagir turns network
 * failures, timeouts, rejected keys, error statuses and non-object bodies into a BaglantiHatasi
 * with a user-facing message. A single HttpClient carries the base address and key header for
 * every call and is released by Dispose.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BrataDor.Core;

/// <summary>
/// Solnomex mağazasının BrataDor API'si: {SiteUrl}/api/connect/…, anahtar "X-Connect-Anahtar"
/// başlığında, gövdeler alt çizgili adlarla JSON. Her hata <see cref="BaglantiHatasi"/> olur.
/// </summary>
public sealed class MagazaApi : IDisposable
{
    private readonly HttpClient _http;
    private readonly string _site;

    public MagazaApi(string siteUrl, string anahtar)
    {
        _site = siteUrl.Trim().TrimEnd('/');
        // The base address ends with "/", so relative paths such as "kuyruk" resolve under
        // /api/connect/. Each request may take up to two minutes.
        _http = new HttpClient { BaseAddress = new Uri(_site + "/api/connect/"), Timeout = TimeSpan.FromMinutes(2) };
        _http.DefaultRequestHeaders.Add("X-Connect-Anahtar", anahtar);
    }

    /// <summary>Mağazanın adı ("magaza") ve API sürümü ("api_surum").</summary>
    public Task<JsonObject> Durum(CancellationToken iptal = default) => Cagir(HttpMethod.Get, "durum", null, iptal);

    /// <summary>Carileri bayi olarak yazar; yeni açılanların sayısı "eklenen"de.</summary>
    public Task<JsonObject> CariYaz(object veri, CancellationToken iptal) => Cagir(HttpMethod.Post, "cariler", veri, iptal);

    /// <summary>Kuyruktaki en çok <paramref name="adet"/> iş.</summary>
    public async Task<List<KuyrukIsi>> Kuyruk(int adet, CancellationToken iptal)
    {
        var yanit = await Cagir(HttpMethod.Get, "kuyruk?adet=" + adet, null, iptal);
        // A missing "isler" gives an empty list. Each job keeps its raw "veri" JSON text for later
        // typed parsing, or "null" when it is absent.
        return (yanit["isler"]?.AsArray() ?? []).Select(i => new KuyrukIsi(
            (int)i!["kuyruk_id"]!, (string?)i["tip"] ?? "", (long?)i["ref_id"] ?? 0, i["veri"]?.ToJsonString() ?? "null")).ToList();
    }

    /// <summary>İşlerin sonuçlarını bildirir; site bildirilen işleri kuyruktan çıkarır.</summary>
    public Task KuyrukIsle(List<IsSonucu> sonuclar, CancellationToken iptal) =>
        Cagir(HttpMethod.Post, "kuyruk", new { sonuclar }, iptal);

    /// <summary>Faturası kesilmiş, PDF'i henüz yüklenmemiş siparişler.</summary>
    public async Task<List<(int SiparisId, string FaturaNo)>> FaturaBekleyen(CancellationToken iptal)
    {
        var yanit = await Cagir(HttpMethod.Get, "faturalar/bekleyen", null, iptal);
        // A missing id becomes 0 and a missing number an empty string.
        return (yanit["faturalar"]?.AsArray() ?? []).Select(f => ((int?)f!["siparis_id"] ?? 0, (string?)f["fatura_no"] ?? "")).ToList();
    }

    /// <summary>
    /// The PDF bytes travel as Base64 text inside the JSON body.
    /// </summary>
    public Task FaturaYukle(int siparisId, string faturaNo, EBelgePdf belge, CancellationToken iptal) =>
        Cagir(HttpMethod.Post, "faturalar/pdf", new
        {
            siparis_id = siparisId,
            fatura_no = faturaNo,
            ebelge_no = belge.EBelgeNo,
            ettn = belge.Ettn,
            pdf = Convert.ToBase64String(belge.Pdf),
        }, iptal);

    public Task StokYaz(object veri, CancellationToken iptal) => Cagir(HttpMethod.Post, "stoklar", veri, iptal);

    public Task BakiyeYaz(object veri, CancellationToken iptal) => Cagir(HttpMethod.Post, "bakiyeler", veri, iptal);

    /// <summary>Turun özeti (mağaza panelinde gösterilir).</summary>
    public Task Ozet(object veri, CancellationToken iptal) => Cagir(HttpMethod.Post, "ozet", veri, iptal);

    private async Task<JsonObject> Cagir(HttpMethod yontem, string yol, object? veri, CancellationToken iptal)
    {
        using var istek = new HttpRequestMessage(yontem, yol);
        if (veri != null)
        {
            // The body uses the shared snake_case options, so property names go out with
            // underscores.
            istek.Content = JsonContent.Create(veri, options: Json.Secenek);
        }

        HttpResponseMessage yanit;
        string ham;
        try
        {
            yanit = await _http.SendAsync(istek, iptal);
            ham = await yanit.Content.ReadAsStringAsync(iptal);
        }
        catch (HttpRequestException e)
        {
            throw new BaglantiHatasi($"Mağazaya ulaşılamadı ({_site}). İnternet bağlantısını ve mağaza adresini kontrol edin. ({e.Message})");
        }
        catch (TaskCanceledException) when (!iptal.IsCancellationRequested)
        {
            // A cancellation the caller did not request is the HttpClient timeout; a caller's own
            // cancellation propagates unchanged.
            throw new BaglantiHatasi($"Mağaza yanıt vermedi ({yol}, zaman aşımı).");
        }

        using (yanit)
        {
            // 401 and 403 are reported before parsing, so the message points at the key rather
            // than the body.
            if (yanit.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            {
                throw new BaglantiHatasi("Mağaza bağlantı anahtarı geçersiz. Mağaza yönetim panelindeki anahtarı BrataDor ayarlarına yeniden yapıştırın.");
            }

            JsonObject? govde = null;
            try
            {
                // An empty body counts as an empty object. Unparsable or non-object JSON leaves
                // govde null instead of throwing.
                govde = JsonNode.Parse(ham == "" ? "{}" : ham) as JsonObject;
            }
            catch (JsonException)
            {
            }

            if (!yanit.IsSuccessStatusCode)
            {
                // Uses the "hata" field when present, otherwise the first 200 characters of the
                // raw body.
                var mesaj = (string?)govde?["hata"] ?? (ham.Length > 200 ? ham[..200] : ham);
                throw new BaglantiHatasi($"Mağaza isteği kabul etmedi ({yol}, HTTP {(int)yanit.StatusCode}): {mesaj}");
            }
            // A success response without a JSON object body, such as an HTML page from a wrong
            // address, also fails.
            return govde ?? throw new BaglantiHatasi($"Mağaza beklenmeyen yanıt verdi ({yol}). Mağaza adresinin doğru olduğunu kontrol edin.");
        }
    }

    public void Dispose() => _http.Dispose();
}

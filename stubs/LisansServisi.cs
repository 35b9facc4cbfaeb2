// STAND-IN for the Solnomex licence service that SolnomexApi.LisansSorgula asks:
// GET /lisans?kod=… . It always refuses: no code has a paid, active BrataDor package here, so no
// sync round can pass the licence check against it.
using System.Text.Json.Nodes;

namespace Sahte;

public sealed class LisansServisi : IDisposable
{
    private readonly HttpSunucu _http;

    public string Adres => _http.Adres;

    public LisansServisi(int port = 0) => _http = new HttpSunucu((istek, _) => istek.Url!.AbsolutePath.TrimEnd('/') == "/lisans"
        ? new Yanit(200, new JsonObject
        {
            ["gecerli"] = false,
            ["ucretli_aktif"] = false,
            ["site_url"] = "",
            ["firma_adi"] = "",
            ["mesaj"] = $"'{istek.QueryString["kod"]}' kodu için ücretli, aktif bir BrataDor paketi yok.",
        })
        : new Yanit(404, new JsonObject { ["hata"] = "Bulunamadı" }), port);

    public void Dispose() => _http.Dispose();
}

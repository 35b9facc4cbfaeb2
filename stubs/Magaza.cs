// STAND-IN for the Solnomex B2B store site's BrataDor API, as MagazaApi calls it (README's table):
// /api/connect/{durum, cariler, kuyruk, faturalar/bekleyen, faturalar/pdf, stoklar, bakiyeler, ozet}
// with the key in the X-Connect-Anahtar header (a wrong key gets 401). The job queue is loaded from
// a JSON file and a job leaves it when its result is reported; stocks, balances and dealers are
// kept by code, uploaded PDFs and round summaries are kept. GET /sahte/icerik (no key) and Icerik()
// give back everything it holds, so a try or a test can check the results.
using System.Net;
using System.Text.Json.Nodes;

namespace Sahte;

public sealed class Magaza : IDisposable
{
    private readonly HttpSunucu _http;
    private readonly object _kilit = new();
    private readonly string _anahtar;
    private readonly string _ad;
    private readonly List<JsonObject> _kuyruk = [];
    private readonly Dictionary<int, JsonObject> _sonuclar = [];
    private readonly Dictionary<string, JsonObject> _stoklar = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, JsonNode?> _bakiyeler = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, JsonObject> _bayiler = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, JsonObject> _pdfler = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<JsonNode?> _ozetler = [];

    /// <summary>Sitenin adresi (BrataDor'un SiteUrl ayarı).</summary>
    public string Adres => _http.Adres.TrimEnd('/');

    public Magaza(string anahtar, string ad = "Deneme Mağazası", int port = 0)
    {
        _anahtar = anahtar;
        _ad = ad;
        _http = new HttpSunucu(Isle, port);
    }

    /// <summary>Kuyruğa iş ekler: [{ kuyruk_id, tip, ref_id, veri }] dizisi.</summary>
    public void KuyrugaEkle(JsonArray isler)
    {
        lock (_kilit)
            _kuyruk.AddRange(isler.Select(i => (JsonObject)i!.DeepClone()));
    }

    public void KuyrukYukle(string dosya) => KuyrugaEkle((JsonArray)JsonNode.Parse(File.ReadAllText(dosya))!);

    public JsonObject Icerik()
    {
        lock (_kilit)
            return new JsonObject
            {
                ["kuyruk"] = new JsonArray(_kuyruk.Select(i => i.DeepClone()).ToArray()),
                ["sonuclar"] = new JsonArray(_sonuclar.Values.Select(s => s.DeepClone()).ToArray()),
                ["stoklar"] = new JsonObject(_stoklar.Select(s => KeyValuePair.Create(s.Key, s.Value.DeepClone()))),
                ["bakiyeler"] = new JsonObject(_bakiyeler.Select(b => KeyValuePair.Create(b.Key, b.Value?.DeepClone()))),
                ["bayiler"] = new JsonObject(_bayiler.Select(b => KeyValuePair.Create(b.Key, b.Value.DeepClone()))),
                ["pdfler"] = new JsonObject(_pdfler.Select(p => KeyValuePair.Create(p.Key, p.Value.DeepClone()))),
                ["ozetler"] = new JsonArray(_ozetler.Select(o => o?.DeepClone()).ToArray()),
            };
    }

    private Yanit Isle(HttpListenerRequest istek, JsonNode? govde)
    {
        var yol = istek.Url!.AbsolutePath.Trim('/');
        if (yol == "sahte/icerik") return new Yanit(200, Icerik());
        if (!yol.StartsWith("api/connect/")) return new Yanit(404, new JsonObject { ["hata"] = "Bulunamadı: " + yol });
        if (istek.Headers["X-Connect-Anahtar"] != _anahtar) return new Yanit(401, new JsonObject { ["hata"] = "Bağlantı anahtarı geçersiz." });

        lock (_kilit)
        {
            switch (istek.HttpMethod + " " + yol["api/connect/".Length..])
            {
                case "GET durum":
                    return Tamam(new JsonObject { ["magaza"] = _ad, ["api_surum"] = 2 });
                case "POST cariler":
                    var eklenen = 0;
                    foreach (var c in govde!["cariler"]!.AsArray())
                    {
                        var kod = (string)c!["kod"]!;
                        if (!_bayiler.ContainsKey(kod)) eklenen++;
                        _bayiler[kod] = (JsonObject)c.DeepClone();
                    }
                    return Tamam(new JsonObject { ["eklenen"] = eklenen });
                case "GET kuyruk":
                    var adet = int.TryParse(istek.QueryString["adet"], out var a) ? a : 50;
                    return Tamam(new JsonObject { ["isler"] = new JsonArray(_kuyruk.Take(adet).Select(i => i.DeepClone()).ToArray()) });
                case "POST kuyruk":
                    foreach (var s in govde!["sonuclar"]!.AsArray())
                    {
                        var id = (int)s!["kuyruk_id"]!;
                        var is_ = _kuyruk.FirstOrDefault(i => (int)i["kuyruk_id"]! == id);
                        if (is_ == null) continue;
                        _kuyruk.Remove(is_);
                        var sonuc = (JsonObject)s.DeepClone();
                        sonuc["tip"] = is_["tip"]?.DeepClone();
                        sonuc["ref_id"] = is_["ref_id"]?.DeepClone();
                        _sonuclar[id] = sonuc;
                    }
                    return Tamam(new JsonObject { ["tamam"] = true });
                case "GET faturalar/bekleyen":
                    return Tamam(new JsonObject
                    {
                        ["faturalar"] = new JsonArray(_sonuclar.Values
                            .Where(s => (string?)s["tip"] == "siparis" && (string?)s["durum"] == "tamam"
                                        && (string?)s["harici_ref"] is { Length: > 0 } f && !_pdfler.ContainsKey(f))
                            .DistinctBy(s => (string?)s["harici_ref"])
                            .Select(s => (JsonNode)new JsonObject { ["siparis_id"] = s["ref_id"]?.DeepClone(), ["fatura_no"] = s["harici_ref"]?.DeepClone() })
                            .ToArray()),
                    });
                case "POST faturalar/pdf":
                    Convert.FromBase64String((string)govde!["pdf"]!);
                    _pdfler[(string)govde["fatura_no"]!] = (JsonObject)govde.DeepClone();
                    return Tamam(new JsonObject { ["tamam"] = true });
                case "POST stoklar":
                    foreach (var s in govde!["stoklar"]!.AsArray())
                        _stoklar[(string)s!["kod"]!] = (JsonObject)s.DeepClone();
                    return Tamam(new JsonObject { ["tamam"] = true });
                case "POST bakiyeler":
                    foreach (var b in govde!["bakiyeler"]!.AsArray())
                        _bakiyeler[(string)b!["kod"]!] = b["bakiye"]?.DeepClone();
                    return Tamam(new JsonObject { ["tamam"] = true });
                case "POST ozet":
                    _ozetler.Add(govde?.DeepClone());
                    return Tamam(new JsonObject { ["tamam"] = true });
                default:
                    return new Yanit(404, new JsonObject { ["hata"] = "Bulunamadı: " + yol });
            }
        }
    }

    private static Yanit Tamam(JsonObject govde) => new(200, govde);

    public void Dispose() => _http.Dispose();
}

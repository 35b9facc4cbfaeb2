// STAND-IN for the Mikro Desktop API service: POST /Api/APIMethods/{endpoint}, as MikroApiKanal
// calls it. It checks ApiKey, KullaniciKodu and the day's password MD5("yyyy-MM-dd password")
// (a refusal is StatusCode 401 in the body) and FirmaKodu, whose database is MikroDesktop_{code}
// in SqlMotoru's folder. SqlVeriOkuV2 runs the SQL there; CariKaydetV2, StokKaydetV2,
// FaturaKaydetV2, TahsilatTediyeKaydetV2, VerilenTeklifKaydetV2 and DahiliStokHareketKaydetV2
// write the rows those documents are in Mikro's tables, AlimSatimEvragiSilV2 deletes an invoice.
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Sahte;

public sealed class MikroApi : IDisposable
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    private readonly HttpSunucu _http;
    private readonly SqlMotoru _motor;
    private readonly string _anahtar, _kullanici, _sifre;

    /// <summary>BrataDor'un MikroApiAdres ayarı.</summary>
    public string Adres => _http.Adres.TrimEnd('/');

    public MikroApi(SqlMotoru motor, string anahtar, string kullanici, string sifre, int port = 0)
    {
        (_motor, _anahtar, _kullanici, _sifre) = (motor, anahtar, kullanici, sifre);
        _http = new HttpSunucu(Isle, port);
    }

    private static Yanit Sonuc(int durum, string? hata = null, JsonNode? veri = null)
    {
        var r = new JsonObject { ["StatusCode"] = durum, ["IsError"] = hata != null };
        if (hata != null) r["ErrorMessage"] = hata;
        if (veri != null) r["Data"] = veri;
        return new Yanit(hata == null || durum == 401 ? 200 : 400, new JsonObject { ["result"] = new JsonArray(r) });
    }

    private Yanit Isle(HttpListenerRequest istek, JsonNode? govde)
    {
        var uc = istek.Url!.AbsolutePath.Trim('/');
        if (!uc.StartsWith("Api/APIMethods/", StringComparison.OrdinalIgnoreCase)) return new Yanit(404, null);
        uc = uc["Api/APIMethods/".Length..];
        var m = govde?["Mikro"] as JsonObject ?? throw new InvalidDataException("Gövdede Mikro nesnesi yok.");

        var gunluk = Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(DateTime.Now.ToString("yyyy-MM-dd", Inv) + " " + _sifre))).ToLowerInvariant();
        if ((string?)m["ApiKey"] != _anahtar)
            return Sonuc(401, "Api anahtarı geçersiz.");
        if (!string.Equals((string?)m["KullaniciKodu"], _kullanici, StringComparison.OrdinalIgnoreCase) || (string?)m["Sifre"] != gunluk)
            return Sonuc(401, "Kullanıcı kodu veya şifre hatalı.");
        var vt = "MikroDesktop_" + (string?)m["FirmaKodu"];
        if (!_motor.Var(vt))
            return Sonuc(404, $"'{(string?)m["FirmaKodu"]}' firması bulunamadı.");

        using var o = _motor.Ac(vt);
        try
        {
            if (uc == "SqlVeriOkuV2")
            {
                var sonuc = o.Calistir((string)govde!["SQLSorgu"]!).LastOrDefault(s => s.Kolonlar != null);
                var satirlar = new JsonArray();
                foreach (var s in sonuc?.Satirlar ?? [])
                    satirlar.Add(new JsonObject(sonuc!.Kolonlar!.Select((k, i) => KeyValuePair.Create(k.Ad, JsonSerializer.SerializeToNode(s[i])))));
                return Sonuc(200, veri: new JsonArray(new JsonObject { ["SQLResult1"] = satirlar }));
            }

            o.Baslat();
            switch (uc)
            {
                case "CariKaydetV2":
                    foreach (var c in Dizi(m["cariler"]))
                    {
                        if (o.Calistir("SELECT cari_kod FROM CARI_HESAPLAR WHERE cari_kod = @k", new Dictionary<string, object?> { ["@k"] = Deger(c["cari_kod"]) })[0].Satirlar.Count > 0)
                            throw new InvalidOperationException($"'{c["cari_kod"]}' kodlu cari zaten var.");
                        var adresler = Dizi(c["adres"]);
                        if (adresler.Count > 0) (c["cari_fatura_adres_no"], c["cari_sevk_adres_no"]) = (1, 1);
                        Ekle(o, "CARI_HESAPLAR", c);
                        for (var i = 0; i < adresler.Count; i++)
                        {
                            adresler[i]["adr_cari_kod"] = c["cari_kod"]?.DeepClone();
                            adresler[i]["adr_adres_no"] = i + 1;
                            Ekle(o, "CARI_HESAP_ADRESLERI", adresler[i]);
                        }
                    }
                    break;
                case "StokKaydetV2":
                    foreach (var s in Dizi(m["stoklar"]))
                    {
                        Ekle(o, "STOKLAR", s);
                        foreach (var f in Dizi(s["satis_fiyatlari"])) { f["sfiyat_stokkod"] = s["sto_kod"]?.DeepClone(); Ekle(o, "STOK_SATIS_FIYAT_LISTELERI", f); }
                        foreach (var b in Dizi(s["barkodlar"])) { b["bar_stokkodu"] = s["sto_kod"]?.DeepClone(); Ekle(o, "BARKOD_TANIMLARI", b); }
                    }
                    break;
                case "FaturaKaydetV2":
                    foreach (var f in Dizi(m["evraklar"]))
                    {
                        var satirlar = Dizi(f["detay"]);
                        var uid = Guid.NewGuid();
                        f["cha_Guid"] = uid.ToString();
                        f["cha_meblag"] = satirlar.Sum(s => Sayi(s["sth_tutar"]) + Sayi(s["sth_vergi"]));
                        Ekle(o, "CARI_HESAP_HAREKETLERI", f);
                        for (var i = 0; i < satirlar.Count; i++)
                        {
                            satirlar[i]["sth_fat_uid"] = uid.ToString();
                            satirlar[i]["sth_satirno"] = i;
                            Ekle(o, "STOK_HAREKETLERI", satirlar[i]);
                        }
                    }
                    break;
                case "TahsilatTediyeKaydetV2":
                    Evraklar(o, m, "CARI_HESAP_HAREKETLERI", "cha", 51, s => (s["cha_evrak_tip"], "cha_evrak_tip"));
                    break;
                case "VerilenTeklifKaydetV2":
                    Evraklar(o, m, "VERILEN_TEKLIFLER", "tkl", 100, _ => (null, null));
                    break;
                case "DahiliStokHareketKaydetV2":
                    Evraklar(o, m, "STOK_HAREKETLERI", "sth", 16, s => (s["sth_evraktip"], "sth_evraktip"));
                    break;
                case "AlimSatimEvragiSilV2":
                    foreach (var e in Dizi(m["evraklar"]))
                    {
                        var p = new Dictionary<string, object?> { ["@t"] = Sayi(e["cha_evrak_tip"]), ["@s"] = (string?)e["cha_evrakno_seri"], ["@n"] = Sayi(e["cha_evrakno_sira"]) };
                        var uid = o.Calistir("SELECT cha_Guid FROM CARI_HESAP_HAREKETLERI WHERE cha_evrak_tip = @t AND cha_evrakno_seri = @s AND cha_evrakno_sira = @n", p)[0].Satirlar.FirstOrDefault()?[0]
                                  ?? throw new InvalidOperationException("Silinecek evrak bulunamadı.");
                        p["@g"] = uid;
                        o.Calistir("""
                            DELETE FROM STOK_HAREKETLERI WHERE sth_fat_uid = @g;
                            DELETE FROM EBELGE_EVRAK_HAREKETLERI WHERE ebh_related_uid = @g;
                            DELETE FROM EVRAK_ACIKLAMALARI WHERE egk_dosyano = 51 AND egk_evr_tip = @t AND egk_evr_seri = @s AND egk_evr_sira = @n;
                            DELETE FROM CARI_HESAP_HAREKETLERI WHERE cha_Guid = @g
                            """, p);
                    }
                    break;
                default:
                    return Sonuc(404, "Bilinmeyen yöntem: " + uc);
            }
            o.Onayla();
            return Sonuc(200);
        }
        catch (Exception e) when (e is SqlHatasi or InvalidOperationException or FormatException)
        {
            return Sonuc(500, e.Message);
        }
    }

    /// <summary>Evrak sıra numarası verilen satırlar ve evrak açıklamaları (tahsilat, teklif, stok fişi).</summary>
    private static void Evraklar(Oturum o, JsonObject m, string tablo, string onEk, int dosya, Func<JsonObject, (JsonNode? Tip, string? Kolon)> evrakTipi)
    {
        foreach (var e in Dizi(m["evraklar"]))
        {
            var satirlar = Dizi(e["satirlar"]);
            if (satirlar.Count == 0) continue;
            var (tip, kolon) = evrakTipi(satirlar[0]);
            var seri = satirlar[0][onEk + "_evrakno_seri"];
            var sira = Convert.ToInt32(o.Calistir($"SELECT ISNULL(MAX({onEk}_evrakno_sira), 0) + 1 FROM {tablo} WHERE {onEk}_evrakno_seri = @s"
                + (kolon != null ? $" AND {kolon} = @t" : ""), new Dictionary<string, object?> { ["@s"] = Deger(seri), ["@t"] = Deger(tip) })[0].Satirlar[0][0], Inv);
            for (var i = 0; i < satirlar.Count; i++)
            {
                satirlar[i][onEk + "_evrakno_sira"] = sira;
                satirlar[i][onEk + "_satirno"] = i;
                Ekle(o, tablo, satirlar[i]);
            }
            foreach (var a in Dizi(e["evrak_aciklamalari"]))
                Ekle(o, "EVRAK_ACIKLAMALARI", new JsonObject
                {
                    ["egk_dosyano"] = dosya, ["egk_evr_tip"] = tip != null ? Sayi(tip) : 0, ["egk_evr_seri"] = seri?.DeepClone(),
                    ["egk_evr_sira"] = sira, ["egk_evracik1"] = a["aciklama"]?.DeepClone(),
                });
        }
    }

    private static List<JsonObject> Dizi(JsonNode? n) => n is JsonArray d ? d.OfType<JsonObject>().ToList() : [];

    private static decimal Sayi(JsonNode? n) => n == null ? 0 : decimal.Parse(n.GetValueKind() == JsonValueKind.String ? (string)n! : n.ToJsonString(), NumberStyles.Float, Inv);

    private static object? Deger(JsonNode? n) => n?.GetValueKind() switch
    {
        null or JsonValueKind.Null => null,
        JsonValueKind.String => (string)n!,
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        JsonValueKind.Number => Sayi(n),
        _ => n.ToJsonString(),
    };

    /// <summary>Satırı tabloya yazar: gövdedeki kolonlar, olmayanlar Mikro'nun varsayılanıyla; kayıt imzası API'den.</summary>
    private static void Ekle(Oturum o, string tablo, JsonObject alanlar)
    {
        var kolonlar = o.Calistir("SELECT name, system_type_id FROM sys.columns WHERE object_id = OBJECT_ID(@t) ORDER BY column_id",
            new Dictionary<string, object?> { ["@t"] = tablo })[0].Satirlar;
        var degerler = new Dictionary<string, object?>();
        foreach (var k in kolonlar)
        {
            var (ad, tip) = ((string)k[0]!, Convert.ToInt32(k[1], Inv));
            var gelen = alanlar.FirstOrDefault(a => a.Key.Equals(ad, StringComparison.OrdinalIgnoreCase)).Value;
            degerler["@p" + degerler.Count] = gelen != null ? Cevir(gelen, tip)
                : ad.EndsWith("_Guid", StringComparison.OrdinalIgnoreCase) ? Guid.NewGuid()
                : ad.EndsWith("_create_date", StringComparison.OrdinalIgnoreCase) || ad.EndsWith("_lastup_date", StringComparison.OrdinalIgnoreCase) ? DateTime.Now
                : tip switch { 231 or 239 or 99 or 167 or 175 or 35 => "", 61 or 58 or 40 => new DateTime(1899, 12, 30), 36 => Guid.Empty, _ => 0 };
        }
        o.Calistir($"INSERT INTO {tablo} ({string.Join(", ", kolonlar.Select(k => k[0]))}) VALUES ({string.Join(", ", degerler.Keys)})", degerler);
    }

    /// <summary>JSON değeri kolon tipine: tarihler "dd.MM.yyyy", sayılar metin olarak da gelebilir.</summary>
    private static object? Cevir(JsonNode n, int tip) => tip switch
    {
        61 or 58 or 40 => DateTime.ParseExact((string)n!, ["dd.MM.yyyy", "yyyy-MM-dd", "yyyy-MM-ddTHH:mm:ss", "yyyyMMdd"], Inv, DateTimeStyles.None),
        48 or 52 or 56 or 127 or 104 or 62 or 59 or 106 or 108 or 60 when n.GetValueKind() is JsonValueKind.String or JsonValueKind.Number => Sayi(n),
        _ => Deger(n),
    };

    public void Dispose() => _http.Dispose();
}

/*
 * Sends queries and document writes to the accounting system's desktop REST service as JSON POST
 * requests rather than connecting to its database. Every public operation builds its payload as
 * nested dictionaries and hands it to Cagir. Cagir wraps the payload with the credential object,
 * including a password hashed per calendar day, posts it synchronously and parses the reply. It
 * also turns every failure form, whether transport, non-JSON body or error flags inside the JSON,
 * into BaglantiHatasi. Oku also puts named parameters into the SQL as literals and flattens the
 * returned rows into Kayit objects through Alan and Deger. The one HttpClient belongs to the
 * instance and is released in Dispose.
 */
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BrataDor.Core;

namespace BrataDor.Adaptorler.Mikro;

/// <summary>
/// Mikro Desktop API kanalı — Mikro'nun kendi REST API'si. SQL yazılmaz, JSON gider. Mikro
/// uygulamasıyla birlikte gelen "Mikro Desktop API Service"in çalışıyor olması gerekir (varsayılan
/// http://localhost:8094).
///
///   - Kimlik POST gövdesinde: { "Mikro": { ApiKey, CalismaYili, FirmaKodu, KullaniciKodu, Sifre,
///     FirmaNo, SubeNo } }; Sifre her gün değişir: MD5(yyyy-MM-dd + " " + şifre), hex küçük harf.
///   - "SqlVeriOkuV2": SQL gövdede "SQLSorgu" olarak "Mikro"nun yanında; satırlar Data[].SQLResult1'den okunur.
///   - "Stok/CariKaydetV2": stoklar/cariler dizisi.
/// </summary>
internal sealed class MikroApiKanal : MikroKanal
{
    /// <summary>
    /// Invariant culture keeps dates, decimals and the year free of the machine's regional
    /// settings, so a decimal point never becomes a comma inside the JSON or the SQL text.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    private readonly Ayarlar _ayar;
    /// <summary>
    /// One client is reused for every call; the three-minute timeout surfaces in Cagir as a
    /// TaskCanceledException.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(3) };

    public MikroApiKanal(Ayarlar ayar) => _ayar = ayar;

    private string Taban => ((_ayar.MikroApiAdres.Trim() != "" ? _ayar.MikroApiAdres.Trim() : "http://localhost:8094").TrimEnd('/')) + "/Api/APIMethods/";
    /// <summary>
    /// Document dates are sent as day.month.year text, for example 05.03 followed by the four-digit
    /// year.
    /// </summary>
    private static string Tarih(DateTime t) => t.ToString("dd.MM.yyyy", Inv);

    /// <summary>
    /// A trivial SELECT makes a full round trip, so it checks the address, the credentials and the
    /// daily password together; any failure is thrown from Cagir.
    /// </summary>
    public override void Dene() => Oku("SELECT 1 AS n");

    public override List<Kayit> Oku(string sql, params (string Ad, object? Deger)[] p)
    {
        // All names are substituted in one pass, longer names tried first so that a short name
        // cannot replace the leading part of a longer one (e.g. @id inside @idx); the \b boundary
        // also keeps @id from matching @idx, and a value already put in is never searched again
        // (an e-mail such as a@idx.com stays as it is). Each value is turned into a SQL literal,
        // because the SQL travels as text inside the JSON body.
        if (p.Length > 0)              // parametreleri güvenli biçimde göm
        {
            // When a name is passed twice, DistinctBy keeps the first value. Each value is
            // converted once here, so the regex callback below is only a dictionary lookup.
            var literaller = p.DistinctBy(x => x.Ad).ToDictionary(x => x.Ad, x => Literal(x.Deger));
            // For names id and idx the pattern becomes @(idx|id)\b. Placeholders in the SQL with
            // no matching parameter are left untouched.
            sql = System.Text.RegularExpressions.Regex.Replace(sql, "@(" + string.Join("|", literaller.Keys.OrderByDescending(ad => ad.Length).Select(System.Text.RegularExpressions.Regex.Escape)) + @")\b", m => literaller[m.Groups[1].Value]);
        }

        // The SQL goes next to the credential object rather than inside it. When the reply wraps
        // its payload in a result array, the element searched here is result[0].
        var yanit = Cagir("SqlVeriOkuV2", new Dictionary<string, object?> { ["SQLSorgu"] = sql }, ustDuzey: true);
        var sonuc = new List<Kayit>();
        // A missing or non-array Data, or a block without SQLResult1, simply contributes no rows,
        // so an empty list is returned instead of an exception.
        if (Alan(yanit, "Data") is { ValueKind: JsonValueKind.Array } data)
            foreach (var sonuc1 in data.EnumerateArray())
                if (Alan(sonuc1, "SQLResult1") is { ValueKind: JsonValueKind.Array } satirlar)
                    foreach (var s in satirlar.EnumerateArray())
                    {
                        var k = new Kayit();
                        // For example, a reply row {"n":1} becomes a Kayit whose n holds decimal
                        // 1.
                        foreach (var alan in s.EnumerateObject()) k[alan.Name] = Deger(alan.Value);
                        sonuc.Add(k);
                    }
        return sonuc;
    }

    public override void CariAc(YeniCari y)
    {
        var cari = new Dictionary<string, object?>
        {
            ["cari_kod"] = y.Kod, ["cari_unvan1"] = y.Unvan, ["cari_vdaire_adi"] = y.VergiDairesi, ["cari_vdaire_no"] = y.VergiNo,
            ["cari_EMail"] = y.Email, ["cari_CepTel"] = y.CepTel,
            ["cari_doviz_cinsi1"] = 255, ["cari_doviz_cinsi2"] = 255, ["cari_doviz_cinsi3"] = 255, ["cari_KurHesapSekli"] = 1,
        };
        // The address array is sent only when at least one of the four address fields is
        // non-empty.
        if (y.Adres != "" || y.Il != "" || y.Ilce != "" || y.Tel != "")
            cari["adres"] = new[] { new Dictionary<string, object?> { ["adr_cadde"] = y.Adres, ["adr_il"] = y.Il, ["adr_ilce"] = y.Ilce, ["adr_ulke"] = "TÜRKİYE", ["adr_tel_no1"] = y.Tel } };
        Cagir("CariKaydetV2", new Dictionary<string, object?> { ["cariler"] = new[] { cari } });
    }

    public override void StokAc(YeniStok y)
    {
        // VAT rates are rounded to whole numbers with banker's rounding, so 7.5 becomes 8 and 8.5
        // also becomes 8. The single sale price is rounded to four decimals.
        var stok = new Dictionary<string, object?>
        {
            ["sto_kod"] = y.Kod, ["sto_isim"] = y.Ad, ["sto_birim1_ad"] = "Adet", ["sto_cins"] = 0, ["sto_doviz_cinsi"] = 0,
            ["sto_perakende_vergi"] = (int)Math.Round(y.KdvOrani), ["sto_toptan_vergi"] = (int)Math.Round(y.KdvOrani),
            ["sto_webe_gonderilecek_fl"] = 1,
            ["satis_fiyatlari"] = new[] { new Dictionary<string, object?> { ["sfiyat_birim_pntr"] = 1, ["sfiyat_deposirano"] = 0, ["sfiyat_doviz"] = 0, ["sfiyat_fiyati"] = Math.Round(y.Fiyat, 4), ["sfiyat_listesirano"] = 1, ["sfiyat_odemeplan"] = 0 } },
        };
        // The barcode array is omitted entirely when no barcode is given.
        if (y.Barkod != "") stok["barkodlar"] = new[] { new Dictionary<string, object?> { ["bar_kodu"] = y.Barkod, ["bar_birimpntr"] = 1, ["bar_barkodtipi"] = 0, ["bar_master"] = 1 } };
        Cagir("StokKaydetV2", new Dictionary<string, object?> { ["stoklar"] = new[] { stok } });
    }

    public override void FaturaYaz(FaturaBelgesi f)
    {
        // The date is formatted once. Every detail line then repeats the header's date, series,
        // order number, document number, current account and depot, the same depot serving as both
        // entry and exit.
        var tarih = Tarih(f.Tarih);
        var satirlar = f.Satirlar.Select(x => new Dictionary<string, object?>
        {
            ["sth_tarih"] = tarih, ["sth_tip"] = 1, ["sth_cins"] = 0, ["sth_normal_iade"] = 0, ["sth_evraktip"] = 4,
            ["sth_evrakno_seri"] = f.Seri, ["sth_evrakno_sira"] = f.Sira, ["sth_belge_no"] = f.BelgeNo,
            ["sth_stok_kod"] = x.StokKod, ["sth_cari_cinsi"] = 0, ["sth_cari_kodu"] = f.CariKod,
            ["sth_miktar"] = x.Miktar, ["sth_birim_pntr"] = 1, ["sth_tutar"] = x.Tutar,
            ["sth_vergi_pntr"] = x.KdvPntr, ["sth_vergi"] = x.Kdv,
            ["sth_giris_depo_no"] = f.Depo, ["sth_cikis_depo_no"] = f.Depo,
        }).ToList();
        var evrak = new Dictionary<string, object?>
        {
            ["cha_evrak_tip"] = 63, ["cha_evrakno_seri"] = f.Seri, ["cha_evrakno_sira"] = f.Sira, ["cha_belge_no"] = f.BelgeNo,
            ["cha_tip"] = 0, ["cha_cinsi"] = 6, ["cha_normal_Iade"] = 0, ["cha_tarihi"] = tarih,
            ["cha_kod"] = f.CariKod, ["cha_cari_cins"] = 0, ["cha_d_cins"] = 0, ["cha_d_kur"] = 1,
            ["cha_aciklama"] = Kirp(f.Aciklama, 254), ["cha_aratoplam"] = f.Net, ["cha_vade"] = 0,
            ["detay"] = satirlar, ["odemeler"] = Array.Empty<object>(),
        };
        // The payment list is sent as an empty array rather than left out.
        Cagir("FaturaKaydetV2", new Dictionary<string, object?> { ["evraklar"] = new[] { evrak } });
    }

    public override void TahsilatYaz(TahsilatBelgesi y)
    {
        // The amount is sent as invariant text, so 1234.5 travels as "1234.5". The due date is the
        // document date in year-month-day digits.
        var satir = new Dictionary<string, object?>
        {
            ["cha_evrak_tip"] = 2, ["cha_evrakno_seri"] = y.Seri, ["cha_belge_no"] = y.BelgeNo,
            ["cha_tip"] = 1, ["cha_cinsi"] = 0, ["cha_normal_Iade"] = 0,
            ["cha_tarihi"] = Tarih(y.Tarih), ["cha_kod"] = y.CariKod, ["cha_cari_cins"] = 0,
            ["cha_d_cins"] = 0, ["cha_d_kur"] = 1, ["cha_d_kurtar"] = "",
            ["cha_kasa_hizmet"] = 4, ["cha_kasa_hizkod"] = y.KasaKod,
            ["cha_meblag"] = y.Tutar.ToString(Inv),
            ["cha_aciklama"] = Kirp(y.Aciklama, 254), ["cha_vade"] = y.Tarih.ToString("yyyyMMdd", Inv),
        };
        Cagir("TahsilatTediyeKaydetV2", new Dictionary<string, object?> { ["evraklar"] = new[] { Evrak(y.Aciklama, new[] { satir }) } });
    }

    public override void TeklifYaz(TeklifBelgesi y)
    {
        var tarih = Tarih(y.Tarih);
        // The line's Tutar is sent as the gross price field.
        var satirlar = y.Satirlar.Select(x => new Dictionary<string, object?>
        {
            ["tkl_evrakno_seri"] = y.Seri, ["tkl_evrak_tarihi"] = tarih, ["tkl_baslangic_tarihi"] = tarih, ["tkl_cari_kod"] = y.CariKod,
            ["tkl_cari_tipi"] = 0, ["tkl_stok_kod"] = x.StokKod, ["tkl_miktar"] = x.Miktar, ["tkl_birim_pntr"] = 1, ["tkl_Brut_fiyat"] = x.Tutar,
            ["tkl_vergi_pntr"] = x.KdvPntr, ["tkl_harekettipi"] = 0, ["tkl_belge_no"] = y.BelgeNo, ["tkl_Aciklama"] = "",
        }).ToArray();
        Cagir("VerilenTeklifKaydetV2", new Dictionary<string, object?> { ["evraklar"] = new[] { Evrak(y.Aciklama, satirlar) } });
    }

    public override void StokFisiYaz(StokFisi y)
    {
        // Movement lines carry no amount and no current account. Tip, Cins and EvrakTip come from
        // the caller unchanged.
        var satir = new Dictionary<string, object?>
        {
            ["sth_tarih"] = Tarih(y.Tarih), ["sth_tip"] = y.Tip, ["sth_cins"] = y.Cins, ["sth_normal_iade"] = 0,
            ["sth_evraktip"] = y.EvrakTip, ["sth_evrakno_seri"] = y.Seri, ["sth_belge_no"] = y.BelgeNo,
            ["sth_stok_kod"] = y.StokKod, ["sth_miktar"] = y.Miktar, ["sth_birim_pntr"] = 1, ["sth_tutar"] = 0,
            ["sth_giris_depo_no"] = y.GirisDepo, ["sth_cikis_depo_no"] = y.CikisDepo, ["sth_cari_kodu"] = "", ["sth_cari_cinsi"] = 0,
            ["sth_vergi_pntr"] = y.KdvPntr, ["sth_vergisiz_fl"] = 0, ["sth_aciklama"] = Kirp(y.Aciklama, 100),
        };
        Cagir("DahiliStokHareketKaydetV2", new Dictionary<string, object?> { ["evraklar"] = new[] { Evrak(y.Aciklama, new[] { satir }) } });
    }

    /// <summary>
    /// The invoice to delete is identified by type, series and order number only.
    /// </summary>
    public override void FaturaSil(string seri, int sira, string guid) =>
        Cagir("AlimSatimEvragiSilV2", new Dictionary<string, object?>
        {
            ["evraklar"] = new[] { new Dictionary<string, object?> { ["cha_evrak_tip"] = "63", ["cha_evrakno_seri"] = seri, ["cha_evrakno_sira"] = sira } },
        });

    // Ortak evrak gövdesi: { satirlar:[...], evrak_aciklamalari:[...] } — açıklama boşsa açıklama dizisi eklenmez.
    private static Dictionary<string, object?> Evrak(string aciklama, object satirlar)
    {
        var evrak = new Dictionary<string, object?> { ["satirlar"] = satirlar };
        // A description made only of whitespace also counts as empty.
        if (aciklama.Trim() != "") evrak["evrak_aciklamalari"] = new[] { new Dictionary<string, object?> { ["aciklama"] = Kirp(aciklama, 100) } };
        return evrak;
    }

    // Sifre kuralı (belgeler): MD5(yyyy-MM-dd + " " + şifre), hex, küçük harf
    private string GunlukSifre()
    {
        // The password is recomputed on every call from the local date, so a long-running instance
        // picks up the new day's value without restarting.
        var ham = DateTime.Now.ToString("yyyy-MM-dd", Inv) + " " + _ayar.MikroSifre;
        return Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(ham))).ToLowerInvariant();
    }

    private JsonElement Cagir(string uc, Dictionary<string, object?> veri, bool ustDuzey = false)
    {
        // A blank working year defaults to the current calendar year.
        var yil = _ayar.MikroCalismaYili.Trim() != "" ? _ayar.MikroCalismaYili.Trim() : DateTime.Now.Year.ToString(Inv);
        var mikro = new Dictionary<string, object?>
        {
            ["ApiKey"] = _ayar.MikroApiAnahtari, ["CalismaYili"] = yil, ["FirmaKodu"] = _ayar.MikroFirmaKodu,
            ["KullaniciKodu"] = _ayar.MikroKullanici, ["Sifre"] = GunlukSifre(), ["FirmaNo"] = _ayar.MikroFirmaNo, ["SubeNo"] = _ayar.MikroSubeNo,
        };
        // ustDuzey: veri "Mikro" kimliğinin yanına, değilse "Mikro" nesnesinin içine yazılır.
        var govde = new Dictionary<string, object?> { ["Mikro"] = mikro };
        foreach (var (n, v) in veri) (ustDuzey ? govde : mikro)[n] = v;
        // Dictionaries serialise as JSON objects keyed by their entries, so the key spelling here
        // is exactly what the service receives.
        var json = JsonSerializer.Serialize(govde);

        using var istek = new HttpRequestMessage(HttpMethod.Post, Taban + uc)
        {
            Content = new StringContent(json, Encoding.UTF8, "application/json"),
        };
        HttpResponseMessage yanit;
        // Send blocks the calling thread. Connection failures and timeouts are both rethrown as
        // BaglantiHatasi; the first names the base address, the second names the endpoint.
        try { yanit = _http.Send(istek); }
        catch (HttpRequestException e) { throw new BaglantiHatasi($"Mikro API'ye ulaşılamadı ({Taban}). Mikro Desktop API servisinin çalıştığını kontrol edin. ({e.Message})"); }
        catch (TaskCanceledException) { throw new BaglantiHatasi($"Mikro API yanıt vermedi ({uc}, zaman aşımı)."); }

        using var _ = yanit;
        string ham;
        // The body is read whatever the HTTP status, because error details arrive in it.
        using (var akis = new StreamReader(yanit.Content.ReadAsStream(), Encoding.UTF8)) ham = akis.ReadToEnd();
        JsonElement kok;
        // Clone is required because disposing the JsonDocument frees the memory that RootElement
        // points into; without it the returned element would be unusable.
        try { using var doc = JsonDocument.Parse(ham); kok = doc.RootElement.Clone(); }
        catch (JsonException) { throw new BaglantiHatasi($"Mikro API beklenmeyen yanıt verdi ({uc}, HTTP {(int)yanit.StatusCode}): {Kirp(ham.Trim(), 200)}"); }

        // Mikro bazı hatalarda (el sıkışma, oturum) HTTP 400 dönüyor; mesaj gövdede result[0] içinde
        // (StatusCode/ErrorMessage/...) olabilir
        var sonuc = Alan(kok, "result") is { ValueKind: JsonValueKind.Array } dizi && dizi.GetArrayLength() > 0 ? dizi[0] : kok;
        // An embedded StatusCode overrides the HTTP one for the checks below. Any one of four
        // signals marks an error: HTTP failure, embedded code of 400 or more, IsError true, or
        // success false.
        var altDurum = Alan(sonuc, "StatusCode") is { ValueKind: JsonValueKind.Number } sc ? (HttpStatusCode)sc.GetInt32() : yanit.StatusCode;
        bool hata = !yanit.IsSuccessStatusCode || (int)altDurum >= 400
            || Alan(sonuc, "IsError") is { ValueKind: JsonValueKind.True } || Alan(sonuc, "success") is { ValueKind: JsonValueKind.False };
        if (hata)
        {
            // The first of the three message fields that exists wins, even when it is not a
            // string, in which case the message is empty.
            var mesaj = (Alan(sonuc, "ErrorMessage") ?? Alan(sonuc, "errorText") ?? Alan(sonuc, "Message")) is { ValueKind: JsonValueKind.String } s ? s.GetString() ?? "" : "";
            // With no usable message, the raw body is shown instead, trimmed and limited to 200
            // characters.
            if (mesaj == "") mesaj = Kirp(ham.Trim(), 200);
            // A 401 from either the transport or the embedded code gets the credentials-specific
            // message.
            if (yanit.StatusCode == HttpStatusCode.Unauthorized || altDurum == HttpStatusCode.Unauthorized)
                throw new BaglantiHatasi("Mikro API isteği reddetti (lisans, API anahtarı, kullanıcı ya da şifre): " + mesaj);
            throw new BaglantiHatasi($"Mikro API ({uc}): " + mesaj);
        }
        return sonuc;
    }

    // büyük-küçük harf duyarsız — belgeler Data/result/Name gibi alanları tutarsız büyük/küçük harfle anıyor.
    private static JsonElement? Alan(JsonElement e, string ad)
    {
        // Non-object elements such as arrays or null return null, so callers can chain lookups
        // without checking kinds. The first case-insensitive match wins.
        if (e.ValueKind != JsonValueKind.Object) return null;
        foreach (var p in e.EnumerateObject())
            if (string.Equals(p.Name, ad, StringComparison.OrdinalIgnoreCase)) return p.Value;
        return null;
    }

    /// <summary>
    /// Numbers become decimal when they fit, otherwise double. Arrays and objects are kept as their
    /// raw JSON text.
    /// </summary>
    private static object? Deger(JsonElement e) => e.ValueKind switch
    {
        JsonValueKind.String => e.GetString(),
        JsonValueKind.Number => e.TryGetDecimal(out var d) ? d : e.GetDouble(),
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        JsonValueKind.Null or JsonValueKind.Undefined => null,
        _ => e.GetRawText(),
    };

    /// <summary>
    /// Strings are doubled on quotes and marked as Unicode, so O'Brien becomes N'O''Brien'.
    /// Floating values pass through decimal, so 0.1 prints as 0.1. Any unlisted type falls back to
    /// a quoted string.
    /// </summary>
    private static string Literal(object? v) => v switch
    {
        null or DBNull => "NULL",
        string s => "N'" + s.Replace("'", "''") + "'",
        bool b => b ? "1" : "0",
        DateTime t => "'" + t.ToString("yyyyMMdd HH:mm:ss", Inv) + "'",
        Guid g => "'" + g + "'",
        int or long or short or byte => Convert.ToString(v, Inv)!,
        decimal or double or float => Convert.ToDecimal(v, Inv).ToString(Inv),
        _ => "N'" + (Convert.ToString(v, Inv) ?? "").Replace("'", "''") + "'",
    };

    /// <summary>
    /// The client is owned by this instance, so calling any method after Dispose fails.
    /// </summary>
    public override void Dispose() => _http.Dispose();
}

/*
 * Runs the synchronizer's private stages against in-process fakes. The fakes are a SQL engine
 * holding a Mikro company database, reached both through a fake Mikro API and a TDS server, plus a
 * fake store with its HTTP client. Theories run once per access path, "api" and "db". Adaptor must
 * be called before Kuyruk, because Kuyruk uses the stored _adaptor and _ayar. Jobs are pushed into
 * the store's queue, KuyruguIsle processes them, and assertions then read back both the store's
 * content and the database rows.
 */
using System.Reflection;
using System.Text.Json.Nodes;
using BrataDor.Adaptorler.Mikro;
using BrataDor.Core;
using Sahte;
using Xunit;

namespace BrataDor.Tests;

/// <summary>
/// Eşitleyicinin aşamaları Mikro'nun iki yolundan (Mikro API ve doğrudan veritabanı) ve mağaza
/// üzerinden, lisans kontrolünün arkasından.
/// </summary>
public sealed class MikroTestleri : Ortam
{
    /// <summary>
    /// The engine keeps its database files in the base class's temp folder; the API fake and the
    /// TDS server are both built on this one engine, so either path sees the same rows.
    /// </summary>
    private readonly SqlMotoru _motor;
    private readonly MikroApi _api;
    private readonly TdsSunucu _sql;
    private readonly Magaza _magaza = new("anahtar");
    private readonly MagazaApi _site;
    /// <summary>
    /// Replaced on every Adaptor call; stage calls in the tests pass whichever instance is current.
    /// </summary>
    private Ayarlar _ayar = new();
    /// <summary>
    /// Holds the last adapter built so the next Adaptor call and Dispose can release it.
    /// </summary>
    private MikroAdaptoru? _adaptor;

    public MikroTestleri()
    {
        _motor = new SqlMotoru(Klasor);
        _motor.Olustur("MikroDesktop_DENEME", "mikro");
        // Seeds two depots, a cash box, price list 1, and three stock cards with prices for A1 and
        // B2 only. It also adds a 10-unit entry of A1 into depot 1, which later shows as Merkez
        // stock 10.
        Sql("""
            INSERT INTO DEPOLAR VALUES (1, 'Merkez'), (2, 'Şube');
            INSERT INTO KASALAR (kas_kod, kas_tip) VALUES ('NAKIT', 0);
            INSERT INTO STOK_SATIS_FIYAT_LISTE_TANIMLARI VALUES (1, 'Satış', 1);
            INSERT INTO STOKLAR (sto_kod, sto_isim, sto_birim1_ad, sto_toptan_vergi, sto_pasif_fl) VALUES ('A1', 'Kalem', 'Adet', 4, 0), ('B2', 'Defter', 'Adet', 3, 0), ('KARGO', 'Kargo', 'Adet', 4, 0);
            INSERT INTO STOK_SATIS_FIYAT_LISTELERI (sfiyat_stokkod, sfiyat_listesirano, sfiyat_deposirano, sfiyat_birim_pntr, sfiyat_fiyati) VALUES ('A1', 1, 0, 1, 120), ('B2', 1, 0, 1, 50);
            INSERT INTO STOK_HAREKETLERI (sth_stok_kod, sth_tip, sth_miktar, sth_giris_depo_no, sth_cikis_depo_no) VALUES ('A1', 0, 10, 1, 0);
            """);
        _api = new MikroApi(_motor, "api-anahtar", "SRV", "1234");
        _sql = new TdsSunucu(_motor, "sa", "Deneme.123");
        _site = new MagazaApi(_magaza.Adres, "anahtar");
    }

    /// <summary>"api": Mikro Desktop API; "db": SQL Server'daki firma veritabanı.</summary>
    private MikroAdaptoru Adaptor(string yontem, string veritabani = "MikroDesktop_DENEME")
    {
        // Settings for both paths are filled at once and yontem picks the one the adapter uses;
        // the server is given as "host,port" so the TDS fake's port is reached.
        _ayar = new Ayarlar
        {
            Program = "mikro", MikroYontem = yontem, MikroApiAdres = _api.Adres, MikroApiAnahtari = "api-anahtar",
            MikroFirmaKodu = "DENEME", MikroKullanici = "SRV", MikroSifre = "1234", KargoStokKodu = "KARGO",
            Sunucu = "127.0.0.1," + _sql.Port, WindowsKimlik = false, Kullanici = "sa", Sifre = "Deneme.123", Veritabani = veritabani,
        };
        // Disposing the previous adapter first keeps only one adapter open when a test calls
        // Adaptor twice.
        _adaptor?.Dispose();
        return _adaptor = new MikroAdaptoru(_ayar);
    }

    /// <summary>
    /// Runs a batch on the company database and returns only the rows of its last result set.
    /// </summary>
    private List<object?[]> Sql(string sql) => _motor.Ac("MikroDesktop_DENEME").Calistir(sql).Last().Satirlar;

    private const string Musteri = """{"customer_id":7,"ad":"Ayşe","soyad":"Kaya","email":"ayse@ornek.com","telefon":"0532 111 22 33","adres":"Çarşı 1","il":"İzmir"}""";

    /// <summary>
    /// ref_id is id × 10, so each job's reference follows from its queue id.
    /// </summary>
    private static JsonObject Is(int id, string tip, string veri) =>
        new() { ["kuyruk_id"] = id, ["tip"] = tip, ["ref_id"] = id * 10, ["veri"] = JsonNode.Parse(veri) };

    /// <summary>
    /// Queues the jobs in the store and runs one KuyruguIsle pass with the current settings and
    /// adapter; the returned counts cover this pass only.
    /// </summary>
    private async Task<TurSonucu> Kuyruk(params JsonObject[] isler)
    {
        _magaza.KuyrugaEkle(new JsonArray(isler));
        var sonuc = new TurSonucu();
        await Asama("KuyruguIsle", _ayar, _adaptor!, _site, sonuc, CancellationToken.None);
        return sonuc;
    }

    [Theory, InlineData("api"), InlineData("db")]
    public async Task KuyruktakiIslerMikroyaYazilirVeSiteyeBildirilir(string yontem)
    {
        Adaptor(yontem);
        // The order's lines sum to 2 × 100 = 200; the coupon of -20 and the shipping of 30 drive
        // the price and total checks below.
        var siparis = Is(2, "siparis", $$"""{"siparis_no":1001,"tarih":"2026-12-01T10:00:00","musteri":{{Musteri}},"satirlar":[{"stok_kodu":"A1","ad":"Kalem","miktar":2,"birim_fiyat":100,"kdv_orani":20}],"toplamlar":[{"kod":"coupon","baslik":"Kupon","tutar":-20},{"kod":"shipping","baslik":"Kargo","tutar":30},{"kod":"total","baslik":"Toplam","tutar":246}]}""");
        var sonuc = await Kuyruk(
            Is(1, "cari", Musteri),
            siparis,
            Is(3, "tahsilat", $$"""{"hareket_id":55,"tarih":"2026-12-02T00:00:00","tutar":"150.00","odeme_sekli":"Havale","musteri":{{Musteri}}}"""),
            Is(4, "teklif", $$"""{"teklif_no":"T-9","tarih":"2026-12-03T00:00:00","iskonto_orani":10,"kdv_orani":20,"musteri":{{Musteri}},"satirlar":[{"stok_kodu":"B2","miktar":1,"birim_fiyat":50}]}"""),
            Is(5, "stok", """{"hareket_id":3,"tarih":"2026-12-04T00:00:00","stok_kodu":"A1","depo":"Merkez","onceki":5,"sonraki":8,"fark":3}"""),
            Is(6, "transfer", """{"transfer_id":4,"tarih":"2026-12-04T00:00:00","stok_kodu":"A1","kaynak_depo":"Merkez","hedef_depo":"Şube","miktar":2}"""),
            Is(7, "hediye", "{}"),
            Is(8, "siparis", $$"""{"siparis_no":1002,"musteri":{{Musteri}},"satirlar":[{"stok_kodu":"YOK","miktar":1,"birim_fiyat":5}]}"""));

        // Of eight jobs only job 8 fails, on the unknown stock code YOK; the skipped gift job
        // still counts as transferred.
        Assert.Equal((7, 1), (sonuc.Aktarilan, sonuc.Hatali));
        var site = _magaza.Icerik();
        // The store's queue is empty after the pass, failed job included.
        Assert.Empty(site["kuyruk"]!.AsArray());
        // Maps each queue id to the (status, external ref) pair the store received.
        var durumlar = site["sonuclar"]!.AsArray().ToDictionary(s => (int)s!["kuyruk_id"]!, s => ((string)s!["durum"]!, (string)s["harici_ref"]!));
        // Customer id 7 becomes account code WEB000007, zero-padded to six digits.
        Assert.Equal(("tamam", "WEB000007"), durumlar[1]);
        Assert.Equal(("tamam", "WEB-1001"), durumlar[2]);
        // An unknown job type is reported as "atla" with an empty reference.
        Assert.Equal(("atla", ""), durumlar[7]);
        Assert.Equal("hata", durumlar[8].Item1);

        // Cari bir kez açılır, sonraki işlerde e-postasıyla bulunur; adresi de yazılır.
        Assert.Equal(["WEB000007", "İzmir"], Sql("SELECT C.cari_kod, A.adr_il FROM CARI_HESAPLAR C JOIN CARI_HESAP_ADRESLERI A ON A.adr_cari_kod = C.cari_kod").Single());
        // Kupon fiyatlara yayılır (100 → 90), kargo satırı eklenir; fatura tutarı KDV dahil.
        Assert.Equal([180.0, 30.0], Sql("SELECT sth_tutar FROM STOK_HAREKETLERI WHERE sth_evraktip = 4 ORDER BY sth_satirno").Select(s => s[0]));
        // The order's account row carries (180 + 30) × 1.2 = 252, computed from the lines rather
        // than from the site's 246 total.
        Assert.Equal(252.0, Sql("SELECT cha_meblag FROM CARI_HESAP_HAREKETLERI WHERE cha_evrak_tip = 63 AND cha_evrakno_sira = 1001").Single()[0]);
        // The collection is posted to the NAKIT cash box, and its document number is WEBT plus the
        // movement id 55.
        Assert.Equal([150.0, "NAKIT"], Sql("SELECT cha_meblag, cha_kasa_hizkod FROM CARI_HESAP_HAREKETLERI WHERE cha_evrak_tip = 2 AND cha_belge_no = 'WEBT55'").Single());
        // The offer price of 50 less the 10% discount gives 45; T-9 becomes WEBT9.
        Assert.Equal([45.0, "WEBT9"], Sql("SELECT tkl_Brut_fiyat, tkl_belge_no FROM VERILEN_TEKLIFLER").Single());
        // The stock adjustment with fark 3 enters 3 units into depot 1 (Merkez), numbered WEBSD
        // plus the movement id.
        Assert.Equal([3.0, (byte)0, 1], Sql("SELECT sth_miktar, sth_tip, sth_giris_depo_no FROM STOK_HAREKETLERI WHERE sth_belge_no = 'WEBSD3'").Single());
        // The transfer of 2 units is a single row, leaving depot 1 and entering depot 2.
        Assert.Equal([2.0, 2, 1], Sql("SELECT sth_miktar, sth_giris_depo_no, sth_cikis_depo_no FROM STOK_HAREKETLERI WHERE sth_belge_no = 'WEBTR4'").Single());
        // Tahsilat, teklif ve stok fişlerinin açıklamaları; veritabanı yolunda faturanın e-belge satırı.
        Assert.Equal([16, 16, 51, 100], Sql("SELECT egk_dosyano FROM EVRAK_ACIKLAMALARI ORDER BY egk_dosyano").Select(s => Convert.ToInt32(s[0])));
        // Only the database path writes the invoice's e-document movement row.
        Assert.Equal(yontem == "db" ? 1L : 0L, Sql("SELECT COUNT(*) FROM EBELGE_EVRAK_HAREKETLERI").Single()[0]);

        // Site aynı işleri yeniden gönderse de belgeler ikinci kez yazılmaz.
        var tekrar = (JsonObject)siparis.DeepClone();
        // Same payload under a new queue id, as when the site resends a job.
        tekrar["kuyruk_id"] = 9;
        await Kuyruk(tekrar, Is(10, "stok", """{"hareket_id":3,"stok_kodu":"A1","depo":"Merkez","fark":3}"""));
        // 3 is the invoice's A1 and KARGO rows plus the one WEBSD3 row, so neither resent job
        // added rows.
        Assert.Equal(3L, Sql("SELECT COUNT(*) FROM STOK_HAREKETLERI WHERE sth_belge_no IN ('WEB1001', 'WEBSD3')").Single()[0]);

        // Faturası kesilen siparişin e-belge PDF'i siteye bir kez yüklenir.
        var pdfli = DispatchProxy.Create<IMuhasebeAdaptoru, PdfAdaptoru>();
        // The first pass uploads the one PDF the proxy returns, and the store keeps it under
        // WEB-1001.
        Assert.Equal(1, await Asama("FaturaPdfleriniGonder", pdfli, _site, CancellationToken.None));
        Assert.Equal("EFA2026000001", (string?)_magaza.Icerik()["pdfler"]!["WEB-1001"]!["ebelge_no"]);
        // The second pass sends nothing, so an uploaded PDF is not sent again.
        Assert.Equal(0, await Asama("FaturaPdfleriniGonder", pdfli, _site, CancellationToken.None));
    }

    /// <summary>Yalnız WEB-1001 faturasının e-belgesi olan muhasebe programı.</summary>
    public class PdfAdaptoru : DispatchProxy
    {
        /// <summary>
        /// Answers every interface call: a document comes back only for FaturaPdf with WEB-1001,
        /// and all other calls return null.
        /// </summary>
        protected override object? Invoke(MethodInfo? yontem, object?[]? a) =>
            yontem!.Name == "FaturaPdf" && (string)a![0]! == "WEB-1001" ? new EBelgePdf("EFA2026000001", null, [37, 80, 68, 70]) : null;
    }

    [Theory, InlineData("api"), InlineData("db")]
    public async Task IptalFaturayiSiler_EBelgeOlarakGonderilmisseReddeder(string yontem)
    {
        Adaptor(yontem);
        var satir = """ "tarih":"2026-12-05T00:00:00","satirlar":[{"stok_kodu":"A1","miktar":1,"birim_fiyat":10}]""";
        // Two identical orders, 1 and 2, are invoiced first.
        await Kuyruk(Is(1, "siparis", $$"""{"siparis_no":1,"musteri":{{Musteri}},{{satir}}}"""), Is(2, "siparis", $$"""{"siparis_no":2,"musteri":{{Musteri}},{{satir}}}"""));
        // Marks invoice 2 as sent as an e-document by linking its Guid in E_FATURA_DETAYLARI.
        Sql("INSERT INTO E_FATURA_DETAYLARI (efd_fat_uid) SELECT cha_Guid FROM CARI_HESAP_HAREKETLERI WHERE cha_evrak_tip = 63 AND cha_evrakno_sira = 2");

        // Cancelling order 1 must succeed and cancelling order 2 must be refused.
        var sonuc = await Kuyruk(Is(3, "iptal", """{"siparis_no":1,"fatura_no":"WEB-1"}"""), Is(4, "iptal", """{"siparis_no":2,"fatura_no":"WEB-2"}"""));

        Assert.Equal(1, sonuc.Hatali);
        Assert.Contains("e-belge olarak gönderilmiş", (string?)_magaza.Icerik()["sonuclar"]!.AsArray().Single(s => (int)s!["kuyruk_id"]! == 4)!["hata"]);
        // Only order 2's invoice and stock rows remain, so cancel 1 removed both kinds and the
        // refused cancel removed neither.
        Assert.Equal([2], Sql("SELECT cha_evrakno_sira FROM CARI_HESAP_HAREKETLERI WHERE cha_evrak_tip = 63").Select(s => s[0]));
        Assert.Equal(["WEB2"], Sql("SELECT sth_belge_no FROM STOK_HAREKETLERI WHERE sth_evraktip = 4").Select(s => s[0]));
    }

    [Theory, InlineData("api"), InlineData("db")]
    public async Task StoklarVeBakiyelerBirKezSonraYalnizDegisinceGonderilir(string yontem)
    {
        var adaptor = Adaptor(yontem);
        // These rows give C1 100 − 30.5; the tip 1 row is subtracted, as the final 59.5 shows.
        Sql("INSERT INTO CARI_HESAP_HAREKETLERI (cha_kod, cha_tip, cha_meblag) VALUES ('C1', 0, 100), ('C1', 1, 30.5)");
        // The same summary object is passed to every stage below, and it is what later passes
        // compare against to send only changes.
        var ozet = await Ozetler();

        // A1 and B2 are sent; KARGO, the shipping stock code, is left out.
        Assert.Equal(2, await Asama("StoklariGonder", _ayar, adaptor, _site, ozet, CancellationToken.None));
        Assert.Equal(1, await Asama("BakiyeleriGonder", adaptor, _site, ozet, CancellationToken.None));
        // With nothing changed, the second pass sends nothing.
        Assert.Equal(0, await Asama("StoklariGonder", _ayar, adaptor, _site, ozet, CancellationToken.None));
        Assert.Equal(0, await Asama("BakiyeleriGonder", adaptor, _site, ozet, CancellationToken.None));

        // One price change for B2 and one new row for C1, so each stage sends exactly one item.
        Sql("UPDATE STOK_SATIS_FIYAT_LISTELERI SET sfiyat_fiyati = 55 WHERE sfiyat_stokkod = 'B2'; INSERT INTO CARI_HESAP_HAREKETLERI (cha_kod, cha_tip, cha_meblag) VALUES ('C1', 1, 10)");
        Assert.Equal(1, await Asama("StoklariGonder", _ayar, adaptor, _site, ozet, CancellationToken.None));
        Assert.Equal(1, await Asama("BakiyeleriGonder", adaptor, _site, ozet, CancellationToken.None));

        var site = _magaza.Icerik();
        // 100 − 30.5 − 10 = 59.5.
        Assert.Equal(59.5m, (decimal)site["bakiyeler"]!["C1"]!);
        // Liste 1 KDV dahil: 120, %20 KDV'den arındırılıp 100 gönderilir.
        var a1 = site["stoklar"]!["A1"]!;
        // Merkez 10 comes from the seeded entry movement.
        Assert.Equal((100m, 20m, 10m), ((decimal)a1["fiyat"]!, (decimal)a1["kdv"]!, (decimal)a1["depolar"]!["Merkez"]!));
        Assert.Null(site["stoklar"]!["KARGO"]);
    }

    [Theory, InlineData("api"), InlineData("db")]
    public async Task CarilerBayiOlarakAktarilirVeKonumKaydedilir(string yontem)
    {
        var adaptor = Adaptor(yontem);
        // C2's creation time is later than C1's, so C2 sets the saved position.
        Sql("""
            INSERT INTO CARI_HESAPLAR (cari_kod, cari_unvan1, cari_EMail, cari_create_date, cari_fatura_adres_no) VALUES ('C1', 'Kaya Ltd', 'a@b.c', '2026-01-01 10:00:00.250', 1), ('C2', 'Ece Öz', '', '2026-01-02 10:00:00.000', 1);
            INSERT INTO CARI_HESAP_ADRESLERI (adr_cari_kod, adr_adres_no, adr_il) VALUES ('C1', 1, 'Bursa');
            """);

        Assert.Equal(2, await Asama("CarileriAktar", _ayar, adaptor, _site, CancellationToken.None));
        // The second run reads nothing new, because the saved position is past both accounts.
        Assert.Equal(0, await Asama("CarileriAktar", _ayar, adaptor, _site, CancellationToken.None));

        var bayi = _magaza.Icerik()["bayiler"]!["C1"]!;
        // The city comes from the address row matched through cari_fatura_adres_no 1.
        Assert.Equal(("Kaya Ltd", "Bursa"), ((string)bayi["unvan"]!, (string)bayi["il"]!));
        // Konum: 2000'den beri geçen milisaniye; sonraki tur yalnız daha yeni carileri okur.
        Assert.Equal((new DateTime(2026, 1, 2, 10, 0, 0) - new DateTime(2000, 1, 1)).Ticks / TimeSpan.TicksPerMillisecond, Ayarlar.Oku().SonAktarilanCariNo);
    }

    [Fact]
    public async Task SirasizGelenCarilerdeKonumGeriGitmez()
    {
        _ayar = new Ayarlar();
        // The proxy returns 201 accounts, numbered from 201 down to 1.
        var adaptor = DispatchProxy.Create<IMuhasebeAdaptoru, SirasizCariAdaptoru>();

        // All 201 are sent, and the saved position is the largest number, 201, not 1, the last one
        // seen.
        Assert.Equal(201, await Asama("CarileriAktar", _ayar, adaptor, _site, CancellationToken.None));
        Assert.Equal(201L, Ayarlar.Oku().SonAktarilanCariNo);
    }

    /// <summary>Carilerini numaraları büyükten küçüğe veren muhasebe programı.</summary>
    public class SirasizCariAdaptoru : DispatchProxy
    {
        protected override object? Invoke(MethodInfo? yontem, object?[]? a) =>
            Enumerable.Range(1, 201).Reverse().Select(n => new MuhasebeCarisi { No = n, Kod = "C" + n }).ToList();
    }

    [Fact]
    public async Task YanlisSifreYaDaAnahtarKullanicininAnlayacagiHataVerir()
    {
        Adaptor("api");
        _ayar.MikroSifre = "yanlis";
        // With the wrong Mikro password, the API path reports a rejected request.
        Assert.StartsWith("Mikro API isteği reddetti", Assert.Throws<BaglantiHatasi>(() => new MikroAdaptoru(_ayar).Dene()).Message);
        Adaptor("db");
        _ayar.Sifre = "yanlis";
        // With the wrong SQL password, the database path gives the login message.
        Assert.Equal("Veritabanı kullanıcı adı veya şifresi hatalı.", Assert.Throws<BaglantiHatasi>(() => new MikroAdaptoru(_ayar).Dene()).Message);

        // A store client with the wrong key fails on its first call.
        using var site = new MagazaApi(_magaza.Adres, "yanlis");
        var magaza = await Assert.ThrowsAsync<BaglantiHatasi>(() => site.Durum());
        Assert.StartsWith("Mağaza bağlantı anahtarı geçersiz", magaza.Message);
    }

    [Fact]
    public void YalnizMikroFirmaVeritabanlariListelenirVeKabulEdilir()
    {
        // Adds a Wolvox-type database to the same server.
        _motor.Olustur("WOLVOX8_001_2026_WOLVOX", "wolvox");
        Adaptor("db").Dene();

        // Only the Mikro company database is listed; the Wolvox one is filtered out.
        Assert.Equal(["MikroDesktop_DENEME"], new MikroTanimi().Veritabanlari(_ayar));
        // Choosing the Wolvox database is refused by Dene.
        Assert.Equal("Seçilen veritabanı bir Mikro firma veritabanı değil.",
            Assert.Throws<BaglantiHatasi>(() => Adaptor("db", "WOLVOX8_001_2026_WOLVOX").Dene()).Message);
    }

    public override void Dispose()
    {
        // The adapter is released first, then the fakes it connects to; base then deletes the
        // folder.
        _adaptor?.Dispose();
        _sql.Dispose();
        _site.Dispose();
        _api.Dispose();
        _magaza.Dispose();
        base.Dispose();
    }
}

/*
 * Drives the Wolvox adapter and the synchronizer stages against a fake SQL engine reached through
 * a TDS server. It seeds one yearly company database with depots, cash boxes, stock cards, prices,
 * and stock and account movements. Kuyruk queues jobs in the fake store, runs KuyruguIsle with a
 * fresh adapter, and returns every result the store holds so far, which is why tests offset queue
 * ids between runs and filter on them. Sql flattens query results into one string so a whole table
 * can be compared in a single assertion. Running the same jobs twice checks that records already
 * written are found, not written again.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using BrataDor.Adaptorler.Wolvox;
using BrataDor.Core;
using Sahte;
using Xunit;

namespace BrataDor.Tests;

/// <summary>Wolvox adaptörü SQL Server yerine geçen sunucu üzerinden: kuyruk işleri, stok ve bakiye okuma, yıllık veritabanları.</summary>
public sealed class WolvoxTestleri : Ortam
{
    /// <summary>
    /// A firm-001 yearly database name; the yearly-database test depends on this name pattern.
    /// </summary>
    private const string Vt = "WOLVOX8_001_2025_WOLVOX";
    private readonly SqlMotoru _motor;
    private readonly TdsSunucu _sql;
    private readonly Magaza _magaza = new("anahtar");
    private readonly MagazaApi _site;
    private readonly Ayarlar _ayar;

    public WolvoxTestleri()
    {
        _motor = new SqlMotoru(Klasor);
        _motor.Olustur(Vt, "wolvox");
        // Several rows are set to be ignored: depot Eski is inactive, stock P9 is inactive, and
        // STOKHR row 4 and CARIHR row 3 are marked deleted. That leaves A1 at Merkez 10 − 3 = 7
        // and Şube 5, and a balance of 500 − 120.25 = 379.75.
        Sql("""
            INSERT INTO DEPO VALUES (1, 'Merkez', 1), (2, 'Şube', 1), (3, 'Eski', 0);
            INSERT INTO KASA VALUES (1, 'BANKA', 1), (2, 'MERKEZ KASA', 1);
            INSERT INTO STOK (BLKODU, STOKKODU, STOK_ADI, BARKODU, BIRIMI, KDV_ORANI, AKTIF, WEBDE_GORUNSUN) VALUES
                (1, 'A1', 'Kalem', '8690001', 'ADET', 20, 1, 1), (2, 'B2', 'Defter', '', 'ADET', 10, 1, 0),
                (3, 'KARGO', 'Kargo', '', 'ADET', 20, 1, 0), (4, 'P9', 'Pasif', '', 'ADET', 20, 0, 1);
            INSERT INTO STOK_FIYAT (BLKODU, BLSTKODU, FIYATI, ALIS_SATIS, FIYAT_NO) VALUES (1, 1, 100, 2, 1), (2, 1, 80, 1, 1), (3, 1, 120, 2, 2), (4, 2, 50, 2, 1);
            INSERT INTO STOKHR (BLKODU, BLSTKODU, TARIHI, DEPO_ADI, KPB_GMIK, KPB_CMIK, SILINDI) VALUES (1, 1, '2025-01-01', 'Merkez', 10, 0, 0),
                (2, 1, '2025-01-02', 'Merkez', 0, 3, 0), (3, 1, '2025-01-02', 'Şube', 5, 0, 0), (4, 1, '2025-01-03', 'Merkez', 100, 0, 1), (5, 1, '2025-01-03', 'Eski', 7, 0, 0);
            INSERT INTO CARI (BLKODU, CARIKODU, TICARI_UNVANI, E_MAIL) VALUES (1, '120.001', 'Mevcut Ltd', 'mevcut@ornek.com');
            INSERT INTO CARIHR (BLKODU, BLCRKODU, ISLEM_TURU, KPB_BTUT, KPB_ATUT, SILINDI) VALUES (1, 1, 9, 500, 0, 0), (2, 1, 3, 0, 120.25, 0), (3, 1, 9, 1000, 0, 1);
            """);
        _sql = new TdsSunucu(_motor, "sa", "Deneme.123");
        _site = new MagazaApi(_magaza.Adres, "anahtar");
        // TahsilatKasasi is lower-case while the cash box is named MERKEZ KASA; the collection
        // assertions show the match ignores case.
        _ayar = new Ayarlar
        {
            Program = "wolvox", Sunucu = "127.0.0.1," + _sql.Port, WindowsKimlik = false, Kullanici = "sa", Veritabani = Vt,
            FaturaSeri = "WEB", KargoStokKodu = "KARGO", TahsilatKasasi = "merkez kasa", VarsayilanDepo = "Merkez",
        };
        _ayar.Sifre = "Deneme.123";
    }

    /// <summary>Sorguların satırları "a|b;c|d" biçiminde.</summary>
    private string Sql(string sql)
    {
        // Result sets without columns, such as those of INSERT or UPDATE, are dropped. Rows join
        // with ";" and values with "|", using the invariant culture so decimals use a dot, as in
        // "100|Merkez;80|Şube".
        using var o = _motor.Ac(Vt);
        return string.Join(";", o.Calistir(sql).Where(r => r.Kolonlar != null).SelectMany(r => r.Satirlar).Select(s => string.Join("|", s.Select(v => Convert.ToString(v, CultureInfo.InvariantCulture)))));
    }

    private const string Musteri = """{"customer_id":7,"ad":"Ayşe","soyad":"Kaya","email":"ayse@ornek.com","telefon":"0532 111 22 33","il":"İzmir"}""";

    /// <summary>
    /// ref_id here equals the queue id.
    /// </summary>
    private static JsonObject Is(int id, string tip, string veri) =>
        new() { ["kuyruk_id"] = id, ["tip"] = tip, ["ref_id"] = id, ["veri"] = JsonNode.Parse(veri) };

    /// <summary>İşleri kuyruğa koyup KuyruguIsle aşamasını çalıştırır; sitenin aldığı sonuçlar (durum, harici ref).</summary>
    private async Task<Dictionary<int, string>> Kuyruk(params JsonObject[] isler)
    {
        _magaza.KuyrugaEkle(new JsonArray(isler));
        // A new adapter is built on every pass, so nothing held inside an adapter carries over
        // between passes.
        await Asama("KuyruguIsle", _ayar, new WolvoxAdaptoru(_ayar), _site, new TurSonucu(), CancellationToken.None);
        // Each value is the status, a space, then the external ref and any error text. Results
        // from earlier passes are included too.
        return _magaza.Icerik()["sonuclar"]!.AsArray()
            .ToDictionary(s => (int)s!["kuyruk_id"]!, s => (string)s!["durum"]! + " " + (string?)s["harici_ref"] + (string?)s["hata"]);
    }

    /// <summary>
    /// The lines sum to 200, with a coupon of -20, shipping of 30 and delivery depot Şube.
    /// </summary>
    private const string Siparis = $$"""{"siparis_no":1001,"tarih":"2025-06-01T10:00:00","teslim_depo":"Şube","musteri":{{Musteri}},"satirlar":[{"stok_kodu":"A1","miktar":2,"birim_fiyat":100,"kdv_orani":20}],"toplamlar":[{"kod":"coupon","baslik":"Kupon","tutar":-20},{"kod":"shipping","baslik":"Kargo","tutar":30},{"kod":"total","baslik":"Toplam","tutar":252}]}""";

    [Fact]
    public async Task CariSiparisTahsilatVeTeklifWolvoxaBirKezYazilir()
    {
        // b offsets the queue ids, so the second pass has new ids but identical payloads.
        JsonObject[] isler(int b) =>
        [
            Is(b + 1, "cari", Musteri),
            Is(b + 2, "siparis", Siparis),
            Is(b + 3, "tahsilat", $$"""{"hareket_id":55,"tarih":"2025-06-02T00:00:00","tutar":"150.00","odeme_sekli":"Havale","musteri":{{Musteri}}}"""),
            Is(b + 4, "teklif", $$"""{"teklif_no":"T-9","tarih":"2025-06-03T00:00:00","iskonto_orani":10,"kdv_orani":20,"musteri":{{Musteri}},"satirlar":[{"stok_kodu":"B2","miktar":1,"birim_fiyat":50}]}"""),
        ];
        var ilk = await Kuyruk(isler(0));
        var ikinci = await Kuyruk(isler(10));

        // The refs are the padded customer id, the order number, WEBT plus collection id 55, and
        // WEBT plus the offer number.
        Assert.Equal(["tamam WEB000007", "tamam WEB-1001", "tamam WEBT55", "tamam WEBT9"], ilk.OrderBy(x => x.Key).Select(x => x.Value));
        // The second pass returns the same refs, so the existing records were found and reused.
        Assert.Equal(ilk.Values, ikinci.Where(x => x.Key > 10).OrderBy(x => x.Key).Select(x => x.Value));
        // Only one account was added, as BLKODU 2 after the seeded 1.
        Assert.Equal("2|WEB000007|Ayşe Kaya|0532 111 22 33", Sql("SELECT BLKODU, CARIKODU, TICARI_UNVANI, CEP_TEL FROM CARI WHERE BLKODU > 1"));
        // Kupon (-20 / 200) fiyatlara 0,9 ile yayılır; kargo KARGO kartına satır olur.
        Assert.Equal("WEB-1001|WEB|2|1|0|210|42|252", Sql("SELECT FATURA_NO, FATURA_SERI, BLCRKODU, FATURA_DURUMU, KDV_DURUMU, TOPLAM_ARA_KPB, TOPLAM_KDV_KPB, TOPLAM_GENEL_KPB FROM FATURA"));
        // 2 × 90 = 180 plus 36 VAT gives 216; shipping 30 plus 6 gives 36. Both lines use Şube,
        // the order's delivery depot.
        Assert.Equal("1|A1|2|90|180|36|216|Şube;1|KARGO|1|30|30|6|36|Şube",
            Sql("SELECT BLFTKODU, STOKKODU, MIKTARI, KPB_FIYATI, KPB_TOPLAM_TUTAR, KDV_TUTARI, KPB_KDVLI_TUTAR, DEPO_ADI FROM FATURAHR ORDER BY SIRA_NO"));
        // Stock exit rows for A1 and KARGO, tagged with the invoice number and the integration
        // name.
        Assert.Equal("1|0|2|Şube|WEB-1001|BrataDor;3|0|1|Şube|WEB-1001|BrataDor",
            Sql("SELECT BLSTKODU, TUTAR_TURU, KPB_CMIK, DEPO_ADI, EVRAK_NO, ENTEGRASYON FROM STOKHR WHERE BLKODU > 5"));
        // The invoice posts 252 on one side and the collection 150 on the other, with the cash box
        // name as it is stored.
        Assert.Equal("2|9|WEB-1001|252|0|;2|3|WEBT55|0|150|MERKEZ KASA",
            Sql("SELECT BLCRKODU, ISLEM_TURU, EVRAK_NO, KPB_BTUT, KPB_ATUT, KASA_ADI FROM CARIHR WHERE BLKODU > 3 ORDER BY BLKODU"));
        Assert.Equal("MERKEZ KASA|WEBT55|150", Sql("SELECT KASA_ADI, EVRAK_NO, KPB_GLTUT FROM KASAHR"));
        // For the offer, 50 less 10% is 45, and adding 20% VAT gives 54.
        Assert.Equal("1|WEBT9|2|54;1|B2|45|20|54", Sql("SELECT BLKODU, TEKLIF_NO, BLCRKODU, TOPLAM_GENEL_KPB FROM TEKLIF; SELECT BLTKKODU, STOKKODU, KPB_FIYATI, KDV_ORANI, KPB_KDVLI_TUTAR FROM TEKLIFHR"));
    }

    [Fact]
    public async Task IptalStokDuzeltmesiVeTransferWolvoxaBirKezYazilir()
    {
        // An invoiced order for the cancel jobs to target.
        await Kuyruk(Is(1, "siparis", Siparis));
        // "WEB-01001" still matches invoice WEB-1001; order 77 has no invoice number.
        JsonObject[] isler(int b) =>
        [
            Is(b + 1, "iptal", """{"siparis_no":1001,"fatura_no":"WEB-01001"}"""),
            Is(b + 2, "iptal", """{"siparis_no":77,"fatura_no":""}"""),
            Is(b + 3, "stok", """{"hareket_id":3,"stok_kodu":"A1","depo":"merkez","onceki":7,"sonraki":10,"fark":3}"""),
            Is(b + 4, "stok", """{"hareket_id":4,"barkod":"8690001","depo":"Şube","onceki":5,"sonraki":4,"fark":-1}"""),
            Is(b + 5, "transfer", """{"transfer_id":8,"stok_kodu":"A1","kaynak_depo":"Merkez","hedef_depo":"Şube","miktar":4}"""),
        ];
        var ilk = await Kuyruk(isler(10));
        var ikinci = await Kuyruk(isler(20));

        // The cancel without an invoice still succeeds, with an empty ref.
        Assert.Equal(["tamam WEB-1001", "tamam ", "tamam WEBSD3", "tamam WEBSD4", "tamam WEBTR8"], ilk.Where(x => x.Key > 10).OrderBy(x => x.Key).Select(x => x.Value));
        Assert.Equal(ilk.Where(x => x.Key > 10).Select(x => x.Value), ikinci.Where(x => x.Key > 20).OrderBy(x => x.Key).Select(x => x.Value));
        // The invoice is marked deleted and cancelled rather than removed.
        Assert.Equal("1|1", Sql("SELECT SILINDI, IPTAL FROM FATURA"));
        Assert.Equal("1", Sql("SELECT SILINDI FROM CARIHR WHERE EVRAK_NO = 'WEB-1001'"));
        // Both of the invoice's stock rows are marked deleted; the adjustments and the transfer's
        // two rows stay.
        Assert.Equal("WEB-1001|1;WEB-1001|1;WEBSD3|0;WEBSD4|0;WEBTR8|0;WEBTR8|0", Sql("SELECT EVRAK_NO, SILINDI FROM STOKHR WHERE BLKODU > 5 ORDER BY BLKODU"));
        // "merkez" matches Merkez and barcode 8690001 resolves to A1. +3 becomes an entry and −1
        // an exit, and the transfer writes 4 out of Merkez and 4 into Şube.
        Assert.Equal("Merkez|1|3|0;Şube|0|0|1;Merkez|0|0|4;Şube|1|4|0",
            Sql("SELECT DEPO_ADI, TUTAR_TURU, KPB_GMIK, KPB_CMIK FROM STOKHR WHERE EVRAK_NO LIKE 'WEBSD%' OR EVRAK_NO LIKE 'WEBTR%' ORDER BY BLKODU"));
        var a1 = new WolvoxAdaptoru(_ayar).Stoklar(false).Single(s => s.Kod == "A1");
        // Merkez is 7 + 3 − 4 = 6 and Şube is 5 − 1 + 4 = 8; the cancelled sale's 2 units no
        // longer count.
        Assert.Equal((6m, 8m), (a1.Depolar["Merkez"], a1.Depolar["Şube"]));
    }

    [Fact]
    public void StoklarVeBakiyelerOkunur()
    {
        var adaptor = new WolvoxAdaptoru(_ayar);
        var stoklar = adaptor.Stoklar(false).ToDictionary(s => s.Kod);
        // P9 is inactive, so only three cards are read.
        Assert.Equal(["A1", "B2", "KARGO"], stoklar.Keys.Order());
        var a1 = stoklar["A1"];
        // The price of 100 comes from A1's row with ALIS_SATIS 2 and FIYAT_NO 1, not from the 80
        // or 120 rows.
        Assert.Equal(("Kalem", "8690001", "ADET", 20m, (decimal?)100m), (a1.Ad, a1.Barkod, a1.Birim, a1.Kdv, a1.Fiyat));
        // Eski's 7 units drop out with the inactive depot, and the deleted 100 is ignored.
        Assert.Equal("Merkez=7;Şube=5", string.Join(";", a1.Depolar.OrderBy(d => d.Key).Select(d => $"{d.Key}={d.Value}")));
        // KARGO has no price rows, so its price is null.
        Assert.Null(stoklar["KARGO"].Fiyat);
        // Only A1 is both active and marked WEBDE_GORUNSUN.
        Assert.Equal(["A1"], adaptor.Stoklar(true).Select(s => s.Kod));
        // 500 − 120.25; the deleted 1000 row is left out.
        Assert.Equal(379.75m, Assert.Single(adaptor.Bakiyeler()).Value);
    }

    [Fact]
    public async Task SatisKurallariVeHatalar()
    {
        // A shipping code that has no stock card.
        _ayar.KargoStokKodu = "YOKKARGO";
        var sonuc = await Kuyruk(
            // Pazaryeri fiyatı KDV dahil (120 → 100); kargo kartı yoksa tutar açıklamaya yazılır.
            Is(1, "siparis", """{"siparis_no":5,"pazaryeri":"Trendyol","musteri":{"cari_kodu":"120.001"},"satirlar":[{"stok_kodu":"A1","miktar":1,"birim_fiyat":120}],"toplamlar":[{"kod":"shipping","baslik":"Kargo","tutar":15}]}"""),
            Is(2, "siparis", """{"siparis_no":6,"musteri":{"customer_id":9,"email":"mevcut@ornek.com"},"satirlar":[{"stok_kodu":"YENI","ad":"Yeni","miktar":1,"birim_fiyat":10}]}"""),
            Is(3, "stok", """{"hareket_id":5,"stok_kodu":"A1","depo":"Depo X","fark":1}"""),
            Is(4, "cari", """{"cari_kodu":"320.009","unvan":"Tedarikçi"}"""));
        // The VAT-inclusive 120 becomes 100, and the ref uses the order number.
        Assert.Equal("tamam WEB-5", sonuc[1]);
        Assert.Equal("hata Wolvox'ta stok bulunamadı: YENI (Yeni). Ürünün stok kodu sitedeki model koduyla aynı olmalı ya da Connect ayarlarında \"Programda olmayan ürün için stok kartı aç\" seçilmeli.", sonuc[2]);
        Assert.StartsWith("hata Wolvox'ta 'Depo X' adlı depo yok.", sonuc[3]);
        // A customer job that gives its own code returns that code as the ref.
        Assert.Equal("tamam 320.009", sonuc[4]);
        // With no shipping card, the shipping amount goes into the description after the
        // marketplace name; with no delivery depot, VarsayilanDepo is used.
        Assert.Equal("100|Trendyol | Kargo 15.00|Merkez", Sql("SELECT H.KPB_FIYATI, F.ACIKLAMA, H.DEPO_ADI FROM FATURA F JOIN FATURAHR H ON H.BLFTKODU = F.BLKODU"));

        // E-postayla bulunan cari; stok kartı açma seçiliyse kart ve satış fiyatı açılır.
        _ayar.StokKartiAc = true;
        _ayar.TeklifModuluVar = false;
        // Takes the code WEB000008, so the account for customer 8 must get another code.
        Sql("INSERT INTO CARI (BLKODU, CARIKODU) VALUES (50, 'WEB000008')");
        sonuc = await Kuyruk(
            Is(6, "siparis", """{"siparis_no":6,"musteri":{"customer_id":9,"email":"mevcut@ornek.com"},"satirlar":[{"stok_kodu":"YENI","ad":"Yeni","miktar":1,"birim_fiyat":10}]}"""),
            Is(7, "teklif", """{"teklif_no":"T/10","musteri":{"customer_id":8},"kdv_orani":10,"satirlar":[{"stok_kodu":"B2","miktar":2,"birim_fiyat":50}]}"""));
        Assert.Equal(("tamam WEB-6", "tamam WEBT10"), (sonuc[6], sonuc[7]));
        // The taken code gets a "-2" suffix in the next row, 51.
        Assert.Equal("51|WEB000008-2", Sql("SELECT BLKODU, CARIKODU FROM CARI WHERE BLKODU > 50"));
        // The new card YENI becomes row 5, shown on the web, with a sales price of 10 in list 1.
        Assert.Equal("YENI|Yeni|1;10|2|1", Sql("SELECT STOKKODU, STOK_ADI, WEBDE_GORUNSUN FROM STOK WHERE BLKODU = 5; SELECT FIYATI, ALIS_SATIS, FIYAT_NO FROM STOK_FIYAT WHERE BLSTKODU = 5"));
        // Order 6 is matched by e-mail to seeded account 1. Without the offer module the offer is
        // stored in FATURA with FATURA_DURUMU 0 instead of 1, and "T/10" becomes WEBT10.
        Assert.Equal("WEB-6|1|1;WEBT10|0|51", Sql("SELECT FATURA_NO, FATURA_DURUMU, BLCRKODU FROM FATURA WHERE BLKODU > 1"));
        // Modülsüz teklif cariye işlenmez, stok hareketi yazmaz.
        Assert.Equal("0;0", Sql("SELECT COUNT(*) FROM CARIHR WHERE EVRAK_NO = 'WEBT10'; SELECT COUNT(*) FROM STOKHR WHERE EVRAK_NO = 'WEBT10'"));
    }

    [Fact]
    public void DeneWolvoxOlmayanVeritabaniniVeHataliGirisiReddeder()
    {
        // The seeded Wolvox database passes.
        new WolvoxAdaptoru(_ayar).Dene();
        _motor.Olustur("BASKA", "mikro");
        _ayar.Veritabani = "BASKA";
        Assert.Equal("Seçilen veritabanı bir Wolvox şirket veritabanı değil.", Assert.Throws<BaglantiHatasi>(() => new WolvoxAdaptoru(_ayar).Dene()).Message);
        // Set after the database change; the login error is still the one reported.
        _ayar.Sifre = "yanlis";
        Assert.Equal("Veritabanı kullanıcı adı veya şifresi hatalı.", Assert.Throws<BaglantiHatasi>(() => new WolvoxAdaptoru(_ayar).Dene()).Message);
    }

    [Fact]
    public async Task YillikVeritabanlariVeYeniYilaGecis()
    {
        // Adds more years for firm 001, a database for another firm, and a name outside the
        // pattern.
        foreach (var ad in new[] { "WOLVOX8_001_2026_WOLVOX", "WOLVOX8_001_2027_WOLVOX", "WOLVOX8_001_2024_WOLVOX", "WOLVOX8_002_2028_WOLVOX", "WOLVOX_YEDEK" })
            _motor.Olustur(ad, "wolvox");
        var tanim = new WolvoxTanimi();
        // WOLVOX_YEDEK is not listed, and the rest come in name order.
        Assert.Equal(["WOLVOX8_001_2024_WOLVOX", Vt, "WOLVOX8_001_2026_WOLVOX", "WOLVOX8_001_2027_WOLVOX", "WOLVOX8_002_2028_WOLVOX"], tanim.Veritabanlari(_ayar));
        // Picks the newest year of the same firm, 001; firm 002's later year is not chosen.
        Assert.Equal("WOLVOX8_001_2027_WOLVOX", tanim.YeniYilVeritabani(_ayar));

        // The stage switches the settings to that database and saves them, as the next two checks
        // show.
        await Asama("YeniYilKontrol", _ayar);
        Assert.Equal("WOLVOX8_001_2027_WOLVOX", _ayar.Veritabani);
        Assert.Equal("WOLVOX8_001_2027_WOLVOX", Ayarlar.Oku().Veritabani);
    }

    public override void Dispose()
    {
        _site.Dispose();
        _magaza.Dispose();
        _sql.Dispose();
        base.Dispose();
    }
}

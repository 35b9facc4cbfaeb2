/*
 * Runs one synchronisation round between an accounting program, reached through an
 * IMuhasebeAdaptoru, and an online store, reached through MagazaApi, and returns a TurSonucu
 * describing it. Calistir sets the order: settings check, licence check, a possible switch to the
 * next fiscal-year database, account export, the store's job queue written into the accounting
 * program, invoice PDF upload, then stock and balance pushes. Stock and balance pushes send only
 * what changed, using per-code SHA-1 fingerprints kept in ozetler.json. These are loaded just
 * before the pushes and written back only after both finish, and everything is resent once 24
 * hours have passed. The round's message is logged and, when a store client was created, also
 * reported to the store.
 */
using Microsoft.Data.SqlClient;

namespace BrataDor.Core;

/// <summary>Muhasebe programı ↔ Solnomex eşitleyicisi.</summary>
public sealed class Eslestirici
{
    // Stok ve bakiyelerin, özetleri değişmemiş olsa da yeniden gönderildiği aralık (saat).
    private const int TamGonderimSaati = 24;

    /// <summary>
    /// Persisted state for incremental pushes: a fingerprint per stock code and per account code,
    /// plus when each kind was last sent in full. A fresh instance has DateTime.MinValue
    /// timestamps, which makes the next push a full one.
    /// </summary>
    private sealed class Ozetler
    {
        public Dictionary<string, string> Stok { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> Bakiye { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public DateTime SonTamStok { get; set; }
        public DateTime SonTamBakiye { get; set; }
    }

    /// <summary>
    /// Kept in Ayarlar.Dizin beside the settings and the log; OzetleriYaz writes it through a .tmp
    /// sibling.
    /// </summary>
    private static string OzetDosyasi => Path.Combine(Ayarlar.Dizin, "ozetler.json");

    /// <summary>Bir çalışma turu. Hata olsa bile tur sonucunu siteye bildirir.</summary>
    public async Task<TurSonucu> Calistir(CancellationToken iptal)
    {
        var sonuc = new TurSonucu();
        var ayar = Ayarlar.Oku();

        // With incomplete setup nothing is contacted, nothing is logged and nothing is reported to
        // the store; only the caller gets the message.
        if (!ayar.Tamam)
        {
            sonuc.Hata = true;
            sonuc.Mesaj = "Kurulum tamamlanmadı. BrataDor penceresinden ayarları yapın.";
            return sonuc;
        }

        // Declared outside the try so that both the reporting step and the cancellation catch can
        // reach it. It stays null when the round fails before it is created, for example at the
        // licence check, and then no summary goes to the store.
        MagazaApi? magaza = null;
        try
        {
            await LisansKontrol(ayar, iptal);
            if (!ayar.LisansAktif)
            {
                throw new BaglantiHatasi("BrataDor için ücretli, aktif bir paket gerekiyor. Eşitleme durduruldu.");
            }

            YeniYilKontrol(ayar);
            magaza = new MagazaApi(ayar.SiteUrl, ayar.MagazaAnahtari);
            // The adaptor is disposed when the try block ends, before the summary is reported.
            // Dene tests the connection before any queue or push work starts.
            using var adaptor = AdaptorKatalogu.Olustur(ayar);
            adaptor.Dene();

            var durum = await magaza.Durum(iptal);
            // A missing or non-numeric api_surum leaves apiSurum at 0, which only turns off the
            // invoice PDF step.
            _ = int.TryParse(durum["api_surum"]?.ToString(), out var apiSurum);

            // Account export needs the option turned on and a shared password of at least four
            // characters; with a shorter password the step is skipped without a message.
            if (ayar.CarileriAktar && ayar.CariSabitSifre.Length >= 4)
            {
                sonuc.CariAktarilan = await CarileriAktar(ayar, adaptor, magaza, iptal);
            }

            // KuyruguIsle posts queue results page by page, so jobs already reported stay reported
            // even if a later step throws.
            await KuyruguIsle(ayar, adaptor, magaza, sonuc, iptal);

            if (apiSurum >= 2)
            {
                sonuc.FaturaPdfGonderilen = await FaturaPdfleriniGonder(adaptor, magaza, iptal);
            }

            // If either push throws, the fingerprint updates made in memory are never written, and
            // the next round resends those items.
            var ozet = OzetleriOku();
            sonuc.StokGonderilen = await StoklariGonder(ayar, adaptor, magaza, ozet, iptal);
            if (ayar.BakiyeEsitle)
            {
                sonuc.BakiyeGonderilen = await BakiyeleriGonder(adaptor, magaza, ozet, iptal);
            }
            OzetleriYaz(ozet);

            // Only failed queue jobs mark a finished round as failed; skipped jobs and PDF-step
            // problems do not.
            sonuc.Hata = sonuc.Hatali > 0;
            // For example, 12 transferred, none failed, 30 stocks, 5 balances and no accounts or
            // PDFs give "12 iş muhasebeye aktarıldı; 30 stok, 5 bakiye siteye gönderildi."
            sonuc.Mesaj = $"{sonuc.Aktarilan} iş muhasebeye aktarıldı"
                + (sonuc.Hatali > 0 ? $", {sonuc.Hatali} iş aktarılamadı" : "")
                + $"; {sonuc.StokGonderilen} stok, {sonuc.BakiyeGonderilen} bakiye siteye gönderildi"
                + (sonuc.CariAktarilan > 0 ? $"; {sonuc.CariAktarilan} cari siteye aktarıldı" : "")
                + (sonuc.FaturaPdfGonderilen > 0 ? $"; {sonuc.FaturaPdfGonderilen} fatura PDF'i siteye gönderildi" : "")
                + ".";
        }
        catch (Exception ex) when (ex is BaglantiHatasi or SqlException or IOException or NotSupportedException)
        {
            // Bağlantı, SQL ve dosya hataları ile adaptörün desteklemediği işlemler tur özetine yazılır.
            sonuc.Hata = true;
            // Only the message is kept for these expected failures; no stack trace reaches the
            // log.
            sonuc.Mesaj = ex.Message;
        }
        catch (Exception ex) when (!iptal.IsCancellationRequested)
        {
            // Any other exception raised while no cancellation is pending gets a prefix, and its
            // full text, including the stack trace, is logged.
            sonuc.Hata = true;
            sonuc.Mesaj = "Beklenmeyen hata: " + ex.Message;
            Gunluk.Yaz(ex.ToString());
        }
        catch
        {
            // Cancellation leaves the round here; the store client is released before it goes.
            magaza?.Dispose();
            // Rethrowing skips the logging and the store report below, so a cancelled round ends
            // with the exception and returns no TurSonucu.
            throw;
        }

        Gunluk.Yaz((sonuc.Hata ? "HATA " : "") + sonuc.Mesaj);

        // Failed rounds are reported as well, as long as the store client exists.
        if (magaza != null)
        {
            try
            {
                // Falls back to the raw configured value when the catalogue has no entry with that
                // id.
                var program = AdaptorKatalogu.Programlar.FirstOrDefault(p => p.Kimlik == ayar.Program)?.Ad ?? ayar.Program;
                var surum = typeof(Eslestirici).Assembly.GetName().Version?.ToString(3);
                await magaza.Ozet(new
                {
                    program,
                    surum,
                    makine = Environment.MachineName,
                    mesaj = sonuc.Mesaj,
                    hata = sonuc.Hata,
                }, iptal);
            }
            catch (BaglantiHatasi)
            {
                // Tur sonucunun siteye ulaşamaması turu bozmamalı.
            }
            finally
            {
                // Disposed here on every path that reaches the report, including a report that
                // failed.
                magaza.Dispose();
            }
        }
        return sonuc;
    }

    /// <summary>
    /// Ücretli paket durumu. 6 saatte bir sorgulanır; Solnomex'a erişilemezse son bilinen
    /// durum korunur.
    /// </summary>
    private static async Task LisansKontrol(Ayarlar ayar, CancellationToken iptal)
    {
        // Queries at most every six hours: a check made at 10:00 is reused until 16:00. A null
        // timestamp means no check has been made yet, so the query runs.
        if (ayar.SonLisansKontrolu is { } son && DateTime.Now - son < TimeSpan.FromHours(6))
        {
            return;
        }
        try
        {
            var lisans = await SolnomexApi.LisansSorgula(ayar.TedarikciKodu, iptal);
            // Both validity and an active paid plan are required. The flag is overwritten either
            // way, so a lapsed plan stops the round at the check in Calistir.
            ayar.LisansAktif = lisans.Gecerli && lisans.UcretliAktif;
            // A valid answer with an empty site URL keeps the configured URL.
            if (lisans.Gecerli && lisans.SiteUrl != "")
            {
                ayar.SiteUrl = lisans.SiteUrl;
            }
            // The timestamp is set only after an answer arrives. An unreachable service is
            // therefore retried next round, and the last stored flag stays in force meanwhile.
            ayar.SonLisansKontrolu = DateTime.Now;
            ayar.Kaydet();
        }
        catch (BaglantiHatasi ex)
        {
            Gunluk.Yaz("Lisans kontrolü yapılamadı: " + ex.Message);
        }
    }

    /// <summary>Mali yıl geçince yeni yılın veritabanına bakar, erişilebiliyorsa ona geçer.</summary>
    private static void YeniYilKontrol(Ayarlar ayar)
    {
        // The catalogue entry tells whether the program keeps one database per year and names the
        // next one.
        var adaptor = AdaptorKatalogu.Bul(ayar.Program);
        if (!ayar.YeniYilaGec || !adaptor.YillikVeritabani)
        {
            return;
        }

        var sonraki = adaptor.YeniYilVeritabani(ayar);
        // Null means there is no next-year database to move to yet.
        if (sonraki == null)
        {
            return;
        }

        try
        {
            // The connection only probes reachability and is disposed at once. Only SqlException
            // counts as unreachable; anything else thrown here ends the round through Calistir's
            // catches.
            using var baglanti = new SqlConnection(adaptor.BaglantiMetni(ayar, sonraki));
            baglanti.Open();
        }
        catch (SqlException)
        {
            // Geçilmez; bir sonraki turda yine denenir.
            Gunluk.Yaz("Yeni mali yıl veritabanı (" + sonraki + ") bulundu ama servis erişemiyor. "
                + "BrataDor penceresinden ayarları bir kez kaydedin.");
            return;
        }

        Gunluk.Yaz($"Yeni mali yıl veritabanına geçildi: {ayar.Veritabani} → {sonraki}");
        // This changes the same ayar object that Calistir passes to AdaptorKatalogu.Olustur right
        // afterwards.
        ayar.Veritabani = sonraki;
        ayar.Kaydet();
    }

    /// <summary>Son aktarılandan sonraki carileri 200'lük gruplarla siteye yollar; her gruptan sonra son cari numarasını kaydeder.</summary>
    private static async Task<int> CarileriAktar(Ayarlar ayar, IMuhasebeAdaptoru adaptor, MagazaApi magaza, CancellationToken iptal)
    {
        // The adaptor does not guarantee ascending number order, so the accounts are sorted here:
        // each batch's maximum is then the saved position, and it never moves backwards.
        var cariler = adaptor.Cariler(ayar.SonAktarilanCariNo).OrderBy(c => c.No);
        // Sums the store's eklenen counts, not the number of accounts sent.
        var toplam = 0;

        foreach (var grup in cariler.Chunk(200))
        {
            var sonuc = await magaza.CariYaz(new
            {
                sifre = ayar.CariSabitSifre,
                cariler = grup.Select(c =>
                {
                    // The last space splits the name: "Ayşe Nur Kaya" gives ad "Ayşe Nur" and
                    // soyad "Kaya". A single word, or a space only at index 0, leaves soyad empty.
                    var bosluk = c.AdSoyad.LastIndexOf(' ');
                    return new
                    {
                        kod = c.Kod,
                        unvan = c.Unvan,
                        ad = bosluk > 0 ? c.AdSoyad[..bosluk] : c.AdSoyad,
                        soyad = bosluk > 0 ? c.AdSoyad[(bosluk + 1)..] : "",
                        email = c.Email,
                        telefon = c.Telefon,
                        vergi_dairesi = c.VergiDairesi,
                        vergi_no = c.VergiNo,
                        adres = c.Adres,
                        il = c.Il,
                        ilce = c.Ilce,
                    };
                }),
            }, iptal);

            // A missing eklenen field counts as 0.
            toplam += sonuc["eklenen"]?.GetValue<int>() ?? 0;
            // Because the position is saved after each batch, an interrupted export resumes after
            // the last batch the store accepted.
            ayar.SonAktarilanCariNo = grup.Max(c => c.No);
            ayar.Kaydet();
        }
        return toplam;
    }

    /// <summary>Site kuyruğunu 50'şer işlik en çok 40 sayfada işler; aynı tur içinde yeniden gelen işler atlanır.</summary>
    private static async Task KuyruguIsle(Ayarlar ayar, IMuhasebeAdaptoru adaptor, MagazaApi magaza, TurSonucu sonuc, CancellationToken iptal)
    {
        // Queue ids seen this round. When HashSet.Add returns false, a job the store hands out
        // again is dropped, and a page made only of such jobs ends the loop.
        var islenen = new HashSet<int>();
        // At most 40 pages of 50, so 2000 jobs per round; cancellation is checked only between
        // pages.
        for (var sayfa = 0; sayfa < 40 && !iptal.IsCancellationRequested; sayfa++)
        {
            var isler = (await magaza.Kuyruk(50, iptal))
                .Where(i => islenen.Add(i.KuyrukId))
                .ToList();
            if (isler.Count == 0)
            {
                break;
            }

            var yeni = new List<IsSonucu>();
            foreach (var is_ in isler)
            {
                var r = Isle(ayar, adaptor, is_);
                // Any other status, "atla" included, is counted as transferred.
                if (r.Durum == "hata")
                {
                    sonuc.Hatali++;
                    Gunluk.Yaz($"Aktarılamadı: {is_.Tip} #{is_.RefId}: {r.Hata}");
                }
                else
                {
                    sonuc.Aktarilan++;
                }
                yeni.Add(r);
            }
            // Results go back once per page, after every job on it is handled. If Isle throws a
            // type it does not catch, this page's results are not posted.
            await magaza.KuyrukIsle(yeni, iptal);
        }
    }

    private static IsSonucu Isle(Ayarlar ayar, IMuhasebeAdaptoru adaptor, KuyrukIsi is_)
    {
        var sonuc = new IsSonucu { KuyrukId = is_.KuyrukId };
        try
        {
            // Each case deserializes is_.Veri into its own type. A null result becomes a
            // BaglantiHatasi, which the catch below turns into a "hata" result.
            switch (is_.Tip)
            {
                case "cari":
                {
                    var m = Json.Oku<Musteri>(is_.Veri) ?? throw new BaglantiHatasi("Müşteri verisi okunamadı.");
                    // For an account job the account code also serves as the external reference.
                    sonuc.CariKodu = sonuc.HariciRef = adaptor.CariBulVeyaAc(m, ayar.CariOnEk);
                    break;
                }
                case "siparis":
                {
                    var sip = Json.Oku<Siparis>(is_.Veri) ?? throw new BaglantiHatasi("Sipariş verisi okunamadı.");
                    // An order without a registered customer is matched to an account built from
                    // its billing contact.
                    sonuc.CariKodu = adaptor.CariBulVeyaAc(sip.Musteri ?? IletisimdenMusteri(sip.Fatura), ayar.CariOnEk);
                    sonuc.HariciRef = adaptor.SatisFaturasiYaz(sip, sonuc.CariKodu, ayar);
                    break;
                }
                case "tahsilat":
                {
                    var thl = Json.Oku<Tahsilat>(is_.Veri) ?? throw new BaglantiHatasi("Tahsilat verisi okunamadı.");
                    if (thl.Musteri == null)
                    {
                        // A payment with no customer is skipped rather than failed, so it does not
                        // add to Hatali.
                        sonuc.Durum = "atla";
                        sonuc.Hata = "Tahsilatın müşterisi yok";
                        break;
                    }
                    sonuc.CariKodu = adaptor.CariBulVeyaAc(thl.Musteri, ayar.CariOnEk);
                    sonuc.HariciRef = adaptor.TahsilatYaz(thl, sonuc.CariKodu, ayar);
                    break;
                }
                case "teklif":
                {
                    var tk = Json.Oku<Teklif>(is_.Veri) ?? throw new BaglantiHatasi("Teklif verisi okunamadı.");
                    sonuc.CariKodu = adaptor.CariBulVeyaAc(tk.Musteri ?? IletisimdenMusteri(tk.Iletisim), ayar.CariOnEk);
                    sonuc.HariciRef = adaptor.TeklifYaz(tk, sonuc.CariKodu, ayar);
                    break;
                }
                case "iptal":
                {
                    var iptal = Json.Oku<SiparisIptali>(is_.Veri) ?? throw new BaglantiHatasi("İptal verisi okunamadı.");
                    sonuc.HariciRef = adaptor.SatisFaturasiIptal(iptal, ayar);
                    break;
                }
                case "stok":
                {
                    var duz = Json.Oku<StokDuzeltme>(is_.Veri) ?? throw new BaglantiHatasi("Stok düzeltme verisi okunamadı.");
                    sonuc.HariciRef = adaptor.StokDuzeltmesiYaz(duz);
                    break;
                }
                case "transfer":
                {
                    var trf = Json.Oku<DepoTransferi>(is_.Veri) ?? throw new BaglantiHatasi("Transfer verisi okunamadı.");
                    sonuc.HariciRef = adaptor.DepoTransferiYaz(trf);
                    break;
                }
                default:
                    // Unknown job types are skipped, not failed.
                    sonuc.Durum = "atla";
                    sonuc.Hata = "Bilinmeyen iş tipi: " + is_.Tip;
                    break;
            }
        }
        catch (Exception ex) when (ex is BaglantiHatasi or SqlException or System.Text.Json.JsonException or InvalidOperationException)
        {
            // Aktarılamayan iş siteye hata durumuyla bildirilir.
            sonuc.Durum = "hata";
            sonuc.Hata = ex.Message;
            // Clearing the code means an account opened before a later step failed is not
            // reported. For example, an order whose account was found but whose invoice write
            // threw SqlException comes back as "hata" with an empty CariKodu. Exceptions of other
            // types leave Isle and end the round.
            sonuc.CariKodu = "";
        }
        return sonuc;
    }

    /// <summary>Faturası kesilmiş ve PDF'i bekleyen siparişlerin e-belge PDF'lerini siteye gönderir.</summary>
    private static async Task<int> FaturaPdfleriniGonder(IMuhasebeAdaptoru adaptor, MagazaApi magaza, CancellationToken iptal)
    {
        var gonderilen = 0;
        try
        {
            // If fetching the pending list fails, the outer catch ends this step with 0 sent, and
            // the round goes on.
            var bekleyen = await magaza.FaturaBekleyen(iptal);
            foreach (var (siparisId, faturaNo) in bekleyen)
            {
                // After cancellation the remaining entries are passed over without work. Entries
                // with no positive order id or with an empty invoice number are ignored.
                if (iptal.IsCancellationRequested || siparisId <= 0 || faturaNo == "")
                {
                    continue;
                }

                // An SqlException here stops the remaining PDFs through the outer catch; uploads
                // already done stay counted.
                var belge = adaptor.FaturaPdf(faturaNo);
                if (belge == null)
                {
                    continue; // E-belge henüz yok.
                }
                try
                {
                    await magaza.FaturaYukle(siparisId, faturaNo, belge, iptal);
                    gonderilen++;
                    Gunluk.Yaz($"Fatura PDF'i siteye gönderildi: sipariş #{siparisId}, {faturaNo} → e-belge {belge.EBelgeNo}");
                }
                catch (BaglantiHatasi ex)
                {
                    // Bir PDF'in gönderilememesi sonrakileri durdurmaz.
                    Gunluk.Yaz($"Fatura PDF'i gönderilemedi: sipariş #{siparisId}, {faturaNo}: {ex.Message}");
                }
            }
        }
        catch (Exception ex) when (ex is BaglantiHatasi or SqlException or IOException)
        {
            Gunluk.Yaz("Fatura PDF'leri denetlenemedi: " + ex.Message);
        }
        return gonderilen;
    }

    private static Musteri IletisimdenMusteri(Iletisim i)
    {
        // Uses the same last-space split as account export, so "Can Demir" gives Ad "Can" and
        // Soyad "Demir". The company name, when present, becomes the title; otherwise the full
        // name does.
        var bosluk = i.Ad.LastIndexOf(' ');
        return new Musteri
        {
            Ad = bosluk > 0 ? i.Ad[..bosluk] : i.Ad,
            Soyad = bosluk > 0 ? i.Ad[(bosluk + 1)..] : "",
            Unvan = i.Firma != "" ? i.Firma : i.Ad,
            Email = i.Eposta,
            Telefon = i.Telefon,
            Adres = i.Adres,
            Il = i.Il,
            Ilce = i.Ilce,
        };
    }

    /// <summary>Özeti değişen stokları yollar; <see cref="TamGonderimSaati"/> geçince hepsini yollar.</summary>
    private static async Task<int> StoklariGonder(Ayarlar ayar, IMuhasebeAdaptoru adaptor, MagazaApi magaza, Ozetler ozet, CancellationToken iptal)
    {
        // A full push, which ignores stored fingerprints, happens when more than 24 hours have
        // passed since the last one, or when the summary is fresh with DateTime.MinValue.
        var tam = DateTime.Now - ozet.SonTamStok > TimeSpan.FromHours(TamGonderimSaati);
        var gonderilecek = new List<(MuhasebeStogu Urun, string Ozet)>();

        // Kargo ürününün stok kartı siteye gönderilmez.
        foreach (var urun in adaptor.Stoklar(ayar.YalnizWebdeGorunsun)
                     .Where(u => !string.Equals(u.Kod, ayar.KargoKodu, StringComparison.OrdinalIgnoreCase)))
        {
            // Warehouses are sorted by key before joining, for example "Ana=5;Depo2=3", so
            // dictionary order cannot change the fingerprint. Unit and total are not part of it,
            // so a change only there goes out at the next full push.
            var ozetDizgi = Ozet(urun.Ad, urun.Barkod, urun.Fiyat, urun.Kdv,
                string.Join(";", urun.Depolar.OrderBy(d => d.Key).Select(d => d.Key + "=" + d.Value)));
            // A code with no stored fingerprint is always sent.
            if (!tam && ozet.Stok.TryGetValue(urun.Kod, out var eski) && eski == ozetDizgi)
            {
                continue;
            }
            gonderilecek.Add((urun, ozetDizgi));
        }

        // A fingerprint is stored only after its batch of 200 is accepted, so a failed batch is
        // retried in a later round.
        foreach (var grup in gonderilecek.Chunk(200))
        {
            await magaza.StokYaz(new
            {
                yeni_urun_ekle = ayar.YeniUrunleriEkle,
                yeni_urun_aktif = ayar.YeniUrunlerAktif,
                fiyat_guncelle = ayar.FiyatGuncelle,
                stoklar = grup.Select(x => new
                {
                    kod = x.Urun.Kod,
                    barkod = x.Urun.Barkod,
                    ad = x.Urun.Ad,
                    fiyat = x.Urun.Fiyat,
                    kdv = x.Urun.Kdv,
                    birim = x.Urun.Birim,
                    toplam = x.Urun.Toplam,
                    depolar = x.Urun.Depolar,
                }),
            }, iptal);

            foreach (var x in grup)
            {
                ozet.Stok[x.Urun.Kod] = x.Ozet;
            }
        }

        if (tam)
        {
            // The full-push clock restarts only after every batch has gone through.
            ozet.SonTamStok = DateTime.Now;
        }
        // This equals the number sent, since a failed batch throws out of the method.
        return gonderilecek.Count;
    }

    /// <summary>Özetten farklı olan bakiyeleri yollar; <see cref="TamGonderimSaati"/> geçince hepsini yollar.</summary>
    private static async Task<int> BakiyeleriGonder(IMuhasebeAdaptoru adaptor, MagazaApi magaza, Ozetler ozet, CancellationToken iptal)
    {
        var tam = DateTime.Now - ozet.SonTamBakiye > TimeSpan.FromHours(TamGonderimSaati);
        var gonderilecek = adaptor.Bakiyeler()
            .Where(b => tam || !ozet.Bakiye.TryGetValue(b.Key, out var eski) || eski != b.Value.ToString("0.00"))
            .ToList();

        foreach (var grup in gonderilecek.Chunk(500))
        {
            await magaza.BakiyeYaz(new
            {
                bakiyeler = grup.Select(b => new { kod = b.Key, bakiye = b.Value }),
            }, iptal);
            foreach (var b in grup)
            {
                ozet.Bakiye[b.Key] = b.Value.ToString("0.00");
            }
        }

        if (tam)
        {
            ozet.SonTamBakiye = DateTime.Now;
        }
        return gonderilecek.Count;
    }

    private static string Ozet(params object[] alanlar)
    {
        // Each field becomes invariant-culture text, so 12.5 stays "12.5" under any locale, and a
        // null field becomes an empty string. The fields are joined with "|", and the SHA-1 of the
        // UTF-8 bytes comes back as 40 hex characters.
        var ham = string.Join("|", alanlar.Select(a => Convert.ToString(a, System.Globalization.CultureInfo.InvariantCulture)));
        return Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(System.Text.Encoding.UTF8.GetBytes(ham)));
    }

    private static Ozetler OzetleriOku()
    {
        try
        {
            if (File.Exists(OzetDosyasi))
            {
                // A file that holds JSON null also yields a fresh summary.
                return System.Text.Json.JsonSerializer.Deserialize<Ozetler>(File.ReadAllText(OzetDosyasi)) ?? new Ozetler();
            }
        }
        catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException)
        {
            // Özet dosyası bozulmuşsa ilk çalışma gibi davran.
        }
        // A missing or unreadable file gives empty summaries, which makes the next stock and
        // balance pushes full ones.
        return new Ozetler();
    }

    private static void OzetleriYaz(Ozetler ozet)
    {
        Directory.CreateDirectory(Ayarlar.Dizin);
        // Writing a temp file and then moving it over the old one keeps the previous summaries
        // intact if the write stops halfway.
        File.WriteAllText(OzetDosyasi + ".tmp", System.Text.Json.JsonSerializer.Serialize(ozet));
        File.Move(OzetDosyasi + ".tmp", OzetDosyasi, true);
    }

    /// <summary>Eşleme değiştikten sonra 24 saat beklemeden göndermek için.</summary>
    public static void OzetleriSifirla()
    {
        // With the file gone, OzetleriOku starts empty and the next round sends every stock and
        // balance. File.Delete raises no error for a file that does not exist.
        try { File.Delete(OzetDosyasi); } catch (IOException) { }
    }
}

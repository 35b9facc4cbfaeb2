/*
 * Connects the web store's orders, customers, payments, quotes and stock moves to an accounting
 * database, reading it with SQL and writing through one channel object picked at construction.
 * Reads list stock with prices and per-depot quantities, customers after a numeric cursor, and
 * balances. Writes first look for an existing record with the same document number and return that
 * number without writing, so a repeated call does not duplicate a record. Depot and tax-code
 * lookups are cached on the instance for its whole life. Invoices fall back to a default or first
 * depot, while stock slips require an exact depot match.
 */
using System.Text.RegularExpressions;
using BrataDor.Core;

namespace BrataDor.Adaptorler.Mikro;

/// <summary>Mikro ERP adaptörü. Veritabanı veya Mikro API üzerinden çalışır.</summary>
public sealed class MikroAdaptoru : IMuhasebeAdaptoru, IDisposable
{
    private readonly Ayarlar _ayar;
    /// <summary>
    /// Chosen once in the constructor and used by every query and write; Dispose passes through to
    /// it.
    /// </summary>
    private readonly MikroKanal _kanal;
    /// <summary>
    /// Lazy cache of depot number to display name, filled on first use and never refreshed, so
    /// depots added later need a new adapter instance.
    /// </summary>
    private Dictionary<int, string>? _depolar;
    /// <summary>
    /// Lazy cache of tax pointers 1 to 20 with their percentages, filled on the first Vergi call
    /// and kept for the instance's lifetime.
    /// </summary>
    private List<(int Pntr, decimal Oran)>? _vergiler;

    public MikroAdaptoru(Ayarlar ayar)
    {
        _ayar = ayar;
        // Only the exact string "db" selects the database channel; any other value, including
        // different casing, selects the API channel.
        _kanal = ayar.MikroYontem == "db"
            ? new MikroDbKanal(ayar)
            : new MikroApiKanal(ayar);
    }

    public string ProgramAdi => _ayar.MikroYontem == "db"
        ? "Mikro (veritabanı)"
        : "Mikro (API)";

    /// <summary>
    /// Invoice and slip series, trimmed and cut to 20 characters.
    /// </summary>
    private string Seri => Kirp(_ayar.FaturaSeri.Trim(), 20);

    public void Dene()
    {
        _kanal.Dene();
        var tablolar = _kanal.Oku(
            "SELECT COUNT(*) AS n FROM sys.tables WHERE name IN ('CARI_HESAPLAR','CARI_HESAP_HAREKETLERI','STOKLAR','STOK_HAREKETLERI','DEPOLAR','KASALAR','VERILEN_TEKLIFLER')");
        // Passes only when all seven named tables exist in the connected database; a missing row
        // or any other count throws.
        if (tablolar.Count == 0 || tablolar[0].Tam("n") != 7)
            throw new BaglantiHatasi("Seçilen veritabanı bir Mikro firma veritabanı değil.");
    }

    /// <summary>
    /// A depot with an empty name is shown by its number, so Depolar and DepoAra can still match it
    /// by that number.
    /// </summary>
    private Dictionary<int, string> DepoListesi() => _depolar ??= _kanal.Oku("SELECT dep_no, dep_adi FROM DEPOLAR ORDER BY dep_no")
        .ToDictionary(x => (int)x.Tam("dep_no"), x => string.IsNullOrEmpty(x.Metin("dep_adi")) ? x.Metin("dep_no") : x.Metin("dep_adi"));

    public List<string> Depolar() => DepoListesi().Values.ToList();

    /// <summary>
    /// Only cash desks of kas_tip 0 are listed, sorted by code, with empty codes dropped;
    /// TahsilatYaz takes the first one as a fallback.
    /// </summary>
    public List<string> Kasalar() => _kanal
        .Oku("SELECT kas_kod FROM KASALAR WHERE kas_tip = 0 ORDER BY kas_kod")
        .Select(x => x.Metin("kas_kod"))
        .Where(x => x != "")
        .ToList();

    /// <summary>
    /// Builds the product list in two passes: a query over active stocks for name, barcode, unit,
    /// VAT and list-1 price, then the movement summary adds quantity per depot to products already
    /// collected.
    /// </summary>
    public List<MuhasebeStogu> Stoklar(bool yalnizWebdeGorunsun)
    {
        // Fiyat listesi 1 KDV dahil mi?
        var dahil = _kanal.Oku("SELECT TOP 1 CAST(sfl_kdvdahil AS int) AS d FROM STOK_SATIS_FIYAT_LISTE_TANIMLARI WHERE sfl_sirano = 1");
        // If price list 1 is missing, it counts as VAT-exclusive and prices are left as read.
        var fiyatListesiKdvDahil = dahil.Count == 1 && dahil[0].Tam("d") == 1;

        var urunler = new Dictionary<string, MuhasebeStogu>(StringComparer.OrdinalIgnoreCase);
        // The barcode subquery prefers the master barcode, then the oldest; the price subquery
        // takes list 1 at depot 0 with the lowest unit pointer. The web filter is appended only
        // when requested.
        foreach (var r in _kanal.Oku($@"SELECT S.sto_kod, S.sto_isim, S.sto_birim1_ad, dbo.fn_VergiYuzde(S.sto_toptan_vergi) AS kdv,
                (SELECT TOP 1 B.bar_kodu FROM BARKOD_TANIMLARI B WHERE B.bar_stokkodu = S.sto_kod ORDER BY B.bar_master DESC, B.bar_create_date) AS barkod,
                (SELECT TOP 1 F.sfiyat_fiyati FROM STOK_SATIS_FIYAT_LISTELERI F WHERE F.sfiyat_stokkod = S.sto_kod AND F.sfiyat_listesirano = 1 AND F.sfiyat_deposirano = 0 ORDER BY F.sfiyat_birim_pntr) AS fiyat
            FROM STOKLAR S WHERE S.sto_pasif_fl = 0 AND S.sto_kod <> ''{(yalnizWebdeGorunsun ? " AND S.sto_webe_gonderilecek_fl = 1" : "")}"))
        {
            var kdv = r.Sayi("kdv");
            // A stock with no list-1 price row gets a null price rather than zero.
            var fiyat = r.TryGetValue("fiyat", out var v) && v is not null ? r.Sayi("fiyat") : (decimal?)null;
            if (fiyat.HasValue && fiyatListesiKdvDahil)
                fiyat = Math.Round(fiyat.Value / (1 + kdv / 100m), 4);
            // Keys ignore case, so codes differing only by case collapse into one product and the
            // later row wins.
            urunler[r.Metin("sto_kod")] = new MuhasebeStogu
            {
                Kod = r.Metin("sto_kod"),
                Ad = r.Metin("sto_isim"),
                Barkod = r.Metin("barkod"),
                Birim = r.Metin("sto_birim1_ad"),
                Kdv = kdv,
                Fiyat = fiyat
            };
        }

        var depolar = DepoListesi();
        foreach (var r in _kanal.Oku(@"SELECT sho_StokKodu, sho_Depo, SUM(sho_GirisNormal + sho_GirisIade - sho_CikisNormal - sho_CikisIade) AS miktar
            FROM STOK_HAREKETLERI_OZET GROUP BY sho_StokKodu, sho_Depo"))
        {
            // Movement rows for unknown stock codes or depot numbers are skipped; each depot's net
            // quantity is incoming normal and return minus outgoing normal and return.
            if (urunler.TryGetValue(r.Metin("sho_StokKodu"), out var u)
                && depolar.TryGetValue((int)r.Tam("sho_Depo"), out var ad))
                u.Depolar[ad] = r.Sayi("miktar");
        }
        return urunler.Values.ToList();
    }

    /// <summary>
    /// No is a millisecond stamp, seconds since 2000-01-01 times 1000 plus milliseconds, taken from
    /// the creation time. Only customers above the given cursor are returned, ordered by it, so the
    /// caller can pass the last No back to fetch only newer ones.
    /// </summary>
    public List<MuhasebeCarisi> Cariler(long sonrakiNo) => _kanal.Oku(@"SELECT * FROM (SELECT C.cari_kod, C.cari_unvan1, C.cari_unvan2, C.cari_EMail, C.cari_CepTel, C.cari_vdaire_adi, C.cari_vdaire_no,
                A.adr_cadde, A.adr_sokak, A.adr_il, A.adr_ilce, A.adr_tel_no1,
                CAST(DATEDIFF(SECOND, '20000101', C.cari_create_date) AS bigint) * 1000 + DATEPART(MILLISECOND, C.cari_create_date) AS no
            FROM CARI_HESAPLAR C LEFT JOIN CARI_HESAP_ADRESLERI A ON A.adr_cari_kod = C.cari_kod AND A.adr_adres_no = C.cari_fatura_adres_no
            WHERE C.cari_iptal = 0 AND C.cari_kod <> '') X WHERE no > @no ORDER BY no",
        ("no", sonrakiNo)).Select(r => new MuhasebeCarisi
        {
            No = r.Tam("no"),
            Kod = r.Metin("cari_kod"),
            Unvan = r.Metin("cari_unvan1"),
            AdSoyad = r.Metin("cari_unvan2") is { Length: > 0 } u2 ? u2 : r.Metin("cari_unvan1"),
            Email = r.Metin("cari_EMail"),
            Telefon = r.Metin("cari_CepTel") is { Length: > 0 } c ? c : r.Metin("adr_tel_no1"),
            VergiDairesi = r.Metin("cari_vdaire_adi"),
            VergiNo = r.Metin("cari_vdaire_no"),
            Adres = (r.Metin("adr_cadde") + " " + r.Metin("adr_sokak")).Trim(),
            Il = r.Metin("adr_il"),
            Ilce = r.Metin("adr_ilce")
        }).ToList();

    /// <summary>
    /// Net balance per customer is debit minus credit over summary rows with cho_Cinsi 0, rounded
    /// to 2 places; keys ignore case.
    /// </summary>
    public Dictionary<string, decimal> Bakiyeler()
    {
        var sozluk = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        foreach (var r in _kanal.Oku("SELECT cho_CariKodu, SUM(cho_Ana_Borc - cho_Ana_Alacak) AS bakiye FROM CARI_HESAP_HAREKETLERI_OZET WHERE cho_Cinsi = 0 GROUP BY cho_CariKodu"))
            sozluk[r.Metin("cho_CariKodu")] = Math.Round(r.Sayi("bakiye"), 2);
        return sozluk;
    }

    /// <summary>
    /// Returns the oldest customer whose given column equals the value, or null. The column name is
    /// placed into the SQL text, so callers pass only fixed column names.
    /// </summary>
    private string? CariBul(string kolon, string deger)
    {
        var r = _kanal.Oku($"SELECT TOP 1 cari_kod FROM CARI_HESAPLAR WHERE {kolon} = @d ORDER BY cari_create_date",
            ("d", deger));
        return r.Count == 1 ? r[0].Metin("cari_kod") : null;
    }

    /// <summary>
    /// Lookup order: by the supplied customer code, then by e-mail, and only then a new customer is
    /// created and its code returned.
    /// </summary>
    public string CariBulVeyaAc(Musteri m, string onEk)
    {
        if (!string.IsNullOrWhiteSpace(m.CariKodu))
        {
            var bulunan = CariBul("cari_kod", m.CariKodu.Trim());
            if (bulunan != null)
                return bulunan;
        }
        // A code given with CustomerId 0 names an existing account, so e-mail matching is skipped
        // and that code is used as given.
        var mikroTanimi = m.CustomerId == 0 && !string.IsNullOrWhiteSpace(m.CariKodu);
        if (!mikroTanimi && !string.IsNullOrWhiteSpace(m.Email))
        {
            var bulunan = CariBul("cari_EMail", m.Email.Trim());
            if (bulunan != null)
                return bulunan;
        }
        // Müşteri numarası olmadan bir cari kodu geldiyse kodu aynen kullan.
        var kod = mikroTanimi ? Kirp(m.CariKodu.Trim(), 25) : onEk + m.CustomerId.ToString("D6");
        // A supplied code needs no loop, because the lookup at the start already showed that no
        // customer has it.
        if (!mikroTanimi)
            for (var i = 2; CariBul("cari_kod", kod) != null; i++)
                kod = onEk + m.CustomerId.ToString("D6") + "-" + i;
        // A mobile number goes into the phone field and anything else into the fax field, so
        // exactly one of the two is filled.
        var (telefon, faks) = Telefon(m.Telefon);
        _kanal.CariAc(new YeniCari(kod,
            Kirp(m.Unvan != "" ? m.Unvan : m.AdSoyad, 254),
            Kirp(m.Email.Trim(), 254),
            telefon, faks,
            Kirp(m.VergiDairesi, 100), Kirp(m.VergiNo, 30),
            Kirp(m.Adres, 254), Kirp(m.Il, 100), Kirp(m.Ilce, 100)));
        Gunluk.Yaz("Mikro'da cari açıldı: " + kod);
        return kod;
    }

    /// <summary>Numarayı GSM ise telefonda, değilse faksta tut.</summary>
    private static (string Tel, string Faks) Telefon(string ham)
    {
        // Example: "+90 532 123 45 67" gives "905321234567", which is 12 digits starting "90", so
        // it becomes "5321234567", a mobile number.
        var rakam = Regex.Replace(ham ?? "", @"\D", "");
        if (rakam.Length == 12 && rakam.StartsWith("90")) rakam = rakam[2..];
        // "0212 555 11 22" gives "2125551122" after leading zeros are removed; it starts with 2,
        // so it is returned as fax.
        rakam = rakam.TrimStart('0');
        return rakam.Length == 10 && rakam[0] == '5'
            ? (rakam, "")
            : ("", Kirp(rakam, 20));
    }

    /// <summary>
    /// Called after the duplicate check in each write method, so a missing customer only stops
    /// documents not yet written.
    /// </summary>
    private void CariZorunlu(string kod)
    {
        if (CariBul("cari_kod", kod) == null)
            throw new BaglantiHatasi($"Mikro'da '{kod}' kodlu cari bulunamadı.");
    }

    /// <summary>
    /// KdvPntr is the stock's tax pointer, passed as is into stock slips.
    /// </summary>
    private sealed record Stok(string Kod, string Ad, decimal Kdv, int KdvPntr);

    /// <summary>Stok kodu önce, yoksa barkod üzerinden aranır.</summary>
    private Stok? StokBul(string? kod, string? barkod)
    {
        // Tried in order: code as stock code, barcode as barcode, then code as barcode. Barcode
        // matches prefer active stocks because ordering by the passive flag puts 0 first.
        var sorgular = new (string Sql, string? Deger)[]
        {
            ($@"SELECT TOP 1 S.sto_kod, S.sto_isim, S.sto_toptan_vergi, dbo.fn_VergiYuzde(S.sto_toptan_vergi) AS kdv FROM STOKLAR S WHERE S.sto_kod = @d", kod),
            ($@"SELECT TOP 1 S.sto_kod, S.sto_isim, S.sto_toptan_vergi, dbo.fn_VergiYuzde(S.sto_toptan_vergi) AS kdv FROM BARKOD_TANIMLARI B JOIN STOKLAR S ON S.sto_kod = B.bar_stokkodu WHERE B.bar_kodu = @d ORDER BY S.sto_pasif_fl", barkod),
            ($@"SELECT TOP 1 S.sto_kod, S.sto_isim, S.sto_toptan_vergi, dbo.fn_VergiYuzde(S.sto_toptan_vergi) AS kdv FROM BARKOD_TANIMLARI B JOIN STOKLAR S ON S.sto_kod = B.bar_stokkodu WHERE B.bar_kodu = @d ORDER BY S.sto_pasif_fl", kod),
        };
        foreach (var (sql, deger) in sorgular)
        {
            // Blank inputs skip their query; if both are blank, null is returned without querying.
            if (string.IsNullOrWhiteSpace(deger)) continue;
            var sonuc = _kanal.Oku(sql, ("d", deger.Trim()));
            if (sonuc.Count == 1)
                return new Stok(sonuc[0].Metin("sto_kod"), sonuc[0].Metin("sto_isim"), sonuc[0].Sayi("kdv"), (int)sonuc[0].Tam("sto_toptan_vergi"));
        }
        return null;
    }

    /// <summary>Programda olmayan ürün için stok kartı açar. KDV dahil fiyat, Mikro'ya göre KDV hariç saklanır.</summary>
    private Stok? StokKartiAc(Satir satir, bool kdvDahil)
    {
        // The stock code falls back to the barcode and is cut to 25 characters; with neither
        // present no card is opened and null is returned.
        var kod = Kirp(((string.IsNullOrWhiteSpace(satir.StokKodu) ? satir.Barkod : satir.StokKodu) ?? "").Trim(), 25);
        if (kod == "")
            return null;
        // A line without a VAT rate gets 20% on the new card.
        var kdv = satir.KdvOrani > 0 ? satir.KdvOrani : 20m;
        // Only a VAT-inclusive line without its own rate is converted, e.g. 118 becomes 118 / 1.2
        // = 98.333...; a line with a rate keeps its price.
        var fiyat = kdvDahil && satir.KdvOrani == 0 ? satir.BirimFiyat / (1 + kdv / 100m) : satir.BirimFiyat;
        var ad = Kirp(satir.Ad.Trim() != "" ? satir.Ad.Trim() : kod, 254);
        // Throws when the rate has no tax code, before any card is written.
        var pntr = Vergi(kdv);
        _kanal.StokAc(new YeniStok(kod, ad, Kirp((satir.Barkod ?? "").Trim(), 50), pntr, kdv, fiyat));
        Gunluk.Yaz($"Mikro'da stok kartı açıldı: {kod} ({satir.Ad})");
        return new Stok(kod, ad, kdv, pntr);
    }

    /// <summary>KDV oranı → Mikro'daki vergi kodu (1-20).</summary>
    private int Vergi(decimal oran)
    {
        _vergiler ??= _kanal.Oku("SELECT v.p, dbo.fn_VergiYuzde(v.p) AS y FROM (VALUES (1),(2),(3),(4),(5),(6),(7),(8),(9),(10),(11),(12),(13),(14),(15),(16),(17),(18),(19),(20)) v(p) ORDER BY v.p")
            .Select(x => ((int)x.Tam("p"), x.Sayi("y"))).ToList();
        // Rates match after rounding both to 2 places, so 20 matches 20.00; the lowest matching
        // pointer wins.
        foreach (var (p, y) in _vergiler)
            if (Math.Round(y, 2) == Math.Round(oran, 2))
                return p;
        throw new BaglantiHatasi($"Mikro'da %{oran:0.##} KDV oranı tanımlı değil (Firma parametreleri → vergi oranları).");
    }

    /// <summary>Sipariş deposu → Mikro'daki depo numarası; bulunmasa varsayılan ya da ilk depo.</summary>
    private int DepoSec(string istenen)
    {
        var depolar = DepoListesi();
        // The requested depot is tried first, then the configured default; blank values are
        // skipped.
        foreach (var ara in new[] { istenen, _ayar.VarsayilanDepo })
        {
            if (string.IsNullOrWhiteSpace(ara))
                continue;
            if (DepoAra(depolar, ara) is { } p)
                return p;
        }
        // With no name or number match, the lowest depot number is used; an empty depot table
        // throws.
        return depolar.Count > 0 ? depolar.Keys.Min() : throw new BaglantiHatasi("Mikro'da depo tanımlı değil.");
    }

    /// <summary>Depo adı veya numarasıyla eşleştir.</summary>
    private static int? DepoAra(Dictionary<int, string> depolar, string ad)
    {
        ad = ad.Trim();
        // Matches a depot name ignoring case, or the depot number written as text; the first match
        // in dictionary order wins.
        foreach (var (p, a) in depolar)
            if (string.Equals(a, ad, StringComparison.OrdinalIgnoreCase) || p.ToString() == ad)
                return p;
        return null;
    }

    /// <summary>Web'deki depo adı Mikro'da yoksa eklemek şart: sessizce 1. depoya düşmek hatalı stok hareketine yol açabilirdi.</summary>
    private int DepoZorunlu(string ad) => DepoAra(DepoListesi(), ad)
        ?? throw new BaglantiHatasi($"Mikro'da '{ad}' adlı depo yok. Sitedeki depo kodunu Mikro'daki depo adıyla (ya da numarasıyla) aynı yapın.");

    /// <summary>Belge satırı: satır tutarı ve KDV tutarı hesaplanır.</summary>
    private BelgeSatiri SatirHesapla(Stok stok, decimal miktar, decimal netFiyat, decimal kdvOrani)
    {
        // Line amount and VAT are each rounded to 2 places, e.g. 3 × 33.3333 = 99.9999 → 100.00
        // with 20% VAT → 20.00. Vergi throws when the rate has no tax code.
        var tutar = Math.Round(miktar * netFiyat, 2);
        return new BelgeSatiri(stok.Kod, miktar, netFiyat, tutar, Vergi(kdvOrani),
            Math.Round(tutar * kdvOrani / 100m, 2));
    }

    /// <summary>
    /// The invoice number is series and order number, e.g. "A-1001", and the same pair identifies
    /// the document in the duplicate check and in SatisFaturasiIptal.
    /// </summary>
    public string SatisFaturasiYaz(Siparis s, string cariKodu, Ayarlar ayar)
    {
        var seri = Seri;
        var sira = s.SiparisNo;
        var faturaNo = $"{seri}-{sira}";

        // İdempotent: aynı sipariş için iki kez yazma
        if (_kanal.Oku("SELECT TOP 1 1 AS v FROM CARI_HESAP_HAREKETLERI WHERE cha_evrak_tip = 63 AND cha_evrakno_seri = @s AND cha_evrakno_sira = @n", ("s", seri), ("n", sira)).Count > 0)
            return faturaNo;

        // Checked only after the duplicate test, so a repeat call for an invoice already written
        // returns its number without this lookup.
        CariZorunlu(cariKodu);
        var aciklama = string.IsNullOrWhiteSpace(s.Pazaryeri) ? $"Web sipariş #{s.SiparisNo}" : s.Pazaryeri.Trim();
        var yazilmayanlar = new List<string>();

        // İndirim/kupon net fiyatlara yayılır.
        var urunToplami = s.Satirlar.Sum(x => x.Miktar * x.BirimFiyat);
        // Negative totals other than the four standard codes count as discount; their sum is
        // negative or zero.
        var indirim = s.Toplamlar.Where(x => x.Kod is not ("sub_total" or "tax" or "total" or "shipping") && x.Tutar < 0).Sum(x => x.Tutar);
        // Products of 200 with a discount of -20 give a factor 1 + (-20 / 200) = 0.9; a discount
        // larger than the total is clamped to 0.
        var yayilma = urunToplami > 0 ? Math.Max(0, 1 + indirim / urunToplami) : 1m;

        // Pazaryeri satırında KDV oranı gelmezse fiyat KDV dahil sayılır ve
        // stok kartındaki KDV oranıyla KDV'den arındırılır.
        var kdvDahil = !string.IsNullOrWhiteSpace(s.Pazaryeri);
        var satirlar = new List<BelgeSatiri>();
        foreach (var t in s.Satirlar)
        {
            // A stock card is created only when lookup fails and the setting allows it; otherwise
            // the whole invoice stops with an error before anything is written.
            var kart = StokBul(t.StokKodu, t.Barkod) ?? (ayar.StokKartiAc ? StokKartiAc(t, kdvDahil) : null)
                       ?? throw new BaglantiHatasi($"Mikro'da stok bulunamadı: {t.StokKodu} ({t.Ad}). Ürünün stok kodu sitedeki model koduyla aynı olmalı ya da Connect ayarlarında \"Programda olmayan ürün için stok kartı aç\" seçilmeli.");
            var kdv = t.KdvOrani;
            var birim = t.BirimFiyat;
            // For a marketplace line priced 120 with no rate and a card at 20%, VAT becomes 20 and
            // the net unit price 100.
            if (kdvDahil && kdv == 0 && kart.Kdv > 0) { kdv = kart.Kdv; birim /= 1 + kdv / 100m; }
            // Net price is rounded to 4 places but the line amount and VAT in SatirHesapla to 2, so the
            // invoice total can differ from the web total by small cents.
            satirlar.Add(SatirHesapla(kart, t.Miktar, Math.Round(birim * yayilma, 4), kdv));
        }

        // Nakliye satırı
        foreach (var toplam in s.Toplamlar)
        {
            // Shipping becomes a line on the configured shipping stock at its card's VAT; if that
            // stock is not found, the amount goes into the description instead.
            if (toplam.Kod == "shipping" && toplam.Tutar != 0)
            {
                var kargo = StokBul(ayar.KargoKodu, null);
                if (kargo != null)
                    satirlar.Add(SatirHesapla(kargo, 1, toplam.Tutar, kargo.Kdv));
                else
                    yazilmayanlar.Add($"{toplam.Baslik} {toplam.Tutar:0.00}");
            }
            else if (toplam.Kod is not ("sub_total" or "tax" or "total" or "shipping") && toplam.Tutar < 0 && urunToplami > 0)
                aciklama += $" | {toplam.Baslik} {toplam.Tutar:0.00} (fiyatlara yansıtıldı)";
            else if (toplam.Kod is not ("sub_total" or "tax" or "total" or "shipping") && toplam.Tutar != 0)
                yazilmayanlar.Add($"{toplam.Baslik} {toplam.Tutar:0.00}");
        }

        // Hiç satır yoksa boş fatura yazma.
        if (satirlar.Count == 0)
            throw new BaglantiHatasi("Belgede satır yok.");
        // Amounts that could not become lines are appended to the description and logged, so the
        // invoice is still written without them.
        if (yazilmayanlar.Count > 0)
        {
            aciklama += " | " + string.Join(", ", yazilmayanlar);
            Gunluk.Yaz("Uyarı: " + faturaNo + " faturasına yazılamayan tutarlar açıklamaya eklendi: " + string.Join(", ", yazilmayanlar));
        }

        // The depot here falls back through DepoSec rather than failing, and the description is
        // cut to 254 characters.
        _kanal.FaturaYaz(new FaturaBelgesi(seri, sira, Kirp("WEB" + s.SiparisNo, 50), s.Tarih, cariKodu, Kirp(aciklama, 254), DepoSec(s.TeslimDepo), satirlar));
        return faturaNo;
    }

    /// <summary>Web tahsilatını Mikro'da kasa tahsilatı olarak yazar. İdempotent: belge no ve cari ile aranır.</summary>
    public string TahsilatYaz(Tahsilat th, string cariKodu, Ayarlar ayar)
    {
        // The document number comes from the movement id, so the same payment always maps to the
        // same number.
        var belgeNo = Kirp("WEBT" + th.HareketId, 50);
        // İdempotent: aynı tahsilat Mikro'da zaten varsa ikinci kez yazma.
        if (_kanal.Oku("SELECT TOP 1 1 AS v FROM CARI_HESAP_HAREKETLERI WHERE cha_evrak_tip = 2 AND cha_belge_no = @b AND cha_kod = @c", ("b", belgeNo), ("c", cariKodu)).Count > 0)
            return belgeNo;

        CariZorunlu(cariKodu);
        var kasalar = Kasalar();
        // The configured cash desk matches by code ignoring case; otherwise the first listed one
        // is used, and none at all throws.
        var kasa = kasalar.FirstOrDefault(x => string.Equals(x, ayar.TahsilatKasasi.Trim(), StringComparison.OrdinalIgnoreCase))
                   ?? kasalar.FirstOrDefault()
                   ?? throw new BaglantiHatasi("Mikro'da kasa tanımlı değil; tahsilat yazılamadı. Mikro'da bir nakit kasası açın.");

        // Example: payment type "card" on order 55 gives "Web tahsilat (card) sipariş #55";
        // without an order the suffix is left out.
        var aciklama = "Web tahsilat (" + (th.OdemeSekli != "" ? th.OdemeSekli : "ödeme") + ")" + (th.SiparisNo > 0 ? $" sipariş #{th.SiparisNo}" : "");
        _kanal.TahsilatYaz(new TahsilatBelgesi(Seri, belgeNo, th.Tarih, cariKodu, kasa, th.Tutar, Kirp(aciklama, 254)));
        return belgeNo;
    }

    /// <summary>Teklif (verilen teklif) — iskonto fiyatlara yansıtılır.</summary>
    public string TeklifYaz(Teklif tk, string cariKodu, Ayarlar ayar)
    {
        // Non-alphanumeric characters are removed, e.g. quote "T-15/A" gives "WEBT15A", so numbers
        // differing only in punctuation map to the same document.
        var belgeNo = Kirp("WEB" + Regex.Replace(tk.TeklifNo, @"[^A-Za-z0-9]", ""), 50);
        // The duplicate check uses the document number only, across all customers.
        if (_kanal.Oku("SELECT TOP 1 1 AS v FROM VERILEN_TEKLIFLER WHERE tkl_belge_no = @b", ("b", belgeNo)).Count > 0)
            return belgeNo;

        CariZorunlu(cariKodu);
        var satirlar = tk.Satirlar.Select(satir =>
        {
            var kart = StokBul(satir.StokKodu, satir.Barkod)
                       ?? throw new BaglantiHatasi($"Mikro'da stok bulunamadı: {satir.StokKodu} ({satir.Ad}).");
            // The discount goes into each net price, e.g. 100 at 10% gives 90.0000, and every line
            // uses the quote's single VAT rate. Missing stock throws; no card is opened here.
            return SatirHesapla(kart, satir.Miktar, Math.Round(satir.BirimFiyat * (1 - tk.IskontoOrani / 100m), 4), tk.KdvOrani);
        }).ToList();
        var aciklama = tk.IskontoOrani > 0 ? $"Web teklif {tk.TeklifNo} | İskonto %{tk.IskontoOrani:0.##} fiyatlara işlendi" : "Web teklif " + tk.TeklifNo;
        _kanal.TeklifYaz(new TeklifBelgesi(Seri, belgeNo, tk.Tarih, cariKodu, aciklama, satirlar));
        return belgeNo;
    }

    /// <summary>Sipariş iptali/iadesi → Mikro'daki satış faturasını sil.</summary>
    public string SatisFaturasiIptal(SiparisIptali ip, Ayarlar ayar)
    {
        // Fatura no seri-sıra biçimindeyse seri ve sıra ondan alınır.
        var seri = Kirp(ayar.FaturaSeri.Trim(), 20);
        // Without a parsable invoice number, the configured series and the order number are used,
        // matching the number SatisFaturasiYaz builds.
        int sira = ip.SiparisNo;
        // The greedy first group keeps inner dashes, so "A-B-7" splits into series "A-B" and
        // number 7.
        var cozum = Regex.Match(ip.FaturaNo.Trim(), @"^(.*)-(\d+)$");
        if (cozum.Success)
        {
            seri = cozum.Groups[1].Value;
            sira = int.Parse(cozum.Groups[2].Value);
        }
        var faturaNo = $"{seri}-{sira}";
        var fat = _kanal.Oku("SELECT TOP 1 cha_Guid FROM CARI_HESAP_HAREKETLERI WHERE cha_evrak_tip = 63 AND cha_evrakno_seri = @s AND cha_evrakno_sira = @n", ("s", seri), ("n", sira));
        // A missing invoice is only logged and an empty string returned, so cancelling an order
        // that was never invoiced does not fail.
        if (fat.Count != 1)
        {
            Gunluk.Yaz($"Uyarı: iptal edilen sipariş #{ip.SiparisNo} için Mikro'da {faturaNo} faturası bulunamadı; işlem yapılmadı.");
            return "";
        }
        var guid = fat[0].Metin("cha_Guid");

        // E-belge olarak gönderilmiş fatura silinmez.
        var ebelge = _kanal.Oku("SELECT COUNT(*) AS n FROM E_FATURA_DETAYLARI WHERE efd_fat_uid = @g", ("g", guid));
        // Any e-document row for the invoice's GUID blocks deletion with an error.
        if (ebelge.Count == 1 && ebelge[0].Tam("n") > 0)
            throw new BaglantiHatasi($"{faturaNo} faturası e-belge olarak gönderilmiş; Mikro'da silinemez. Sipariş iptali için Mikro'da iade faturası kesin.");

        // The GUID from the lookup is passed with the series and number to the channel's delete.
        _kanal.FaturaSil(seri, sira, guid);
        return faturaNo;
    }

    /// <summary>Stok düzeltmesi Mikro stok fişine işlenir. İdempotent: belge no'yla aranır.</summary>
    public string StokDuzeltmesiYaz(StokDuzeltme d)
    {
        // The duplicate check covers both slip types 0 and 12, since the sign of the difference
        // decides which one is written.
        var belge = "WEBSD" + d.HareketId;
        // A zero difference returns the number without writing anything.
        if (FisVar(belge, "0, 12") || d.Fark == 0) return belge;
        var stok = StokBul(d.StokKodu, d.Barkod) ?? throw new BaglantiHatasi($"Mikro'da stok bulunamadı: {d.StokKodu} ({d.Ad}).");
        var depo = DepoZorunlu(d.Depo);
        // The sign chooses the slip's type codes and the quantity is written as an absolute value,
        // e.g. 8 → 5 gives 3 with the decrease codes; the same depot is passed in both depot
        // positions.
        var artis = d.Fark > 0;
        _kanal.StokFisiYaz(new StokFisi(artis ? 12 : 0, !artis ? 1 : 0, 0,
            Seri, belge, d.Tarih, $"Web panel stok düzeltmesi ({d.Onceki:0.##} → {d.Sonraki:0.##})",
            stok.Kod, Math.Abs(d.Fark), stok.KdvPntr, depo, depo));
        return belge;
    }

    public string DepoTransferiYaz(DepoTransferi tr)
    {
        var belge = "WEBTR" + tr.TransferId;
        // Duplicate check on slip type 2 for this transfer's number.
        if (FisVar(belge, "2")) return belge;
        var stok = StokBul(tr.StokKodu, tr.Barkod) ?? throw new BaglantiHatasi($"Mikro'da stok bulunamadı: {tr.StokKodu} ({tr.Ad}).");
        // Both depots must match exactly and the stock must exist, so these errors surface even
        // for a transfer that would then be skipped.
        var kaynak = DepoZorunlu(tr.KaynakDepo);
        var hedef = DepoZorunlu(tr.HedefDepo);
        // A non-positive quantity or the same depot on both ends writes nothing but still returns
        // the document number.
        if (tr.Miktar <= 0 || kaynak == hedef) return belge;
        var aciklama = "Web panel depo transferi" + (tr.Aciklama.Trim() is { Length: > 0 } a ? ": " + a : "");
        _kanal.StokFisiYaz(new StokFisi(2, 2, 6, Seri, belge, tr.Tarih, Kirp(aciklama, 100), stok.Kod, tr.Miktar, stok.KdvPntr, hedef, kaynak));
        return belge;
    }

    /// <summary>
    /// The type list is pasted into the SQL text as an IN list; callers pass fixed literals such as
    /// "0, 12".
    /// </summary>
    private bool FisVar(string belge, string evrakTipleri) => _kanal.Oku(
        "SELECT TOP 1 1 AS v FROM STOK_HAREKETLERI WHERE sth_belge_no = @b AND sth_evraktip IN (" + evrakTipleri + ")", ("b", belge)).Count > 0;

    /// <summary>
    /// Cuts to at most n characters; shorter strings come back unchanged.
    /// </summary>
    private static string Kirp(string s, int n) => s.Length <= n ? s : s[..n];

    public void Dispose() => _kanal.Dispose();
}

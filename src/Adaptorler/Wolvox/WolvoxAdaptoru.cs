/*
 * Implements the accounting adapter over a SQL Server company database. Read methods (Stoklar,
 * Cariler, Bakiyeler, Depolar, Kasalar) each open a short-lived connection with no transaction.
 * Write methods open one Oturum with a transaction, run their lookups and checks inside it, insert
 * rows through Oturum.Ekle, and commit with Onayla as the last database step. Any exception before
 * Onayla leaves the transaction uncommitted, and disposing the Oturum rolls it back, so a document
 * is either written in full or not at all. Metin, Sayi and Tam turn raw column values into trimmed
 * text, decimals and longs, mapping database nulls to empty text or zero.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;
using BrataDor.Core;

namespace BrataDor.Adaptorler.Wolvox;

/// <summary>
/// AKINSOFT Wolvox 9 adaptörü: şirketin o yılki veritabanına SQL Server üzerinden doğrudan yazar.
/// Wolvox'ta kimlik kolonu yok; her satırın BLKODU'su yazan işlemin içinde kilitli MAX + 1 ile alınır.
/// </summary>
public sealed class WolvoxAdaptoru : IMuhasebeAdaptoru
{
    /// <summary>
    /// Written to the ENTEGRASYON column of every STOKHR and CARIHR row that StokHareketi and
    /// CariHareketi insert.
    /// </summary>
    private const string Kaynak = "BrataDor";
    /// <summary>
    /// Supplies the server, database and invoice series used by Ac and Seri. Write methods also
    /// receive an Ayarlar argument for per-call options such as default depot and cash box.
    /// </summary>
    private readonly Ayarlar _ayar;

    public WolvoxAdaptoru(Ayarlar ayar)
    {
        _ayar = ayar;
    }

    public string ProgramAdi => "Wolvox";

    /// <summary>
    /// Prefixes every sales invoice number. For example, series " WEB " and order 1452 give
    /// "WEB-1452". SatisFaturasiIptal rebuilds the same shape from ayar.FaturaSeri, so both must
    /// trim and cut the series the same way.
    /// </summary>
    private string Seri => Kirp(_ayar.FaturaSeri.Trim(), 20);

    public void Dene()
    {
        // TEKLIF/TEKLIFHR exist only with the offer module, so they are not required.
        var n = Oku("SELECT COUNT(*) FROM sys.tables WHERE name IN ('STOK','STOK_FIYAT','STOKHR','DEPO','CARI','CARIHR','KASA','KASAHR','FATURA','FATURAHR')");
        // The check passes only when the count is exactly 10, meaning all listed tables are
        // present.
        if (Tam(n[0][0]) != 10)
            throw new BaglantiHatasi("Seçilen veritabanı bir Wolvox şirket veritabanı değil.");
    }

    /// <summary>
    /// Names come back in BLKODU order, so the first entry is the depot SatisFaturasiYaz falls back
    /// to.
    /// </summary>
    public List<string> Depolar() { using var o = Ac(); return Adlar(o, "DEPO", "DEPO_ADI"); }

    /// <summary>
    /// The first entry is the cash box TahsilatYaz falls back to when the configured one is not
    /// found.
    /// </summary>
    public List<string> Kasalar() { using var o = Ac(); return Adlar(o, "KASA", "KASA_ADI"); }

    /// <summary>Aktif depo ya da kasa adları BLKODU sırasıyla (ilki "ilk depo/kasa").</summary>
    private static List<string> Adlar(Oturum o, string tablo, string kolon) => o
        .Oku($"SELECT {kolon} FROM {tablo} WHERE ISNULL(AKTIF, 1) = 1 ORDER BY BLKODU")
        .Select(r => Metin(r[0])).Where(x => x != "").ToList();

    /// <summary>Adaylardan listede ilk bulunanın listedeki yazılışı (büyük/küçük harf ayırmadan).</summary>
    private static string? Bul(List<string> adlar, params string[] adaylar) => adaylar
        .Select(a => adlar.FirstOrDefault(x => x.Equals(a.Trim(), StringComparison.OrdinalIgnoreCase))).FirstOrDefault(x => x != null);

    /// <summary>
    /// Builds products keyed by BLKODU from two queries on one connection. The first query reads
    /// active cards with their first sales-price-1 row. The second sums incoming minus outgoing
    /// quantities per stock and depot from non-deleted movements and adds them into that product's
    /// Depolar.
    /// </summary>
    public List<MuhasebeStogu> Stoklar(bool yalnizWebdeGorunsun)
    {
        using var o = Ac();
        // Satış fiyatı 1; Wolvox fiyatında KDV dahil bilgisi yok, KDV hariç sayılır.
        var urunler = new Dictionary<long, MuhasebeStogu>();
        // A card with no matching price row yields null in column 6, so Fiyat stays null rather
        // than 0. When yalnizWebdeGorunsun is true, only cards with WEBDE_GORUNSUN = 1 are read,
        // and their movements alone are summed below.
        foreach (var r in o.Oku($@"SELECT S.BLKODU, S.STOKKODU, S.STOK_ADI, S.BARKODU, S.BIRIMI, S.KDV_ORANI,
                (SELECT TOP 1 F.FIYATI FROM STOK_FIYAT F WHERE F.BLSTKODU = S.BLKODU AND F.ALIS_SATIS = 2 AND F.FIYAT_NO = 1 ORDER BY F.BLKODU)
            FROM STOK S WHERE ISNULL(S.AKTIF, 1) = 1 AND S.STOKKODU <> ''{(yalnizWebdeGorunsun ? " AND S.WEBDE_GORUNSUN = 1" : "")}"))
            urunler[Tam(r[0])] = new MuhasebeStogu
            {
                Kod = Metin(r[1]), Ad = Metin(r[2]), Barkod = Metin(r[3]), Birim = Metin(r[4]), Kdv = Sayi(r[5]),
                Fiyat = r[6] == null ? null : Sayi(r[6]),
            };
        // Movements of passive or filtered-out stocks and of unknown depots are skipped.
        var depolar = Adlar(o, "DEPO", "DEPO_ADI");
        // Depot names are matched case-insensitively via Bul and stored under the spelling from
        // DEPO, so groups spelled differently add into one key. For example, 10 in and 3 out under
        // "merkez" plus 2 in under "Merkez" give Depolar["Merkez"] = 9.
        foreach (var r in o.Oku("SELECT BLSTKODU, DEPO_ADI, SUM(ISNULL(KPB_GMIK, 0) - ISNULL(KPB_CMIK, 0)) FROM STOKHR WHERE ISNULL(SILINDI, 0) = 0 GROUP BY BLSTKODU, DEPO_ADI"))
            if (urunler.TryGetValue(Tam(r[0]), out var u) && Bul(depolar, Metin(r[1])) is { } ad)
                u.Depolar[ad] = u.Depolar.GetValueOrDefault(ad) + Sayi(r[2]);
        return urunler.Values.ToList();
    }

    /// <summary>Silinmemiş cariler BLKODU sırasıyla; No = BLKODU.</summary>
    public List<MuhasebeCarisi> Cariler(long sonrakiNo) => Oku(@"SELECT BLKODU, CARIKODU, TICARI_UNVANI, ADI_SOYADI, E_MAIL, CEP_TEL, TEL1,
            VERGI_DAIRESI, VERGI_NO, ADRESI_1, ILI_1, ILCESI_1
        FROM CARI WHERE BLKODU > @no AND ISNULL(SILINDI, 0) = 0 AND CARIKODU <> '' ORDER BY BLKODU", ("no", sonrakiNo))
        .Select(r => new MuhasebeCarisi
        {
            No = Tam(r[0]), Kod = Metin(r[1]), Unvan = Metin(r[2]) is { Length: > 0 } u ? u : Metin(r[3]),
            AdSoyad = Metin(r[3]) is { Length: > 0 } a ? a : Metin(r[2]), Email = Metin(r[4]),
            Telefon = Metin(r[5]) is { Length: > 0 } c ? c : Metin(r[6]), VergiDairesi = Metin(r[7]), VergiNo = Metin(r[8]),
            Adres = Metin(r[9]), Il = Metin(r[10]), Ilce = Metin(r[11]),
        }).ToList();

    /// <summary>Cari koduna göre borç − alacak, silinmiş hareketler hariç.</summary>
    public Dictionary<string, decimal> Bakiyeler()
    {
        // Lookups ignore case. If the query returns two codes differing only in case, the later
        // row replaces the earlier one.
        var sozluk = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        // Positive means the customer owes. For example, debits 1,000.00 and credits 250.00 give
        // 750.00, rounded to two decimals.
        foreach (var r in Oku(@"SELECT C.CARIKODU, SUM(ISNULL(H.KPB_BTUT, 0) - ISNULL(H.KPB_ATUT, 0))
            FROM CARIHR H JOIN CARI C ON C.BLKODU = H.BLCRKODU WHERE ISNULL(H.SILINDI, 0) = 0 GROUP BY C.CARIKODU"))
            sozluk[Metin(r[0])] = Math.Round(Sayi(r[1]), 2);
        return sozluk;
    }

    /// <summary>
    /// Returns the code of the lowest-BLKODU non-deleted account whose column equals the value, or
    /// null when there is none. The column name is interpolated into the SQL, and callers here pass
    /// only the fixed names CARIKODU and E_MAIL.
    /// </summary>
    private static string? CariBul(Oturum o, string kolon, string deger) => o.Oku(
        $"SELECT TOP 1 CARIKODU FROM CARI WHERE {kolon} = @d AND ISNULL(SILINDI, 0) = 0 ORDER BY BLKODU", ("d", deger)) is [var r, ..] ? Metin(r[0]) : null;

    /// <summary>
    /// Lookups and the insert share one transaction. Matching is tried by code first, then by email
    /// (skipped for program-defined codes), and only then is a new account opened.
    /// </summary>
    public string CariBulVeyaAc(Musteri m, string onEk)
    {
        using var o = Ac(islem: true);
        // A code that finds no account does not stop the search; the email and insert steps still
        // follow.
        if (!string.IsNullOrWhiteSpace(m.CariKodu) && CariBul(o, "CARIKODU", m.CariKodu.Trim()) is { } kodla)
            return kodla;
        // A code with no customer id is a Wolvox-defined account: never matched by email, code used as given.
        var wolvoxTanimi = m.CustomerId == 0 && !string.IsNullOrWhiteSpace(m.CariKodu);
        // A program-defined code that did not match above skips this step and goes straight to the
        // insert with that code.
        if (!wolvoxTanimi && !string.IsNullOrWhiteSpace(m.Email) && CariBul(o, "E_MAIL", m.Email.Trim()) is { } epostayla)
            return epostayla;
        // New codes are the prefix plus the customer id padded to six digits; for example, prefix
        // "W" and id 42 give "W000042". If that code exists, even on a deleted account, the loop
        // below tries "W000042-2", then "-3", until one is free. Program-defined codes are only
        // cut to 30 characters and are not checked.
        var kod = wolvoxTanimi ? Kirp(m.CariKodu.Trim(), 30) : onEk + m.CustomerId.ToString("D6");
        // Deleted accounts count as taken too.
        if (!wolvoxTanimi)
            for (var i = 2; o.Oku("SELECT TOP 1 1 FROM CARI WHERE CARIKODU = @k", ("k", kod)).Count > 0; i++)
                kod = onEk + m.CustomerId.ToString("D6") + "-" + i;
        // When Unvan is empty, AdSoyad is used as the trade name. All text is cut to the column
        // widths used here, so longer input is stored truncated.
        o.Ekle("CARI", ("CARIKODU", kod), ("TICARI_UNVANI", Kirp(m.Unvan != "" ? m.Unvan : m.AdSoyad, 100)), ("ADI", Kirp(m.Ad.Trim(), 50)),
            ("SOYADI", Kirp(m.Soyad.Trim(), 50)), ("ADI_SOYADI", Kirp(m.AdSoyad, 100)), ("E_MAIL", Kirp(m.Email.Trim(), 100)),
            ("CEP_TEL", Kirp(m.Telefon.Trim(), 20)), ("VERGI_DAIRESI", Kirp(m.VergiDairesi, 50)),
            ("VERGI_NO", Kirp(m.VergiNo, 20)), ("ADRESI_1", Kirp(m.Adres, 200)), ("ILI_1", Kirp(m.Il, 30)), ("ILCESI_1", Kirp(m.Ilce, 30)),
            ("ULKESI_1", "TÜRKİYE"), ("KAYIT_TARIHI", DateTime.Now), ("AKTIF", 1), ("SILINDI", 0));
        // Without this commit, disposing the Oturum rolls the new account back.
        o.Onayla();
        Gunluk.Yaz("Wolvox'ta cari açıldı: " + kod);
        return kod;
    }

    /// <summary>CariZorunlu'nun kolonlarının FATURA'daki adları, aynı sırayla.</summary>
    private static readonly string[] FaturaCariKolonlari = ["BLCRKODU", "CARIKODU", "TICARI_UNVANI", "ADI_SOYADI", "VERGI_DAIRESI", "VERGI_NO", "E_MAIL", "CEP_TEL", "ADRESI", "ILI", "ILCESI"];

    /// <summary>
    /// Returns columns in the order FaturaCariKolonlari expects. Index 0 is BLKODU, used as the
    /// account reference by FaturaYaz, CariHareketi and TEKLIF, and index 2 is the trade name.
    /// Throwing here aborts the caller's transaction before anything is inserted.
    /// </summary>
    private static object?[] CariZorunlu(Oturum o, string kod) => o.Oku(
        @"SELECT TOP 1 BLKODU, CARIKODU, TICARI_UNVANI, ADI_SOYADI, VERGI_DAIRESI, VERGI_NO, E_MAIL, CEP_TEL, ADRESI_1, ILI_1, ILCESI_1
          FROM CARI WHERE CARIKODU = @k AND ISNULL(SILINDI, 0) = 0 ORDER BY BLKODU", ("k", kod)).FirstOrDefault()
        ?? throw new BaglantiHatasi($"Wolvox'ta '{kod}' kodlu cari bulunamadı.");

    /// <summary>Yeni: bu işlemde açılan kart (işlem onaylanınca günlüğe yazılır).</summary>
    private sealed record Stok(long No, string Kod, string Ad, string Barkod, string Birim, decimal Kdv, bool Yeni = false);

    /// <summary>
    /// One document line. Fiyat is the net unit price after any discount spread, and Kdv is the VAT
    /// percent written on the line.
    /// </summary>
    private sealed record Kalem(Stok Stok, decimal Miktar, decimal Fiyat, decimal Kdv)
    {
        /// <summary>
        /// Line net is rounded to cents; for example, 3 × 33.3333 = 99.9999 becomes 100.00.
        /// </summary>
        public decimal Tutar => Math.Round(Miktar * Fiyat, 2);
        /// <summary>
        /// VAT is computed on the already rounded line total, so 100.00 at 20 gives 20.00.
        /// FaturaYaz sums these per-line values, so invoice VAT can differ by cents from VAT on the
        /// net sum.
        /// </summary>
        public decimal KdvTutari => Math.Round(Tutar * Kdv / 100m, 2);
    }

    /// <summary>Stok kodu, yoksa barkod, en son stok kodu barkod olarak aranır.</summary>
    private static Stok? StokBul(Oturum o, string? kod, string? barkod)
    {
        // Order decides the winner: a code match beats a barcode match, and the code tried as a
        // barcode comes last. Within one search, active cards (null AKTIF counts as active) come
        // before inactive ones, then the lowest BLKODU. Blank values are skipped.
        foreach (var (kolon, deger) in new[] { ("STOKKODU", kod), ("BARKODU", barkod), ("BARKODU", kod) })
            if (!string.IsNullOrWhiteSpace(deger) && o.Oku($"SELECT TOP 1 BLKODU, STOKKODU, STOK_ADI, BARKODU, BIRIMI, KDV_ORANI FROM STOK WHERE {kolon} = @d ORDER BY ISNULL(AKTIF, 1) DESC, BLKODU",
                    ("d", deger.Trim())) is [var r, ..])
                return new Stok(Tam(r[0]), Metin(r[1]), Metin(r[2]), Metin(r[3]), Metin(r[4]), Sayi(r[5]));
        return null;
    }

    /// <summary>Programda olmayan ürüne stok kartı ve KDV hariç satış fiyatı 1 açar.</summary>
    private static Stok? StokKartiAc(Oturum o, Satir satir, bool kdvDahil)
    {
        // Falls back to the barcode when the stock code is blank. With both blank, null is
        // returned and the caller throws its stock-not-found error.
        var kod = Kirp(((string.IsNullOrWhiteSpace(satir.StokKodu) ? satir.Barkod : satir.StokKodu) ?? "").Trim(), 30);
        if (kod == "")
            return null;
        // As in Mikro: no VAT rate means 20%, and only then is a gross price reduced to net.
        var kdv = satir.KdvOrani > 0 ? satir.KdvOrani : 20m;
        // For example, gross 120 with no rate becomes rate 20 and net 100. A line carrying a rate
        // of 18 keeps its price unchanged even when prices are gross.
        var fiyat = kdvDahil && satir.KdvOrani == 0 ? satir.BirimFiyat / (1 + kdv / 100m) : satir.BirimFiyat;
        var ad = Kirp(satir.Ad.Trim() != "" ? satir.Ad.Trim() : kod, 100);
        var barkod = Kirp((satir.Barkod ?? "").Trim(), 30);
        // The card is inserted first and its sales-price row then points back to the new BLKODU.
        // Both rows are in the caller's transaction, so a later failure removes the card too.
        var no = o.Ekle("STOK", ("STOKKODU", kod), ("STOK_ADI", ad), ("BARKODU", barkod), ("BIRIMI", "ADET"), ("KDV_ORANI", kdv),
            ("AKTIF", 1), ("WEBDE_GORUNSUN", 1), ("KAYIT_TARIHI", DateTime.Now));
        o.Ekle("STOK_FIYAT", ("BLSTKODU", no), ("FIYATI", Math.Round(fiyat, 4)), ("ALIS_SATIS", 2), ("FIYAT_NO", 1), ("TANIMI", "SATIŞ FİYATI 1"), ("BIRIMI", "ADET"));
        // Yeni = true lets SatisFaturasiYaz log the card after the commit.
        return new Stok(no, kod, ad, barkod, "ADET", kdv, true);
    }

    /// <summary>Web'deki depo Wolvox'ta olmalı: sessizce ilk depoya düşmek hatalı stok hareketi yazardı.</summary>
    private static string DepoZorunlu(Oturum o, string ad) => Bul(Adlar(o, "DEPO", "DEPO_ADI"), ad)
        ?? throw new BaglantiHatasi($"Wolvox'ta '{ad}' adlı depo yok. Sitedeki depo kodunu Wolvox'taki depo adıyla aynı yapın.");

    /// <summary>
    /// Steps in order: duplicate check, account, discount spread, item lines, shipping and other
    /// totals, depot, then the invoice. Next come one outgoing stock movement per line and one
    /// debit account movement, all committed together.
    /// </summary>
    public string SatisFaturasiYaz(Siparis s, string cariKodu, Ayarlar ayar)
    {
        var faturaNo = $"{Seri}-{s.SiparisNo}";
        using var o = Ac(islem: true);
        // İdempotent: silinmemiş aynı numaralı satış faturası varsa ikinci kez yazma.
        if (o.Oku("SELECT TOP 1 1 FROM FATURA WHERE FATURA_NO = @f AND FATURA_DURUMU = 1 AND ISNULL(SILINDI, 0) = 0", ("f", faturaNo)).Count > 0)
            return faturaNo;

        var cari = CariZorunlu(o, cariKodu);
        var aciklama = string.IsNullOrWhiteSpace(s.Pazaryeri) ? $"Web sipariş #{s.SiparisNo}" : s.Pazaryeri.Trim();
        var yazilmayanlar = new List<string>();

        // İndirim/kupon fiyatlara Mikro'daki gibi yayılır: ürünler 200, kupon -50 → çarpan 0,75 (en az 0).
        var urunToplami = s.Satirlar.Sum(x => x.Miktar * x.BirimFiyat);
        // Negative totals other than the four fixed codes count as discount. For example, coupons
        // of −30 and −70 give indirim −100.
        var indirim = s.Toplamlar.Where(x => x.Kod is not ("sub_total" or "tax" or "total" or "shipping") && x.Tutar < 0).Sum(x => x.Tutar);
        // With products of 400 and indirim −100, the factor is 0.75. A discount larger than the
        // products clamps the factor to 0, and a zero product total leaves the factor at 1.
        var yayilma = urunToplami > 0 ? Math.Max(0, 1 + indirim / urunToplami) : 1m;

        // Pazaryeri fiyatı KDV oranı gelmezse KDV dahil sayılır, kartın oranıyla arındırılır.
        var kdvDahil = !string.IsNullOrWhiteSpace(s.Pazaryeri);
        var kalemler = new List<Kalem>();
        foreach (var t in s.Satirlar)
        {
            // A missing card is opened only when ayar.StokKartiAc is set. Otherwise, or when the
            // line has neither code nor barcode, the whole invoice fails and nothing is written.
            var kart = StokBul(o, t.StokKodu, t.Barkod) ?? (ayar.StokKartiAc ? StokKartiAc(o, t, kdvDahil) : null)
                       ?? throw new BaglantiHatasi($"Wolvox'ta stok bulunamadı: {t.StokKodu} ({t.Ad}). Ürünün stok kodu sitedeki model koduyla aynı olmalı ya da Connect ayarlarında \"Programda olmayan ürün için stok kartı aç\" seçilmeli.");
            var kdv = t.KdvOrani;
            var birim = t.BirimFiyat;
            // For a marketplace line without a rate, the card's rate is used and the gross price
            // is netted: 118 with card rate 18 becomes 100. A card rate of 0 leaves both the price
            // and the rate at 0.
            if (kdvDahil && kdv == 0 && kart.Kdv > 0) { kdv = kart.Kdv; birim /= 1 + kdv / 100m; }
            // The spread is applied after netting and rounded to four decimals; for example, 100 ×
            // 0.75 = 75.0000.
            kalemler.Add(new Kalem(kart, t.Miktar, Math.Round(birim * yayilma, 4), kdv));
        }

        // Nakliye kargo kartına satır olur; kart yoksa tutarı açıklamaya yazılır.
        foreach (var toplam in s.Toplamlar)
        {
            // Marks totals that are not subtotal, tax, total or shipping.
            var diger = toplam.Kod is not ("sub_total" or "tax" or "total" or "shipping");
            // Shipping becomes a one-unit line at the amount as given, with no spread or netting,
            // using the cargo card's VAT rate.
            if (toplam.Kod == "shipping" && toplam.Tutar != 0)
            {
                if (StokBul(o, ayar.KargoKodu, null) is { } kargo)
                    kalemler.Add(new Kalem(kargo, 1, toplam.Tutar, kargo.Kdv));
                else
                    yazilmayanlar.Add($"{toplam.Baslik} {toplam.Tutar:0.00}");
            }
            else if (diger && toplam.Tutar < 0 && urunToplami > 0)
                aciklama += $" | {toplam.Baslik} {toplam.Tutar:0.00} (fiyatlara yansıtıldı)";
            else if (diger && toplam.Tutar != 0)
                yazilmayanlar.Add($"{toplam.Baslik} {toplam.Tutar:0.00}");
        }

        // Throws before any insert when no line exists, for example an order with no items and no
        // cargo card.
        if (kalemler.Count == 0)
            throw new BaglantiHatasi("Belgede satır yok.");
        if (yazilmayanlar.Count > 0)
        {
            aciklama += " | " + string.Join(", ", yazilmayanlar);
            Gunluk.Yaz("Uyarı: " + faturaNo + " faturasına yazılamayan tutarlar açıklamaya eklendi: " + string.Join(", ", yazilmayanlar));
        }

        // Depo: siparişinki, yoksa varsayılan, yoksa ilk depo. Fatura, stok çıkışları ve cari borcu tek işlemde.
        var depolar = Adlar(o, "DEPO", "DEPO_ADI");
        // Tries the order's depot first, then the default depot, each matched ignoring case, and
        // finally the first active depot.
        var depo = Bul(depolar, s.TeslimDepo, ayar.VarsayilanDepo) ?? depolar.FirstOrDefault()
                   ?? throw new BaglantiHatasi("Wolvox'ta depo tanımlı değil. Wolvox'ta bir depo açın.");
        var tarih = Gun(s.Tarih);
        // The returned gross total becomes the account debit below.
        var genel = FaturaYaz(o, faturaNo, tarih, cari, 1, aciklama, kalemler, depo);
        foreach (var k in kalemler)
            StokHareketi(o, k.Stok.No, tarih, false, k.Miktar, k.Fiyat, depo, faturaNo, aciklama);
        // Type 9 with the invoice gross as debit raises the customer's balance in Bakiyeler by
        // that total.
        CariHareketi(o, cari, tarih, 9, faturaNo, aciklama, genel, 0m, "");
        o.Onayla();
        // Cards are logged only after the commit, so a rolled-back card is never reported.
        foreach (var k in kalemler.Where(x => x.Stok.Yeni))
            Gunluk.Yaz($"Wolvox'ta stok kartı açıldı: {k.Stok.Kod} ({k.Stok.Ad})");
        return faturaNo;
    }

    /// <summary>FATURA (KDV hariç fiyatlarla) ve FATURAHR; genel toplamı döndürür.</summary>
    private decimal FaturaYaz(Oturum o, string no, DateTime tarih, object?[] cari, int durum, string aciklama, List<Kalem> kalemler, string depo)
    {
        // Header totals are sums of per-line rounded values from Kalem.
        var net = kalemler.Sum(x => x.Tutar);
        var kdv = kalemler.Sum(x => x.KdvTutari);
        // Account columns come from CariZorunlu's row. BLKODU stays numeric and the rest pass
        // through Metin, so null fields are written as empty strings.
        var fatura = o.Ekle("FATURA", [("FATURA_NO", no), ("FATURA_SERI", Seri), ("TARIHI", tarih), ("VADESI", tarih),
            .. FaturaCariKolonlari.Select((k, i) => (k, i == 0 ? cari[0] : Metin(cari[i]))),
            ("FATURA_DURUMU", durum), ("KDV_DURUMU", 0), ("TOPLAM_ARA_KPB", net), ("TOPLAM_KDV_KPB", kdv), ("TOPLAM_GENEL_KPB", net + kdv),
            ("ACIKLAMA", Kirp(aciklama, 100)), ("IPTAL", 0), ("SILINDI", 0)]);
        // Each detail row points to the header through BLFTKODU, and lines are numbered from 1.
        // The unit price goes into both price columns, since Kalem prices are already net.
        foreach (var (k, i) in kalemler.Select((k, i) => (k, i)))
            o.Ekle("FATURAHR", ("BLFTKODU", fatura), ("BLSTKODU", k.Stok.No), ("STOKKODU", k.Stok.Kod), ("STOK_ADI", k.Stok.Ad),
                ("BARKODU", k.Stok.Barkod), ("MIKTARI", k.Miktar), ("BIRIMI", k.Stok.Birim), ("KDV_ORANI", k.Kdv), ("KDV_TUTARI", k.KdvTutari),
                ("KPB_FIYATI", k.Fiyat), ("KPB_KDV_HARICFY", k.Fiyat), ("KPB_TOPLAM_TUTAR", k.Tutar), ("KPB_KDVLI_TUTAR", k.Tutar + k.KdvTutari),
                ("DEPO_ADI", depo), ("SIRA_NO", i + 1), ("EVRAK_NO", no));
        return net + kdv;
    }

    /// <summary>Stok hareketi: giriş (TUTAR_TURU 1, KPB_GMIK) ya da çıkış (TUTAR_TURU 0, KPB_CMIK).</summary>
    private static void StokHareketi(Oturum o, long stok, DateTime tarih, bool giris, decimal miktar, decimal fiyat, string depo, string evrakNo, string aciklama) =>
        o.Ekle("STOKHR", ("BLSTKODU", stok), ("TARIHI", tarih), ("TUTAR_TURU", giris ? 1 : 0), ("MIKTARI", miktar),
            ("KPB_GMIK", giris ? miktar : 0m), ("KPB_CMIK", giris ? 0m : miktar), ("KPB_FIYATI", fiyat), ("DEPO_ADI", depo),
            ("EVRAK_NO", evrakNo), ("ACIKLAMA", Kirp(aciklama, 100)), ("SILINDI", 0), ("IADE", 0), ("DEVIR", 0), ("ENTEGRASYON", Kaynak));

    /// <summary>Cari hareketi: fatura (ISLEM_TURU 9) borç, kasa tahsilatı (3) alacak olarak.</summary>
    private static void CariHareketi(Oturum o, object?[] cari, DateTime tarih, int tur, string evrakNo, string aciklama, decimal borc, decimal alacak, string kasa) =>
        o.Ekle("CARIHR", ("BLCRKODU", cari[0]), ("TARIHI", tarih), ("VADESI", tarih), ("ISLEM_TURU", tur), ("EVRAK_NO", evrakNo),
            ("ACIKLAMA", Kirp(aciklama, 100)), ("KPB_BTUT", borc), ("KPB_ATUT", alacak), ("KASA_ADI", kasa), ("FATURA_DURUMU", tur == 9 ? 1 : 0),
            ("ENTEGRASYON", Kaynak), ("SILINDI", 0));

    /// <summary>Web tahsilatı kasaya nakit tahsilat olarak; belge no ve cariyle bir kez.</summary>
    public string TahsilatYaz(Tahsilat th, string cariKodu, Ayarlar ayar)
    {
        // For example, movement id 77 gives "WEBT77". The check below requires both this number
        // and the account code, so a payment is skipped only if it was already written for the
        // same account.
        var belgeNo = "WEBT" + th.HareketId;
        using var o = Ac(islem: true);
        if (o.Oku("SELECT TOP 1 1 FROM CARIHR H JOIN CARI C ON C.BLKODU = H.BLCRKODU WHERE H.EVRAK_NO = @b AND C.CARIKODU = @c",
                ("b", belgeNo), ("c", cariKodu)).Count > 0)
            return belgeNo;

        var cari = CariZorunlu(o, cariKodu);
        var kasalar = Adlar(o, "KASA", "KASA_ADI");
        // Uses the configured cash box matched ignoring case, otherwise the first active one.
        var kasa = Bul(kasalar, ayar.TahsilatKasasi) ?? kasalar.FirstOrDefault()
                   ?? throw new BaglantiHatasi("Wolvox'ta kasa tanımlı değil; tahsilat yazılamadı. Wolvox'ta bir kasa açın.");
        // For example, method "Kredi Kartı" and order 15 give "Web tahsilat (Kredi Kartı) sipariş
        // #15". An empty method becomes "ödeme", and order 0 omits the order part.
        var aciklama = Kirp("Web tahsilat (" + (th.OdemeSekli != "" ? th.OdemeSekli : "ödeme") + ")" + (th.SiparisNo > 0 ? $" sipariş #{th.SiparisNo}" : ""), 100);
        var tarih = Gun(th.Tarih);
        // The account credit (type 3) is paired with a KASAHR incoming row of the same amount and
        // document number.
        CariHareketi(o, cari, tarih, 3, belgeNo, aciklama, 0m, th.Tutar, kasa);
        o.Ekle("KASAHR", ("KASA_ADI", kasa), ("TARIHI", tarih), ("EVRAK_NO", belgeNo), ("ACIKLAMA", aciklama),
            ("KPB_GLTUT", th.Tutar), ("KPB_GDTUT", 0m), ("SILINDI", 0));
        o.Onayla();
        return belgeNo;
    }

    /// <summary>
    /// Teklif, iskonto fiyatlara yansıtılarak. Teklif modülü yoksa FATURA/FATURAHR'ye FATURA_DURUMU 0
    /// ile: 0 Wolvox'un fatura türlerinden (1–7) değil, satış sayılmaz; CARIHR ve STOKHR yazılmaz.
    /// </summary>
    public string TeklifYaz(Teklif tk, string cariKodu, Ayarlar ayar)
    {
        // Non-alphanumeric characters are removed, so "T-17/B" becomes "WEBT17B", then cut to 30
        // characters.
        var belgeNo = Kirp("WEB" + Regex.Replace(tk.TeklifNo, @"[^A-Za-z0-9]", ""), 30);
        using var o = Ac(islem: true);
        // The duplicate check looks where the offer is stored: TEKLIF when the module exists,
        // otherwise status-0 FATURA rows.
        if (o.Oku(ayar.TeklifModuluVar ? "SELECT TOP 1 1 FROM TEKLIF WHERE TEKLIF_NO = @b" : "SELECT TOP 1 1 FROM FATURA WHERE FATURA_NO = @b AND FATURA_DURUMU = 0",
                ("b", belgeNo)).Count > 0)
            return belgeNo;

        var cari = CariZorunlu(o, cariKodu);
        // Every line must match an existing card, because no card is opened here. The discount
        // percent lowers each unit price (200 at 10% gives 180.0000), and all lines take the
        // offer's single VAT rate.
        var kalemler = tk.Satirlar.Select(x => new Kalem(
            StokBul(o, x.StokKodu, x.Barkod) ?? throw new BaglantiHatasi($"Wolvox'ta stok bulunamadı: {x.StokKodu} ({x.Ad})."),
            x.Miktar, Math.Round(x.BirimFiyat * (1 - tk.IskontoOrani / 100m), 4), tk.KdvOrani)).ToList();
        var aciklama = tk.IskontoOrani > 0 ? $"Web teklif {tk.TeklifNo} | İskonto %{tk.IskontoOrani:0.##} fiyatlara işlendi" : "Web teklif " + tk.TeklifNo;
        var tarih = Gun(tk.Tarih);
        // Without the module, the offer goes through FaturaYaz with status 0 and an empty depot
        // name.
        if (!ayar.TeklifModuluVar)
            FaturaYaz(o, belgeNo, tarih, cari, 0, aciklama, kalemler, "");
        else
        {
            // The header stores the gross total, and detail rows reference it through BLTKKODU.
            var teklif = o.Ekle("TEKLIF", ("TEKLIF_NO", belgeNo), ("TARIHI", tarih), ("BLCRKODU", cari[0]), ("TICARI_UNVANI", Metin(cari[2])),
                ("ACIKLAMA", Kirp(aciklama, 100)), ("TOPLAM_GENEL_KPB", kalemler.Sum(x => x.Tutar + x.KdvTutari)), ("KAYIT_TARIHI", DateTime.Now), ("SILINDI", 0));
            foreach (var (k, i) in kalemler.Select((k, i) => (k, i)))
                o.Ekle("TEKLIFHR", ("BLTKKODU", teklif), ("SIRA_NO", i + 1), ("STOKKODU", k.Stok.Kod), ("STOK_ADI", k.Stok.Ad), ("MIKTARI", k.Miktar),
                    ("BIRIMI", k.Stok.Birim), ("KPB_FIYATI", k.Fiyat), ("KDV_ORANI", k.Kdv), ("KPB_KDVLI_TUTAR", k.Tutar + k.KdvTutari));
        }
        o.Onayla();
        return belgeNo;
    }

    /// <summary>Sipariş iptali: satış faturası, cari ve stok hareketleriyle silinmiş işaretlenir.</summary>
    public string SatisFaturasiIptal(SiparisIptali ip, Ayarlar ayar)
    {
        // "seri-sıra" ise ondan (sıradaki baştaki sıfırlar atılır), değilse ayardaki seri ve sipariş no'dan.
        var cozum = Regex.Match(ip.FaturaNo.Trim(), @"^(.*)-0*(\d+)$");
        // For example, "WEB-00123" becomes "WEB-123" with leading zeros dropped. Input with no
        // trailing "-digits" is rebuilt from the settings series and the order number.
        var faturaNo = cozum.Success ? $"{cozum.Groups[1].Value}-{cozum.Groups[2].Value}" : $"{Kirp(ayar.FaturaSeri.Trim(), 20)}-{ip.SiparisNo}";
        using var o = Ac(islem: true);
        // Reads every status-1 invoice with this number, deleted or not.
        var fat = o.Oku("SELECT ISNULL(SILINDI, 0) FROM FATURA WHERE FATURA_NO = @f AND FATURA_DURUMU = 1", ("f", faturaNo));
        // When no invoice exists, the case is logged and an empty string is returned without
        // committing.
        if (fat.Count == 0)
        {
            Gunluk.Yaz($"Uyarı: iptal edilen sipariş #{ip.SiparisNo} için Wolvox'ta {faturaNo} faturası bulunamadı; işlem yapılmadı.");
            return "";
        }
        // Writes only when at least one matching invoice is not yet deleted. If all are already
        // deleted, nothing changes and the number is still returned.
        if (fat.Any(r => Tam(r[0]) == 0))
        {
            // Marks the header, the type-9 account movement and every stock movement with this
            // number in one transaction.
            o.Yaz(@"UPDATE FATURA SET SILINDI = 1, IPTAL = 1 WHERE FATURA_NO = @f AND FATURA_DURUMU = 1;
                UPDATE CARIHR SET SILINDI = 1 WHERE EVRAK_NO = @f AND ISLEM_TURU = 9;
                UPDATE STOKHR SET SILINDI = 1 WHERE EVRAK_NO = @f", ("f", faturaNo));
            o.Onayla();
        }
        return faturaNo;
    }

    /// <summary>Stok düzeltmesi: farkın işaretine göre tek giriş ya da çıkış; evrak no'yla bir kez.</summary>
    public string StokDuzeltmesiYaz(StokDuzeltme d)
    {
        // For example, movement id 9 gives "WEBSD9". EvrakVar looks for this number in STOKHR.
        var belge = "WEBSD" + d.HareketId;
        using var o = Ac(islem: true);
        // A zero difference writes nothing but counts as done.
        if (EvrakVar(o, belge) || d.Fark == 0) return belge;
        var stok = StokBul(o, d.StokKodu, d.Barkod) ?? throw new BaglantiHatasi($"Wolvox'ta stok bulunamadı: {d.StokKodu} ({d.Ad}).");
        // A positive difference becomes an incoming movement and a negative one an outgoing
        // movement of the absolute quantity (−4 goes out as 4). The depot must exist, or the call
        // throws and nothing is written.
        StokHareketi(o, stok.No, Gun(d.Tarih), d.Fark > 0, Math.Abs(d.Fark), 0m, DepoZorunlu(o, d.Depo), belge,
            $"Web panel stok düzeltmesi ({d.Onceki:0.##} → {d.Sonraki:0.##})");
        o.Onayla();
        return belge;
    }

    /// <summary>Depo transferi: aynı evrak no'lu kaynaktan çıkış ve hedefe giriş.</summary>
    public string DepoTransferiYaz(DepoTransferi tr)
    {
        var belge = "WEBTR" + tr.TransferId;
        using var o = Ac(islem: true);
        if (EvrakVar(o, belge)) return belge;
        var stok = StokBul(o, tr.StokKodu, tr.Barkod) ?? throw new BaglantiHatasi($"Wolvox'ta stok bulunamadı: {tr.StokKodu} ({tr.Ad}).");
        var kaynak = DepoZorunlu(o, tr.KaynakDepo);
        var hedef = DepoZorunlu(o, tr.HedefDepo);
        // Depots are resolved first: a missing one fails even a zero or same-depot transfer.
        if (tr.Miktar <= 0 || kaynak == hedef) return belge;
        var aciklama = "Web panel depo transferi" + (tr.Aciklama.Trim() is { Length: > 0 } a ? ": " + a : "");
        // Outgoing from the source and incoming to the target share one number, so EvrakVar finds
        // the transfer on a retry.
        StokHareketi(o, stok.No, Gun(tr.Tarih), false, tr.Miktar, 0m, kaynak, belge, aciklama);
        StokHareketi(o, stok.No, Gun(tr.Tarih), true, tr.Miktar, 0m, hedef, belge, aciklama);
        o.Onayla();
        return belge;
    }

    /// <summary>
    /// Searches STOKHR only, including rows marked deleted.
    /// </summary>
    private static bool EvrakVar(Oturum o, string belge) => o.Oku("SELECT TOP 1 1 FROM STOKHR WHERE EVRAK_NO = @b", ("b", belge)).Count > 0;

    /// <summary>
    /// With islem true, the Oturum begins a transaction that every later command on it joins.
    /// </summary>
    private Oturum Ac(bool islem = false)
    {
        var c = new SqlConnection(SqlSunucu.BaglantiMetni(_ayar, _ayar.Veritabani));
        try { c.Open(); }
        catch (SqlException ex)
        {
            // Disposed here because no Oturum takes ownership of a connection that failed to open.
            c.Dispose();
            // 18456: login failed, 4060: database cannot be opened; -1, 2, 53: server not reached.
            throw new BaglantiHatasi(ex.Number switch
            {
                18456 => "Veritabanı kullanıcı adı veya şifresi hatalı.",
                4060 => $"'{_ayar.Veritabani}' veritabanı açılamadı (yok ya da bu kullanıcının yetkisi yok).",
                -1 or 2 or 53 => $"SQL Server'a ulaşılamadı ({_ayar.Sunucu}). Sunucu adını ve SQL Server servisinin çalıştığını kontrol edin.",
                _ => "Veritabanı hatası: " + ex.Message,
            });
        }
        return new Oturum(c, islem);
    }

    /// <summary>
    /// A one-off read on its own connection, with no transaction.
    /// </summary>
    private List<object?[]> Oku(string sql, params (string, object?)[] p) { using var o = Ac(); return o.Oku(sql, p); }

    /// <summary>Bağlantı ve istenirse işlemi (okumalar da içinde); onaylanmayan işlem geri alınır.</summary>
    private sealed class Oturum(SqlConnection c, bool islem) : IDisposable
    {
        /// <summary>
        /// Begins as soon as the Oturum is built, so all reads after it, including the MAX in Ekle,
        /// run inside the transaction.
        /// </summary>
        private readonly SqlTransaction? _t = islem ? c.BeginTransaction() : null;

        /// <summary>
        /// Copies every row into an array with DBNull as null and disposes the reader before
        /// returning, so the next command can run on the same connection.
        /// </summary>
        public List<object?[]> Oku(string sql, params (string Ad, object? Deger)[] p)
        {
            using var cmd = Komut(sql, p);
            using var r = cmd.ExecuteReader();
            var satirlar = new List<object?[]>();
            while (r.Read())
            {
                var s = new object?[r.FieldCount];
                for (var i = 0; i < s.Length; i++) s[i] = r.IsDBNull(i) ? null : r.GetValue(i);
                satirlar.Add(s);
            }
            return satirlar;
        }

        public void Yaz(string sql, params (string Ad, object? Deger)[] p) { using var cmd = Komut(sql, p); cmd.ExecuteNonQuery(); }

        /// <summary>
        /// Satırı yeni BLKODU ile ekler. UPDLOCK + HOLDLOCK eşzamanlı yazanı işlem bitene dek bekletir,
        /// ikisi aynı MAX'ı okuyamaz. Tablo ve kolon adları yalnız bu sınıftaki sabitlerden gelir.
        /// </summary>
        public long Ekle(string tablo, params (string Kolon, object? Deger)[] alanlar)
        {
            // For example, a table max of 41 gives 42 and an empty table gives 1. The range lock
            // holds until the transaction ends, so a second writer waits instead of reading the
            // same max.
            var blkodu = Tam(Oku($"SELECT ISNULL(MAX(BLKODU), 0) + 1 FROM {tablo} WITH (UPDLOCK, HOLDLOCK)")[0][0]);
            (string Kolon, object? Deger)[] hepsi = [("BLKODU", blkodu), .. alanlar];
            // Parameters are named after the columns, so each column may appear only once.
            Yaz($"INSERT INTO {tablo} ({string.Join(", ", hepsi.Select(x => x.Kolon))}) VALUES ({string.Join(", ", hepsi.Select(x => "@" + x.Kolon))})", hepsi);
            return blkodu;
        }

        /// <summary>
        /// Valid only on an Oturum opened with a transaction, because _t is null otherwise.
        /// </summary>
        public void Onayla() => _t!.Commit();

        private SqlCommand Komut(string sql, (string Ad, object? Deger)[] p)
        {
            // Five-minute timeout; each command is bound to the transaction when there is one.
            var cmd = new SqlCommand(sql, c, _t) { CommandTimeout = 300 };
            // Null values are sent as DBNull.
            foreach (var (ad, deger) in p) cmd.Parameters.AddWithValue("@" + ad, deger ?? DBNull.Value);
            return cmd;
        }

        /// <summary>
        /// Disposing an uncommitted transaction rolls it back before the connection closes.
        /// </summary>
        public void Dispose() { _t?.Dispose(); c.Dispose(); }
    }

    // Hesaplanan kolonlar bigint ya da float gelebilir; NULL → 0/"".
    private static string Metin(object? v) => Convert.ToString(v, CultureInfo.InvariantCulture)?.Trim() ?? "";
    /// <summary>
    /// Uses the invariant culture, so numbers stored as text must use "." as the decimal separator.
    /// </summary>
    private static decimal Sayi(object? v) => v == null ? 0m : Convert.ToDecimal(v, CultureInfo.InvariantCulture);
    private static long Tam(object? v) => v == null ? 0 : Convert.ToInt64(v, CultureInfo.InvariantCulture);

    /// <summary>Belge günü; tarihsiz iş bugüne (datetime 1753'ten öncesini almaz).</summary>
    private static DateTime Gun(DateTime t) => t == default ? DateTime.Today : t.Date;

    /// <summary>
    /// Cuts to at most n characters; for example, ("ABCDEF", 4) gives "ABCD".
    /// </summary>
    private static string Kirp(string s, int n) => s.Length <= n ? s : s[..n];

    /// <summary>
    /// Holds nothing to release, since connections are opened and disposed within each call.
    /// </summary>
    public void Dispose() { }
}

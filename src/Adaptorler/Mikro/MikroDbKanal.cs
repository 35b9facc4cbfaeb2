/*
 * Writes records straight into the SQL Server database's tables and runs ad-hoc reads. The records
 * are current accounts, stock items, invoices, collections, offers and stock slips, and an invoice
 * can also be deleted. Each write runs inside Islem, which opens one connection and transaction
 * and commits only after the whole action returns. Rows start as case-insensitive name-to-value
 * dictionaries seeded by Ortak, and Ekle turns them into INSERTs over every real column of the
 * table, filling unset columns with a type default. The version/program stamp and each table's
 * column list are read once and cached for the instance's lifetime.
 */
#pragma warning disable CA1416
using System.Data;
using Microsoft.Data.SqlClient;
using BrataDor.Core;

namespace BrataDor.Adaptorler.Mikro;

/// <summary>Mikro'yu doğrudan SQL Server üzerinden yazar.</summary>
internal sealed class MikroDbKanal : MikroKanal
{
    /// <summary>
    /// These numbers are written into each row's _fileid column by Ortak, and Aciklama also stores
    /// them as egk_dosyano.
    /// </summary>
    private const int CariDosya = 31, AdresDosya = 32, StokDosya = 13, BarkodDosya = 15, FiyatDosya = 228;
    private const int ChaDosya = 51, SthDosya = 16, TeklifDosya = 100, AciklamaDosya = 66, EbelgeDosya = 597;

    private readonly Ayarlar _ayar;
    private (string Surum, int Program)? _imza;                     // ilk satırdan alınır, bir kez
    /// <summary>
    /// Column lists per table name, filled by Kolonlar and never refreshed, so a table altered
    /// while this instance lives keeps its old column list.
    /// </summary>
    private readonly Dictionary<string, List<Kolon>> _kolonlar = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Default values for the stock row's "muh" columns. StokAc copies them in first and then
    /// overwrites them with non-blank values from the newest existing stock row.
    /// </summary>
    private static readonly Dictionary<string, string> StokMuhasebeKodlari = new(StringComparer.OrdinalIgnoreCase)
    {
        ["sto_muh_kod"] = "153",
        ["sto_muh_Iade_kod"] = "153",
        ["sto_muh_sat_muh_kod"] = "600",
        ["sto_muh_satIadmuhkod"] = "610",
        ["sto_muh_sat_isk_kod"] = "611",
        ["sto_muh_aIiskmuhkod"] = "153",
        ["sto_muh_satmalmuhkod"] = "621",
        ["sto_yurtdisi_satmuhk"] = "601",
        ["sto_ilavemasmuhkod"] = "153",
        ["sto_yatirimtesmuhkod"] = "258",
        ["sto_depsatmuhkod"] = "600",
        ["sto_depsatmalmuhkod"] = "621",
        ["sto_bagortsatmuhkod"] = "600",
        ["sto_bagortsatIadmuhkod"] = "610",
        ["sto_bagortsatIskmuhkod"] = "611",
        ["sto_satfiyfarkmuhkod"] = "600",
        ["sto_yurtdisisatmalmuhkod"] = "621",
        ["sto_bagortsatmalmuhkod"] = "621",
        ["sto_sifirbedsatmalmuhkod"] = "760",
        ["sto_ihrackayitlisatismuhkod"] = "601",
        ["sto_ihrackayitlisatismaliyetimuhkod"] = "621",
    };

    public MikroDbKanal(Ayarlar ayar)
    {
        _ayar = ayar;
    }

    private SqlConnection Ac()
    {
        // SqlSunucu.BaglantiMetni builds the connection string from the settings and the database
        // name held in _ayar.Veritabani.
        var c = new SqlConnection(SqlSunucu.BaglantiMetni(_ayar, _ayar.Veritabani));
        try { c.Open(); }
        catch (SqlException ex)
        {
            // The failed connection is disposed before the friendlier BaglantiHatasi replaces the
            // SqlException. Exceptions other than SqlException pass through unchanged.
            c.Dispose();
            var mesaj = ex.Number switch
            {
                18456              => "Veritabanı kullanıcı adı veya şifresi hatalı.",
                4060               => $"'{_ayar.Veritabani}' veritabanı açılamadı (yok ya da bu kullanıcının yetkisi yok).",
                -1 or 2 or 53      => $"SQL Server'a ulaşılamadı ({_ayar.Sunucu}). Sunucu adını ve SQL Server servisinin çalıştığını kontrol edin.",
                _                  => "Veritabanı hatası: " + ex.Message,
            };
            throw new BaglantiHatasi(mesaj);
        }
        return c;
    }

    /// <summary>
    /// Only opens and disposes a connection, so any failure reaches the caller as the same
    /// BaglantiHatasi message that Ac builds.
    /// </summary>
    public override void Dene() { using var c = Ac(); }

    public override List<Kayit> Oku(string sql, params (string, object?)[] p)
    {
        using var c = Ac();
        // The timeout is 300 seconds, so long reports are not cut off at the 30-second default.
        using var cmd = new SqlCommand(sql, c) { CommandTimeout = 300 };
        // Each parameter name gets an "@" prefix, so callers pass bare names, and a null value is
        // sent as DBNull.
        foreach (var (ad, deger) in p) cmd.Parameters.AddWithValue("@" + ad, deger ?? DBNull.Value);
        using var r = cmd.ExecuteReader();
        var hepsi = new List<Kayit>();
        while (r.Read())
        {
            var k = new Kayit();
            for (var i = 0; i < r.FieldCount; i++)
                k[r.GetName(i)] = r.IsDBNull(i) ? null : r.GetValue(i);
            hepsi.Add(k);
        }
        return hepsi;
    }

    /// <summary>Boş tarih — Delphi TDateTime epoch'u.</summary>
    private static readonly DateTime BosTarih = new(1899, 12, 30);

    public override void CariAc(YeniCari y)
    {
        // Both the account row and its address row sit in one transaction, so a failed address
        // insert leaves no orphan account.
        Islem((c, t) =>
        {
            var a = Ortak(c, t, "cari", CariDosya);
            a["cari_kod"] = y.Kod; a["cari_unvan1"] = y.Unvan;
            a["cari_doviz_cinsi1"] = a["cari_doviz_cinsi2"] = 255;
            a["cari_vade_fark_yuz"] = 25; a["cari_KurHesapSekli"] = 1;
            a["cari_vdaire_adi"] = y.VergiDairesi; a["cari_vdaire_no"] = y.VergiNo;
            // Fatura and sevk address number 1 point at the single address row inserted below with
            // adr_adres_no = 1.
            a["cari_satis_fk"] = 1; a["cari_fatura_adres_no"] = a["cari_sevk_adres_no"] = 1;
            a["cari_kaydagiristarihi"] = DateTime.Today; a["cari_EMail"] = y.Email;
            a["cari_CepTel"] = y.CepTel;
            a["cari_TeminatMekAlacakMuhKodu"] = "910"; a["cari_TeminatMekBorcMuhKodu"] = "912";
            a["cari_VerilenDepozitoTeminatMuhKodu"] = "226"; a["cari_AlinanDepozitoTeminatMuhKodu"] = "326";
            a["cari_EftHesapNum"] = a["cari_EftHesapNum1"] = a["cari_EftHesapNum2"] = 1;
            Ekle(c, t, "CARI_HESAPLAR", a);

            var adr = Ortak(c, t, "adr", AdresDosya);
            adr["adr_cari_kod"] = y.Kod; adr["adr_adres_no"] = 1; adr["adr_cadde"] = y.Adres;
            adr["adr_ilce"] = y.Ilce; adr["adr_il"] = y.Il; adr["adr_ulke"] = "TÜRKİYE"; adr["adr_tel_no1"] = y.Tel;
            Ekle(c, t, "CARI_HESAP_ADRESLERI", adr);
        });
    }

    public override void StokAc(YeniStok y)
    {
        Islem((c, t) =>
        {
            var a = Ortak(c, t, "sto", StokDosya);
            // The static defaults go in first, so a database with no suitable stock row still gets
            // every listed column.
            foreach (var (alan, kod) in StokMuhasebeKodlari) a[alan] = kod;

            // Copies every non-blank string column whose name contains "muh" from the newest stock
            // row that has a sto_muh_kod. Because the dictionary is case-insensitive, these values
            // replace the defaults, and extra names only matter if the table has such a column.
            using (var cmd = new SqlCommand("SELECT TOP 1 * FROM STOKLAR WHERE sto_muh_kod <> '' " +
                                           "ORDER BY sto_create_date DESC", c, t))
            using (var r = cmd.ExecuteReader())
                if (r.Read())
                    for (var i = 0; i < r.FieldCount; i++)
                        if (r.GetName(i).Contains("muh", StringComparison.OrdinalIgnoreCase) && !r.IsDBNull(i) &&
                            r.GetValue(i) is string v && v.Trim() != "")
                            a[r.GetName(i)] = v;

            // UPDLOCK with HOLDLOCK keeps the range locked until commit, so two concurrent StokAc
            // calls cannot get the same PLU number. For example, a current maximum of 41 gives 42,
            // and an empty table gives 1.
            using (var cmd = new SqlCommand("SELECT ISNULL(MAX(sto_plu_no), 0) + 1 FROM STOKLAR " +
                                           "WITH (UPDLOCK, HOLDLOCK)", c, t))
                a["sto_plu_no"] = Convert.ToInt32(cmd.ExecuteScalar());

            a["sto_kod"] = y.Kod; a["sto_isim"] = y.Ad;
            a["sto_birim1_ad"] = "Adet"; a["sto_birim1_katsayi"] = 1;
            a["sto_perakende_vergi"] = a["sto_toptan_vergi"] = y.KdvPntr;
            a["sto_raf_etiketli"] = a["sto_etiket_bas"] = 1;
            a["sto_otvbirimi"] = 1;
            a["sto_webe_gonderilecek_fl"] = true;
            Ekle(c, t, "STOKLAR", a);

            // A barcode row is written only for a non-empty barcode. It is flagged as master with
            // unit pointer 1.
            if (y.Barkod != "")
            {
                var ba = Ortak(c, t, "bar", BarkodDosya);
                ba["bar_kodu"] = y.Barkod; ba["bar_stokkodu"] = y.Kod;
                ba["bar_birimpntr"] = 1; ba["bar_master"] = true;
                Ekle(c, t, "BARKOD_TANIMLARI", ba);
            }
            var fiy = Ortak(c, t, "sfiyat", FiyatDosya);
            fiy["sfiyat_stokkod"] = y.Kod; fiy["sfiyat_listesirano"] = 1;
            // Math.Round uses its default midpoint-to-even rule to four decimal places before the
            // price goes into list 1.
            fiy["sfiyat_birim_pntr"] = 1; fiy["sfiyat_fiyati"] = Math.Round(y.Fiyat, 4);
            Ekle(c, t, "STOK_SATIS_FIYAT_LISTELERI", fiy);
        });
    }

    public override void FaturaYaz(FaturaBelgesi f)
    {
        Islem((c, t) =>
        {
            var tarih = f.Tarih.Date;
            var head = Ortak(c, t, "cha", ChaDosya);
            // The header's generated Guid ties the invoice together: it becomes sth_fat_uid on
            // every line and ebh_related_uid on the e-document row, which is what FaturaSil
            // deletes by.
            var uid = (Guid)head["cha_Guid"]!;
            // The series and sequence come from the caller here, unlike the other writers, which
            // compute the sequence with Sira.
            head["cha_evrak_tip"] = 63; head["cha_evrakno_seri"] = f.Seri; head["cha_evrakno_sira"] = f.Sira;
            head["cha_tarihi"] = tarih; head["cha_tip"] = 0; head["cha_cinsi"] = 6;
            head["cha_belge_no"] = f.BelgeNo; head["cha_belge_tarih"] = tarih; head["cha_aciklama"] = f.Aciklama;
            head["cha_kod"] = head["cha_ciro_cari_kodu"] = f.CariKod;
            head["cha_d_kur"] = head["cha_altd_kur"] = head["cha_karsid_kur"] = 1;
            // cha_meblag is the gross total and cha_aratoplam the net total. For example, a net of
            // 100 with 20 tax stores 120 and 100.
            head["cha_meblag"] = f.Net + f.Kdv; head["cha_aratoplam"] = f.Net;
            head["cha_uuid"] = Guid.NewGuid().ToString().ToUpperInvariant(); head["cha_adres_no"] = 1;
            // Line taxes are summed per tax pointer into cha_vergi1 to cha_vergi10. For example,
            // two lines with pointer 4 and tax 18 and 2 give cha_vergi4 = 20. Pointers outside
            // 1–10 are left out of the header.
            foreach (var grup in f.Satirlar.GroupBy(x => x.KdvPntr).Where(g => g.Key is >= 1 and <= 10))
                head["cha_vergi" + grup.Key] = grup.Sum(x => x.Kdv);
            Ekle(c, t, "CARI_HESAP_HAREKETLERI", head);

            // Line numbers start at 0 and rise by one per line in input order.
            var no = 0;
            foreach (var s in f.Satirlar)
            {
                var a = Ortak(c, t, "sth", SthDosya);
                a["sth_tarih"] = tarih; a["sth_tip"] = 1; a["sth_cins"] = 0; a["sth_evraktip"] = 4;
                a["sth_evrakno_seri"] = f.Seri; a["sth_evrakno_sira"] = f.Sira; a["sth_satirno"] = no++;
                a["sth_belge_no"] = f.BelgeNo; a["sth_belge_tarih"] = tarih;
                a["sth_stok_kod"] = s.StokKod;
                for (var i = 2; i <= 10; i++) a["sth_isk_mas" + i] = 1;
                a["sth_cari_kodu"] = f.CariKod;
                a["sth_har_doviz_kuru"] = a["sth_alt_doviz_kuru"] = a["sth_stok_doviz_kuru"] = 1;
                a["sth_miktar"] = a["sth_miktar2"] = s.Miktar; a["sth_birim_pntr"] = 1;
                a["sth_birimfiyat"] = s.BirimFiyat; a["sth_tutar"] = s.Tutar;
                a["sth_vergi_pntr"] = s.KdvPntr; a["sth_vergi"] = s.Kdv;
                // The same depot goes into both the incoming and outgoing depot fields of each
                // line.
                a["sth_fat_uid"] = uid; a["sth_giris_depo_no"] = a["sth_cikis_depo_no"] = f.Depo;
                a["sth_malkbl_sevk_tarihi"] = tarih; a["sth_adres_no"] = 1;
                a["sth_satis_fiyat_doviz_kuru"] = 1;
                Ekle(c, t, "STOK_HAREKETLERI", a);
            }

            // Only the type and the link to the header Guid are set. Every other e-document column
            // takes Ekle's defaults.
            var ebh = Ortak(c, t, "ebh", EbelgeDosya);
            ebh["ebh_hareket_tipi"] = 1; ebh["ebh_related_uid"] = uid;
            Ekle(c, t, "EBELGE_EVRAK_HAREKETLERI", ebh);
        });
    }

    public override void TahsilatYaz(TahsilatBelgesi y)
    {
        Islem((c, t) =>
        {
            var tarih = y.Tarih.Date;
            // The next sequence number is scoped to collection documents (type 2) of this series.
            // The lock is held until commit, so parallel collections cannot collide.
            var sira = Sira(c, t, "SELECT ISNULL(MAX(cha_evrakno_sira), 0) + 1 FROM CARI_HESAP_HAREKETLERI " +
                                  "WITH (UPDLOCK, HOLDLOCK) WHERE cha_evrak_tip = 2 AND cha_evrakno_seri = @s", y.Seri);
            var a = Ortak(c, t, "cha", ChaDosya);
            a["cha_evrak_tip"] = 2; a["cha_evrakno_seri"] = y.Seri; a["cha_evrakno_sira"] = sira;
            a["cha_tarihi"] = tarih; a["cha_tip"] = 1; a["cha_cinsi"] = 0;
            a["cha_belge_no"] = y.BelgeNo; a["cha_belge_tarih"] = tarih; a["cha_aciklama"] = y.Aciklama;
            a["cha_kod"] = y.CariKod;
            a["cha_d_kur"] = a["cha_altd_kur"] = a["cha_karsid_kur"] = 1;
            a["cha_kasa_hizmet"] = 4; a["cha_kasa_hizkod"] = y.KasaKod;
            a["cha_meblag"] = a["cha_aratoplam"] = y.Tutar;
            // The due date is stored as an integer holding the date's digits in yyyyMMdd order.
            a["cha_vade"] = int.Parse(tarih.ToString("yyyyMMdd"));
            Ekle(c, t, "CARI_HESAP_HAREKETLERI", a);
            // Writes the description as a separate row keyed by file number, type 2, series and
            // sequence, and skips it when the text is blank.
            Aciklama(c, t, ChaDosya, 2, 1, y.Seri, sira, y.Aciklama);
        });
    }

    public override void TeklifYaz(TeklifBelgesi y)
    {
        Islem((c, t) =>
        {
            var tarih = y.Tarih.Date;
            // Offers number by series alone. All lines of one offer share this sequence and are
            // told apart by tkl_satirno.
            var sira = Sira(c, t, "SELECT ISNULL(MAX(tkl_evrakno_sira), 0) + 1 FROM VERILEN_TEKLIFLER " +
                                  "WITH (UPDLOCK, HOLDLOCK) WHERE tkl_evrakno_seri = @s", y.Seri);
            var no = 0;
            foreach (var s in y.Satirlar)
            {
                var a = Ortak(c, t, "tkl", TeklifDosya);
                a["tkl_stok_kod"] = s.StokKod; a["tkl_cari_kod"] = y.CariKod;
                a["tkl_evrakno_seri"] = y.Seri; a["tkl_evrakno_sira"] = sira; a["tkl_satirno"] = no++;
                a["tkl_evrak_tarihi"] = tarih; a["tkl_belge_no"] = y.BelgeNo; a["tkl_belge_tarih"] = tarih;
                a["tkl_baslangic_tarihi"] = tarih;
                a["tkl_Brut_fiyat"] = s.Tutar; a["tkl_Birimfiyati"] = s.BirimFiyat;
                a["tkl_miktar"] = s.Miktar; a["tkl_doviz_kur"] = a["tkl_alt_doviz_kur"] = 1;
                a["tkl_vergi_pntr"] = s.KdvPntr; a["tkl_vergi"] = s.Kdv; a["tkl_birim_pntr"] = 1;
                Ekle(c, t, "VERILEN_TEKLIFLER", a);
            }
            // The description is written even when the offer has no lines, as long as the text is
            // not blank.
            Aciklama(c, t, TeklifDosya, 0, 0, y.Seri, sira, y.Aciklama);
        });
    }

    public override void StokFisiYaz(StokFisi y)
    {
        Islem((c, t) =>
        {
            var tarih = y.Tarih.Date;
            // Sequence numbers are scoped to both the document type and the series, and Sira binds
            // y.EvrakTip to @e.
            var sira = Sira(c, t, "SELECT ISNULL(MAX(sth_evrakno_sira), 0) + 1 FROM STOK_HAREKETLERI " +
                                  "WITH (UPDLOCK, HOLDLOCK) WHERE sth_evraktip = @e AND sth_evrakno_seri = @s",
                            y.Seri, y.EvrakTip);
            var a = Ortak(c, t, "sth", SthDosya);
            a["sth_tarih"] = tarih; a["sth_tip"] = y.Tip; a["sth_cins"] = y.Cins;
            a["sth_evraktip"] = y.EvrakTip; a["sth_evrakno_seri"] = y.Seri; a["sth_evrakno_sira"] = sira;
            a["sth_belge_no"] = y.BelgeNo; a["sth_belge_tarih"] = tarih;
            a["sth_stok_kod"] = y.StokKod; a["sth_aciklama"] = y.Aciklama;
            a["sth_har_doviz_kuru"] = a["sth_alt_doviz_kuru"] = a["sth_stok_doviz_kuru"] = 1;
            a["sth_miktar"] = a["sth_miktar2"] = y.Miktar; a["sth_birim_pntr"] = 1;
            a["sth_vergi_pntr"] = y.KdvPntr;
            a["sth_giris_depo_no"] = y.GirisDepo;
            a["sth_cikis_depo_no"] = y.CikisDepo;
            a["sth_malkbl_sevk_tarihi"] = tarih; a["sth_adres_no"] = 1;
            Ekle(c, t, "STOK_HAREKETLERI", a);
            Aciklama(c, t, SthDosya, y.EvrakTip, 0, y.Seri, sira, y.Aciklama);
        });
    }

    public override void FaturaSil(string seri, int sira, string guid)
    {
        Islem((c, t) =>
        {
            // The batch deletes invoice lines and e-document rows by Guid, then payment-term rows
            // (only if that table exists), descriptions and finally the header. The values 51 and
            // 63 match ChaDosya and the invoice type set in FaturaYaz.
            const string sql = """
                DELETE FROM STOK_HAREKETLERI WHERE sth_fat_uid = @g;
                DELETE FROM EBELGE_EVRAK_HAREKETLERI WHERE ebh_related_uid = @g;
                IF OBJECT_ID('CARI_HAREKET_ODEME_VADELERI') IS NOT NULL DELETE FROM CARI_HAREKET_ODEME_VADELERI WHERE cop_evrak_tip = 63 AND cop_evrakno_seri = @s AND cop_evrakno_sira = @n;
                DELETE FROM EVRAK_ACIKLAMALARI WHERE egk_dosyano = 51 AND egk_evr_tip = 63 AND egk_evr_seri = @s AND egk_evr_sira = @n;
                DELETE FROM CARI_HESAP_HAREKETLERI WHERE cha_Guid = @g;
                """;
            using var cmd = new SqlCommand(sql, c, t);
            // Guid.Parse throws on a malformed string before any SQL runs, and since Islem never
            // commits, nothing is changed.
            cmd.Parameters.AddWithValue("@g", Guid.Parse(guid));
            cmd.Parameters.AddWithValue("@s", seri);
            cmd.Parameters.AddWithValue("@n", sira);
            cmd.ExecuteNonQuery();
        });
    }

    // ---- altyapı ----

    private void Islem(Action<SqlConnection, SqlTransaction> is_)
    {
        // If the action throws, Commit is never reached and disposing the transaction rolls it
        // back. Every helper must therefore use this same connection and transaction.
        using var c = Ac();
        using var t = c.BeginTransaction();
        is_(c, t);
        t.Commit();
    }

    private static int Sira(SqlConnection c, SqlTransaction t, string sql, string seri, int evrakTip = 0)
    {
        using var cmd = new SqlCommand(sql, c, t);
        cmd.Parameters.AddWithValue("@s", seri);
        cmd.Parameters.AddWithValue("@e", evrakTip);
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    private void Aciklama(SqlConnection c, SqlTransaction t, int dosya, int evrakTip, int hareketTip,
                          string seri, int sira, string metin)
    {
        // A blank or whitespace-only text writes no row at all.
        if (metin.Trim() == "") return;
        var a = Ortak(c, t, "egk", AciklamaDosya);
        a["egk_dosyano"] = dosya; a["egk_hareket_tip"] = hareketTip; a["egk_evr_tip"] = evrakTip;
        a["egk_evr_seri"] = seri; a["egk_evr_sira"] = sira; a["egk_evracik1"] = metin;
        Ekle(c, t, "EVRAK_ACIKLAMALARI", a);
    }

    /// <summary>Mikro'da her satır sürüm/program imzasıyla açılıyor.</summary>
    private Dictionary<string, object?> Ortak(SqlConnection c, SqlTransaction t, string onEk, int dosya)
    {
        // Every row built here carries the cached version and program stamp, a fresh Guid, user 1,
        // and identical create and last-update times.
        var (surum, program) = Imza(c, t);
        var now = DateTime.Now;
        return new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
        {
            [onEk + "_Guid"] = Guid.NewGuid(), [onEk + "_fileid"] = dosya,
            [onEk + "_create_user"] = 1, [onEk + "_lastup_user"] = 1,
            [onEk + "_create_date"] = now, [onEk + "_lastup_date"] = now,
            [onEk + "_MainProgramNo"] = program, [onEk + "_VersionNo"] = surum, [onEk + "_MenuNo"] = "0",
        };
    }

    private (string Surum, int Program) Imza(SqlConnection c, SqlTransaction t)
    {
        // The first result is cached, including the ("", 21) fallback, so later calls never query
        // again.
        if (_imza.HasValue) return _imza.Value;
        // Version and program are taken from the newest invoice-movement row, or else the newest
        // account row. Program defaults to 21 when its column is NULL.
        foreach (var sql in new[]
        {
            "SELECT TOP 1 cha_VersionNo, cha_MainProgramNo FROM CARI_HESAP_HAREKETLERI ORDER BY cha_create_date DESC",
            "SELECT TOP 1 cari_VersionNo, cari_MainProgramNo FROM CARI_HESAPLAR ORDER BY cari_create_date DESC",
        })
        {
            using var cmd = new SqlCommand(sql, c, t);
            using var r = cmd.ExecuteReader();
            if (r.Read() && !r.IsDBNull(0) && r.GetValue(0).ToString()!.Trim() != "")
                return (_imza = (r.GetValue(0).ToString()!.Trim(), r.IsDBNull(1) ? 21 : Convert.ToInt32(r.GetValue(1)))).Value;
        }
        return (_imza = ("", 21)).Value;
    }

    private void Ekle(SqlConnection c, SqlTransaction t, string tablo, Dictionary<string, object?> alanlar)
    {
        var kolonlar = Kolonlar(c, t, tablo);
        // An empty column list means OBJECT_ID found no such table. The empty list is cached too,
        // so this error repeats on every call for that table.
        if (kolonlar.Count == 0) throw new BaglantiHatasi($"Mikro veritabanında {tablo} tablosu bulunamadı.");
        using var cmd = new SqlCommand("", c, t);
        for (var i = 0; i < kolonlar.Count; i++)
        {
            var k = kolonlar[i];
            // Values are matched to columns case-insensitively. Dictionary keys with no matching
            // column are silently ignored, and unset columns get Varsayilan's default.
            var deger = alanlar.TryGetValue(k.Ad, out var gelen) ? gelen : Varsayilan(k.Tip);
            // A string is passed to Kirp only when the column reports a positive character length.
            // Columns with a negative max_length were turned into 0 and are not cut.
            if (deger is string yazi && k.Boy > 0) deger = Kirp(yazi, k.Boy);
            cmd.Parameters.AddWithValue("@p" + i, deger ?? DBNull.Value);
        }
        // Columns and @p parameters are listed in the same index order, so position i in both
        // lists refers to the same column.
        cmd.CommandText = $"INSERT INTO [{tablo}] ({string.Join(", ", kolonlar.Select(x => "[" + x.Ad + "]"))}) " +
                          $"VALUES ({string.Join(", ", kolonlar.Select((_, i) => "@p" + i))})";
        cmd.ExecuteNonQuery();
    }

    /// <summary>Bilmediklerimiz için bile doğru sınıfta bir değer.</summary>
    private static object? Varsayilan(int tip)
    {
        // The switch keys are sys.types system_type_id values. Text types get "", numeric types
        // get 0, bit gets false, date types get BosTarih (smalldatetime, which cannot hold dates
        // before 1900, gets 1900-01-01) and uniqueidentifier gets Guid.Empty. Any other type falls
        // back to NULL.
        return tip switch
        {
            35 or 99 or 167 or 175 or 231 or 239 => "",
            48 or 52 or 56 or 59 or 60 or 62 or 106 or 108 or 122 or 127 => 0,
            104 => false,
            40 or 42 or 43 or 61 => BosTarih,
            58 => new DateTime(1900, 1, 1),
            36 => Guid.Empty,
            _ => DBNull.Value,
        };
    }

    private List<Kolon> Kolonlar(SqlConnection c, SqlTransaction t, string tablo)
    {
        // The cache lookup follows _kolonlar's case-insensitive comparer.
        if (_kolonlar.TryGetValue(tablo, out var kayitli)) return kayitli;
        var kolonlar = new List<Kolon>();
        // Reads columns in declaration order, leaving out computed and identity columns and system
        // type id 189. For the text type ids, max_length is halved for 231, 239 and 99, kept for
        // 167, 175 and 35, and 0 otherwise.
        using (var cmd = new SqlCommand(
            """
            SELECT c.name, c.system_type_id,
                CASE WHEN c.max_length < 0 THEN 0 WHEN c.system_type_id IN (231, 239, 99) THEN c.max_length / 2 WHEN c.system_type_id IN (167, 175, 35) THEN c.max_length ELSE 0 END
            FROM sys.columns c WHERE c.object_id = OBJECT_ID(@t) AND c.is_computed = 0 AND c.is_identity = 0 AND c.system_type_id <> 189 ORDER BY c.column_id
            """, c, t))
        {
            cmd.Parameters.AddWithValue("@t", tablo);
            using var r = cmd.ExecuteReader();
            while (r.Read()) kolonlar.Add(new Kolon(r.GetString(0), Convert.ToInt32(r.GetValue(1)), Convert.ToInt32(r.GetValue(2))));
        }
        return _kolonlar[tablo] = kolonlar;
    }

    /// <summary>
    /// Ad is the column name, Tip its system_type_id for Varsayilan, and Boy the length Ekle trims
    /// strings to, with 0 meaning no trimming.
    /// </summary>
    private sealed record Kolon(string Ad, int Tip, int Boy);
}

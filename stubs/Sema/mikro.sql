-- Schema of a Mikro firm database for the SQL Server stand-in: the tables and columns that
-- MikroAdaptoru, MikroDbKanal and MikroApiKanal use. VERGI_YUZDELERI holds the VAT rates that
-- dbo.fn_VergiYuzde(pointer) reads; the *_OZET summaries are views over the movements.
CREATE TABLE CARI_HESAPLAR (
    cari_Guid uniqueidentifier, cari_fileid smallint, cari_create_user smallint, cari_lastup_user smallint,
    cari_create_date datetime, cari_lastup_date datetime, cari_MainProgramNo tinyint, cari_VersionNo nvarchar(16), cari_MenuNo nvarchar(10),
    cari_iptal bit DEFAULT 0, cari_kod nvarchar(25) NOT NULL, cari_unvan1 nvarchar(127), cari_unvan2 nvarchar(127),
    cari_EMail nvarchar(127), cari_CepTel nvarchar(20), cari_vdaire_adi nvarchar(50), cari_vdaire_no nvarchar(15),
    cari_doviz_cinsi1 tinyint, cari_doviz_cinsi2 tinyint, cari_doviz_cinsi3 tinyint, cari_vade_fark_yuz float,
    cari_KurHesapSekli tinyint, cari_satis_fk int, cari_fatura_adres_no int, cari_sevk_adres_no int,
    cari_kaydagiristarihi datetime, cari_TeminatMekAlacakMuhKodu nvarchar(40), cari_TeminatMekBorcMuhKodu nvarchar(40),
    cari_VerilenDepozitoTeminatMuhKodu nvarchar(40), cari_AlinanDepozitoTeminatMuhKodu nvarchar(40),
    cari_EftHesapNum tinyint, cari_EftHesapNum1 tinyint, cari_EftHesapNum2 tinyint
);
CREATE TABLE CARI_HESAP_ADRESLERI (
    adr_Guid uniqueidentifier, adr_fileid smallint, adr_create_user smallint, adr_lastup_user smallint,
    adr_create_date datetime, adr_lastup_date datetime, adr_MainProgramNo tinyint, adr_VersionNo nvarchar(16), adr_MenuNo nvarchar(10),
    adr_cari_kod nvarchar(25), adr_adres_no int, adr_cadde nvarchar(50), adr_sokak nvarchar(50),
    adr_ilce nvarchar(15), adr_il nvarchar(15), adr_ulke nvarchar(15), adr_tel_no1 nvarchar(10)
);
CREATE TABLE STOKLAR (
    sto_Guid uniqueidentifier, sto_fileid smallint, sto_create_user smallint, sto_lastup_user smallint,
    sto_create_date datetime, sto_lastup_date datetime, sto_MainProgramNo tinyint, sto_VersionNo nvarchar(16), sto_MenuNo nvarchar(10),
    sto_kod nvarchar(25) NOT NULL, sto_isim nvarchar(127), sto_birim1_ad nvarchar(10), sto_birim1_katsayi float,
    sto_cins tinyint, sto_doviz_cinsi tinyint, sto_toptan_vergi tinyint, sto_perakende_vergi tinyint,
    sto_pasif_fl bit DEFAULT 0, sto_webe_gonderilecek_fl bit DEFAULT 0, sto_plu_no int, sto_raf_etiketli bit,
    sto_etiket_bas bit, sto_otvbirimi tinyint,
    sto_muh_kod nvarchar(40), sto_muh_Iade_kod nvarchar(40), sto_muh_sat_muh_kod nvarchar(40),
    sto_muh_satIadmuhkod nvarchar(40), sto_muh_sat_isk_kod nvarchar(40), sto_muh_aIiskmuhkod nvarchar(40),
    sto_muh_satmalmuhkod nvarchar(40), sto_yurtdisi_satmuhk nvarchar(40), sto_ilavemasmuhkod nvarchar(40),
    sto_yatirimtesmuhkod nvarchar(40), sto_depsatmuhkod nvarchar(40), sto_depsatmalmuhkod nvarchar(40),
    sto_bagortsatmuhkod nvarchar(40), sto_bagortsatIadmuhkod nvarchar(40), sto_bagortsatIskmuhkod nvarchar(40),
    sto_satfiyfarkmuhkod nvarchar(40), sto_yurtdisisatmalmuhkod nvarchar(40), sto_bagortsatmalmuhkod nvarchar(40),
    sto_sifirbedsatmalmuhkod nvarchar(40), sto_ihrackayitlisatismuhkod nvarchar(40), sto_ihrackayitlisatismaliyetimuhkod nvarchar(40)
);
CREATE TABLE BARKOD_TANIMLARI (
    bar_Guid uniqueidentifier, bar_fileid smallint, bar_create_user smallint, bar_lastup_user smallint,
    bar_create_date datetime, bar_lastup_date datetime, bar_MainProgramNo tinyint, bar_VersionNo nvarchar(16), bar_MenuNo nvarchar(10),
    bar_kodu nvarchar(50), bar_stokkodu nvarchar(25), bar_birimpntr tinyint, bar_master bit, bar_barkodtipi tinyint
);
CREATE TABLE STOK_SATIS_FIYAT_LISTELERI (
    sfiyat_Guid uniqueidentifier, sfiyat_fileid smallint, sfiyat_create_user smallint, sfiyat_lastup_user smallint,
    sfiyat_create_date datetime, sfiyat_lastup_date datetime, sfiyat_MainProgramNo tinyint, sfiyat_VersionNo nvarchar(16), sfiyat_MenuNo nvarchar(10),
    sfiyat_stokkod nvarchar(25), sfiyat_listesirano int, sfiyat_deposirano int DEFAULT 0, sfiyat_birim_pntr tinyint,
    sfiyat_fiyati float, sfiyat_doviz tinyint, sfiyat_odemeplan int
);
CREATE TABLE STOK_SATIS_FIYAT_LISTE_TANIMLARI (sfl_sirano int, sfl_aciklama nvarchar(50), sfl_kdvdahil bit);
CREATE TABLE DEPOLAR (dep_no int, dep_adi nvarchar(50));
CREATE TABLE KASALAR (kas_kod nvarchar(25), kas_isim nvarchar(40), kas_tip tinyint DEFAULT 0);
CREATE TABLE VERGI_YUZDELERI (vrg_no int, vrg_yuzde float);
INSERT INTO VERGI_YUZDELERI VALUES (1, 0), (2, 1), (3, 10), (4, 20), (5, 0), (6, 0), (7, 0), (8, 0), (9, 0), (10, 0),
    (11, 0), (12, 0), (13, 0), (14, 0), (15, 0), (16, 0), (17, 0), (18, 0), (19, 0), (20, 0);
CREATE TABLE CARI_HESAP_HAREKETLERI (
    cha_Guid uniqueidentifier, cha_fileid smallint, cha_create_user smallint, cha_lastup_user smallint,
    cha_create_date datetime, cha_lastup_date datetime, cha_MainProgramNo tinyint, cha_VersionNo nvarchar(16), cha_MenuNo nvarchar(10),
    cha_evrak_tip tinyint, cha_evrakno_seri nvarchar(20), cha_evrakno_sira int, cha_tarihi datetime, cha_tip tinyint,
    cha_cinsi tinyint, cha_normal_Iade tinyint, cha_belge_no nvarchar(50), cha_belge_tarih datetime,
    cha_aciklama nvarchar(127), cha_kod nvarchar(25), cha_ciro_cari_kodu nvarchar(25), cha_cari_cins tinyint DEFAULT 0,
    cha_d_cins tinyint, cha_d_kur float, cha_altd_kur float, cha_karsid_kur float, cha_kasa_hizmet tinyint,
    cha_kasa_hizkod nvarchar(25), cha_meblag float, cha_aratoplam float, cha_vergi1 float, cha_vergi2 float,
    cha_vergi3 float, cha_vergi4 float, cha_vergi5 float, cha_vergi6 float, cha_vergi7 float, cha_vergi8 float,
    cha_vergi9 float, cha_vergi10 float, cha_vade int, cha_uuid nvarchar(40), cha_adres_no int
);
CREATE TABLE STOK_HAREKETLERI (
    sth_Guid uniqueidentifier, sth_fileid smallint, sth_create_user smallint, sth_lastup_user smallint,
    sth_create_date datetime, sth_lastup_date datetime, sth_MainProgramNo tinyint, sth_VersionNo nvarchar(16), sth_MenuNo nvarchar(10),
    sth_tarih datetime, sth_tip tinyint, sth_cins tinyint, sth_normal_iade tinyint DEFAULT 0, sth_evraktip tinyint,
    sth_evrakno_seri nvarchar(20), sth_evrakno_sira int, sth_satirno int, sth_belge_no nvarchar(50),
    sth_belge_tarih datetime, sth_stok_kod nvarchar(25), sth_isk_mas1 tinyint, sth_isk_mas2 tinyint,
    sth_isk_mas3 tinyint, sth_isk_mas4 tinyint, sth_isk_mas5 tinyint, sth_isk_mas6 tinyint, sth_isk_mas7 tinyint,
    sth_isk_mas8 tinyint, sth_isk_mas9 tinyint, sth_isk_mas10 tinyint, sth_cari_kodu nvarchar(25),
    sth_cari_cinsi tinyint, sth_har_doviz_kuru float, sth_alt_doviz_kuru float, sth_stok_doviz_kuru float,
    sth_miktar float, sth_miktar2 float, sth_birim_pntr tinyint, sth_birimfiyat float, sth_tutar float,
    sth_vergi_pntr tinyint, sth_vergi float, sth_vergisiz_fl bit, sth_fat_uid uniqueidentifier,
    sth_giris_depo_no int, sth_cikis_depo_no int, sth_malkbl_sevk_tarihi datetime, sth_adres_no int,
    sth_satis_fiyat_doviz_kuru float, sth_aciklama nvarchar(50)
);
CREATE TABLE VERILEN_TEKLIFLER (
    tkl_Guid uniqueidentifier, tkl_fileid smallint, tkl_create_user smallint, tkl_lastup_user smallint,
    tkl_create_date datetime, tkl_lastup_date datetime, tkl_MainProgramNo tinyint, tkl_VersionNo nvarchar(16), tkl_MenuNo nvarchar(10),
    tkl_stok_kod nvarchar(25), tkl_cari_kod nvarchar(25), tkl_cari_tipi tinyint, tkl_evrakno_seri nvarchar(20),
    tkl_evrakno_sira int, tkl_satirno int, tkl_evrak_tarihi datetime, tkl_belge_no nvarchar(50),
    tkl_belge_tarih datetime, tkl_baslangic_tarihi datetime, tkl_Brut_fiyat float, tkl_Birimfiyati float,
    tkl_miktar float, tkl_doviz_kur float, tkl_alt_doviz_kur float, tkl_vergi_pntr tinyint, tkl_vergi float,
    tkl_birim_pntr tinyint, tkl_harekettipi tinyint, tkl_Aciklama nvarchar(40)
);
CREATE TABLE EVRAK_ACIKLAMALARI (
    egk_Guid uniqueidentifier, egk_fileid smallint, egk_create_user smallint, egk_lastup_user smallint,
    egk_create_date datetime, egk_lastup_date datetime, egk_MainProgramNo tinyint, egk_VersionNo nvarchar(16), egk_MenuNo nvarchar(10),
    egk_dosyano smallint, egk_hareket_tip tinyint, egk_evr_tip tinyint, egk_evr_seri nvarchar(20), egk_evr_sira int,
    egk_evracik1 nvarchar(127)
);
CREATE TABLE EBELGE_EVRAK_HAREKETLERI (
    ebh_Guid uniqueidentifier, ebh_fileid smallint, ebh_create_user smallint, ebh_lastup_user smallint,
    ebh_create_date datetime, ebh_lastup_date datetime, ebh_MainProgramNo tinyint, ebh_VersionNo nvarchar(16), ebh_MenuNo nvarchar(10),
    ebh_hareket_tipi tinyint, ebh_related_uid uniqueidentifier
);
CREATE TABLE E_FATURA_DETAYLARI (efd_Guid uniqueidentifier, efd_fat_uid uniqueidentifier);
-- Movements in (type 0), out (1) and between depots (2); returns counted apart.
CREATE VIEW STOK_HAREKETLERI_OZET AS
SELECT sho_StokKodu, sho_Depo, SUM(gn) AS sho_GirisNormal, SUM(gi) AS sho_GirisIade, SUM(cn) AS sho_CikisNormal, SUM(ci) AS sho_CikisIade
FROM (SELECT sth_stok_kod AS sho_StokKodu, sth_giris_depo_no AS sho_Depo, CASE WHEN sth_normal_iade = 1 THEN 0 ELSE sth_miktar END AS gn,
        CASE WHEN sth_normal_iade = 1 THEN sth_miktar ELSE 0 END AS gi, 0 AS cn, 0 AS ci FROM STOK_HAREKETLERI WHERE sth_tip IN (0, 2)
      UNION ALL
      SELECT sth_stok_kod, sth_cikis_depo_no, 0, 0, CASE WHEN sth_normal_iade = 1 THEN 0 ELSE sth_miktar END,
        CASE WHEN sth_normal_iade = 1 THEN sth_miktar ELSE 0 END FROM STOK_HAREKETLERI WHERE sth_tip IN (1, 2))
GROUP BY sho_StokKodu, sho_Depo;
-- Debit (type 0) and credit (type 1) per account.
CREATE VIEW CARI_HESAP_HAREKETLERI_OZET AS
SELECT cha_kod AS cho_CariKodu, cha_cari_cins AS cho_Cinsi,
    SUM(CASE WHEN cha_tip = 0 THEN IFNULL(cha_meblag, 0) ELSE 0 END) AS cho_Ana_Borc,
    SUM(CASE WHEN cha_tip = 1 THEN IFNULL(cha_meblag, 0) ELSE 0 END) AS cho_Ana_Alacak
FROM CARI_HESAP_HAREKETLERI GROUP BY cha_kod, cha_cari_cins;

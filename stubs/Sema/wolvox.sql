-- Schema of an AKINSOFT Wolvox 9 company-year database (WOLVOX<v>_<company>_<year>_WOLVOX) for the
-- SQL Server stand-in: the tables and columns of shared/wolvox.md that WolvoxAdaptoru uses. Keys are
-- BLKODU without IDENTITY (the writer supplies them); there are no foreign keys, as in Wolvox.
CREATE TABLE STOK (
    BLKODU bigint NOT NULL PRIMARY KEY, STOKKODU nvarchar(30) NOT NULL, STOK_ADI nvarchar(100), BARKODU nvarchar(30),
    BIRIMI nvarchar(10), KDV_ORANI float, AKTIF smallint DEFAULT 1, WEBDE_GORUNSUN smallint DEFAULT 0, KAYIT_TARIHI datetime
);
CREATE TABLE STOK_FIYAT (
    BLKODU bigint NOT NULL PRIMARY KEY, BLSTKODU bigint, FIYATI float, ALIS_SATIS smallint, FIYAT_NO smallint,
    TANIMI nvarchar(30), BIRIMI nvarchar(10)
);
CREATE TABLE STOKHR (
    BLKODU bigint NOT NULL PRIMARY KEY, BLSTKODU bigint, TARIHI datetime NOT NULL, TUTAR_TURU smallint, MIKTARI float,
    KPB_GMIK float DEFAULT 0, KPB_CMIK float DEFAULT 0, KPB_FIYATI float, DEPO_ADI nvarchar(50), EVRAK_NO nvarchar(30),
    ACIKLAMA nvarchar(100), SILINDI smallint DEFAULT 0, IADE smallint DEFAULT 0, DEVIR smallint DEFAULT 0, ENTEGRASYON nvarchar(30)
);
CREATE TABLE DEPO (BLKODU bigint NOT NULL PRIMARY KEY, DEPO_ADI nvarchar(50) NOT NULL, AKTIF smallint DEFAULT 1);
CREATE TABLE CARI (
    BLKODU bigint NOT NULL PRIMARY KEY, CARIKODU nvarchar(30) NOT NULL, TICARI_UNVANI nvarchar(100), ADI nvarchar(50),
    SOYADI nvarchar(50), ADI_SOYADI nvarchar(100), E_MAIL nvarchar(100), CEP_TEL nvarchar(20), TEL1 nvarchar(20),
    VERGI_DAIRESI nvarchar(50), VERGI_NO nvarchar(20), ADRESI_1 nvarchar(200), ILI_1 nvarchar(30), ILCESI_1 nvarchar(30),
    ULKESI_1 nvarchar(30), KAYIT_TARIHI datetime, AKTIF smallint DEFAULT 1, SILINDI smallint DEFAULT 0
);
CREATE TABLE CARIHR (
    BLKODU bigint NOT NULL PRIMARY KEY, BLCRKODU bigint NOT NULL, TARIHI datetime, VADESI datetime, ISLEM_TURU smallint,
    EVRAK_NO nvarchar(30), ACIKLAMA nvarchar(100), KPB_BTUT float DEFAULT 0, KPB_ATUT float DEFAULT 0, KASA_ADI nvarchar(50),
    FATURA_DURUMU smallint, ENTEGRASYON nvarchar(30), SILINDI smallint DEFAULT 0
);
CREATE TABLE KASA (BLKODU bigint NOT NULL PRIMARY KEY, KASA_ADI nvarchar(50), AKTIF smallint DEFAULT 1);
CREATE TABLE KASAHR (
    BLKODU bigint NOT NULL PRIMARY KEY, KASA_ADI nvarchar(50), TARIHI datetime, EVRAK_NO nvarchar(30), ACIKLAMA nvarchar(100),
    KPB_GLTUT float DEFAULT 0, KPB_GDTUT float DEFAULT 0, SILINDI smallint DEFAULT 0
);
CREATE TABLE FATURA (
    BLKODU bigint NOT NULL PRIMARY KEY, FATURA_NO nvarchar(30) NOT NULL, FATURA_SERI nvarchar(20), TARIHI datetime NOT NULL,
    VADESI datetime, BLCRKODU bigint, CARIKODU nvarchar(30), TICARI_UNVANI nvarchar(100), ADI_SOYADI nvarchar(100),
    VERGI_DAIRESI nvarchar(50), VERGI_NO nvarchar(20), E_MAIL nvarchar(100), CEP_TEL nvarchar(20), ADRESI nvarchar(200),
    ILI nvarchar(30), ILCESI nvarchar(30), FATURA_DURUMU smallint, KDV_DURUMU smallint, TOPLAM_ARA_KPB float,
    TOPLAM_KDV_KPB float, TOPLAM_GENEL_KPB float, ACIKLAMA nvarchar(100), IPTAL smallint DEFAULT 0, SILINDI smallint DEFAULT 0
);
CREATE TABLE FATURAHR (
    BLKODU bigint NOT NULL PRIMARY KEY, BLFTKODU bigint NOT NULL, BLSTKODU bigint, STOKKODU nvarchar(30), STOK_ADI nvarchar(100),
    BARKODU nvarchar(30), MIKTARI float, BIRIMI nvarchar(10), KDV_ORANI float, KDV_TUTARI float, KPB_FIYATI float,
    KPB_KDV_HARICFY float, KPB_TOPLAM_TUTAR float, KPB_KDVLI_TUTAR float, DEPO_ADI nvarchar(50), SIRA_NO int, EVRAK_NO nvarchar(30)
);
CREATE TABLE TEKLIF (
    BLKODU bigint NOT NULL PRIMARY KEY, TEKLIF_NO nvarchar(30), TARIHI datetime, BLCRKODU bigint, TICARI_UNVANI nvarchar(100),
    ACIKLAMA nvarchar(100), TOPLAM_GENEL_KPB float, KAYIT_TARIHI datetime, SILINDI smallint DEFAULT 0
);
CREATE TABLE TEKLIFHR (
    BLKODU bigint NOT NULL PRIMARY KEY, BLTKKODU bigint, SIRA_NO int, STOKKODU nvarchar(30), STOK_ADI nvarchar(100),
    MIKTARI float, BIRIMI nvarchar(10), KPB_FIYATI float, KDV_ORANI float, KPB_KDVLI_TUTAR float
);

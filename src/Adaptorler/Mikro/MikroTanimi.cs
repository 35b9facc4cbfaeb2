/*
 * Describes Mikro to the core with fixed display texts and options, decides whether the database
 * route is in use, and lists company databases on the configured SQL Server; Olustur passes the
 * settings to a new MikroAdaptoru.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using BrataDor.Core;

namespace BrataDor.Adaptorler.Mikro;

/// <summary>
/// Mikro ERP program tanımı: bağlantı seçenekleri, çalışma veritabanlarının listesi
/// ve adaptörün oluşturulması.
/// </summary>
public sealed class MikroTanimi : ProgramTanimi
{
    public override string Kimlik => "mikro";
    public override string Ad => "Mikro";
    public override string KisaAd => "Mikro";
    public override string KisaAdDa => "Mikro'da";
    public override string Aciklama => "Mikro API ile ya da doğrudan SQL Server veritabanına bağlanır.";
    public override string VarsayilanSunucu => @".\SQLEXPRESS";
    public override string BaglantiAciklamasi => "Mikro'nun SQL Server bilgileri. Çalışma veritabanı firmanın veritabanıdır (V17'de MikroDesktop_FİRMAKODU).";
    public override bool TeklifModuluSorulur => false;
    public override bool ApiSecenegi => true;

    /// <summary>
    /// Only the exact value "db" selects the database route; any other MikroYontem value gives
    /// false.
    /// </summary>
    public override bool VeritabaniKullanir(Ayarlar ayar) => ayar.MikroYontem == "db";

    public override List<string> Veritabanlari(Ayarlar ayar)
    {
        // Yalnız Mikro çalışma veritabanları: sistem veritabanları + cari tablosu olmayanlar elenir.
        using var cn = new SqlConnection(SqlSunucu.BaglantiMetni(ayar, null));
        cn.Open();
        // state = 0 keeps online databases only and database_id > 4 skips the four system
        // databases; a database stays only if OBJECT_ID finds dbo.CARI_HESAP_HAREKETLERI under its
        // QUOTENAME-wrapped name, and results are sorted by name.
        const string sql = """
            SELECT name FROM sys.databases WHERE state = 0 AND database_id > 4
            AND OBJECT_ID(QUOTENAME(name) + '.dbo.CARI_HESAP_HAREKETLERI') IS NOT NULL ORDER BY name
            """;
        using var cmd = new SqlCommand(sql, cn);
        using var r = cmd.ExecuteReader();
        var liste = new List<string>();
        while (r.Read()) liste.Add(r.GetString(0));
        return liste;
    }

    public override IMuhasebeAdaptoru Olustur(Ayarlar ayar) => new MikroAdaptoru(ayar);
}

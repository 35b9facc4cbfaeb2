using Microsoft.Data.SqlClient;

namespace BrataDor.Core;

/// <summary>Muhasebe programının SQL Server'ı (çoğunlukla aynı bilgisayardaki SQL Express).</summary>
public static class SqlSunucu
{
    /// <summary>Yerel sunucunun kendi imzalı sertifikası olduğu için şifreleme kapalı, sertifikaya güvenilir.</summary>
    public static string BaglantiMetni(Ayarlar ayar, string? veritabani)
    {
        var b = new SqlConnectionStringBuilder
        {
            DataSource = ayar.Sunucu,
            IntegratedSecurity = ayar.WindowsKimlik,
            Encrypt = SqlConnectionEncryptOption.Optional,
            TrustServerCertificate = true,
            ApplicationName = "BrataDor",
        };
        if (!ayar.WindowsKimlik)
        {
            b.UserID = ayar.Kullanici;
            b.Password = ayar.Sifre;
        }
        if (!string.IsNullOrEmpty(veritabani))
        {
            b.InitialCatalog = veritabani;
        }
        return b.ConnectionString;
    }

    /// <summary>Sunucudaki açık (çevrim içi) veritabanlarından adı LIKE kalıbına uyanlar.</summary>
    public static List<string> Veritabanlari(Ayarlar ayar, string kalip)
    {
        using var cn = new SqlConnection(BaglantiMetni(ayar, null));
        cn.Open();
        using var cmd = new SqlCommand("SELECT name FROM sys.databases WHERE state = 0 AND name LIKE @k ORDER BY name", cn);
        cmd.Parameters.AddWithValue("@k", kalip);
        using var r = cmd.ExecuteReader();
        var liste = new List<string>();
        while (r.Read()) liste.Add(r.GetString(0));
        return liste;
    }
}

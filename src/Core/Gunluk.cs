/*
 * Appends timestamped lines to a log file in the settings directory and reads its last lines back.
 * Writers in one process take turns through a lock, and both reading and writing open the file
 * with read, write and delete sharing.
 */
namespace BrataDor.Core;

/// <summary>
/// BrataDor'in günlük dosyası. Okuma, dosya başka bir süreçte yazılırken de
/// yapılabilsin diye paylaşımlı açılır.
/// </summary>
public static class Gunluk
{
    private static readonly object Kilit = new();

    public static string Dosya => Path.Combine(Ayarlar.Dizin, "connect.log");

    public static string[] SonSatirlar(int adet)
    {
        try
        {
            using var akis = new FileStream(Dosya, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var okuyucu = new StreamReader(akis);
            var satirlar = okuyucu.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries);
            // With 10 lines and adet 3, the first 7 are skipped; Max keeps the skip at 0 when
            // there are fewer lines. Blank lines are dropped before counting.
            return satirlar.Skip(Math.Max(0, satirlar.Length - adet)).Select(s => s.TrimEnd('\r')).ToArray();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A missing or locked file reads as no lines.
            return [];
        }
    }

    /// <summary>Zaman damgalı bir satır ekler; yazılamazsa (kilit, yetki) sessizce geçer.</summary>
    public static void Yaz(string metin)
    {
        // The lock orders writers within this process only; other processes rely on the sharing
        // flags.
        lock (Kilit)
        {
            try
            {
                Directory.CreateDirectory(Ayarlar.Dizin);
                using var akis = new FileStream(Dosya, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
                using var yazici = new StreamWriter(akis);
                yazici.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {metin}");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }
    }
}

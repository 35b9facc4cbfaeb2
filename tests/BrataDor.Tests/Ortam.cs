using System.Reflection;
using BrataDor.Core;
using Sahte;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BrataDor.Tests;

/// <summary>
/// Testlerin ortak hazırlığı: makinenin ayar klasörü boşaltılır, eşitleyicinin lisans arkasındaki
/// aşamaları yansımayla çağrılır (sınıf değiştirilmeden), veritabanları geçici bir klasörde.
/// </summary>
public abstract class Ortam : IDisposable
{
    protected readonly string Klasor = Directory.CreateTempSubdirectory("bratador-").FullName;

    protected Ortam()
    {
        Directory.CreateDirectory(Ayarlar.Dizin);
        foreach (var dosya in Directory.GetFiles(Ayarlar.Dizin)) File.Delete(dosya);
    }

    /// <summary>Eşitleyicinin özel bir aşaması; Task dönerse sonucu beklenir.</summary>
    protected static async Task<object?> Asama(string ad, params object?[] argumanlar)
    {
        var yontem = typeof(Eslestirici).GetMethod(ad, BindingFlags.NonPublic | BindingFlags.Static)!;
        var sonuc = yontem.Invoke(null, argumanlar);
        if (sonuc is not Task gorev) return sonuc;
        await gorev;
        return gorev.GetType().GetProperty("Result")?.GetValue(gorev);
    }

    /// <summary>Stok ve bakiye özetleri, eşitleyicinin diskten okuduğu biçimde.</summary>
    protected static Task<object?> Ozetler() => Asama("OzetleriOku");

    public virtual void Dispose() => Directory.Delete(Klasor, true);
}

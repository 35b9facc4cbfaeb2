/*
 * Tests the core of BrataDor against the local fakes from Sahte. The settings tests check that
 * secrets are encrypted on disk and read back, and the log tests check that its newest lines are
 * returned. Order JSON is read with underscore names and quoted numbers. The service runs a turn
 * from a trigger file, writes its status and stops on request. An unknown admin command fails, and
 * a sync turn stops before doing anything when setup is incomplete or no licence is confirmed.
 */
using System.ServiceProcess;
using System.Text.Json;
using BrataDor.Core;
using BrataDor.Servis;
using Sahte;
using Xunit;

namespace BrataDor.Tests;

/// <summary>Ayarlar, günlük, iş verisi, servis durumu, yönetici komutu ve turun kapıları.</summary>
public sealed class CekirdekTestleri : Ortam
{
    /// <summary>
    /// Settings filled in far enough that a turn gets past the setup check (the licence test below
    /// reaches the licence step with them); siteUrl points the turn at the fake store.
    /// </summary>
    private static Ayarlar TamAyarlar(string siteUrl) => new()
    {
        TedarikciKodu = "12345678",
        SiteUrl = siteUrl,
        MagazaAnahtari = "anahtar",
        Veritabani = "MikroDesktop_DENEME",
        Program = "mikro",
    };

    [Fact]
    public void AyarlarSifreleriyleKaydedilipOkunur_BaskaMakineninSifresiBosOkunur()
    {
        var ayar = new Ayarlar { Sunucu = "127.0.0.1,1433", Sifre = "Gizli.1", MagazaAnahtari = "mağaza-anahtarı", AralikDakika = 5 };
        ayar.Kaydet();

        // The password must not appear as plain text in the saved file, yet reading the file back
        // must restore it exactly.
        Assert.DoesNotContain("Gizli.1", File.ReadAllText(Ayarlar.Dosya));
        var okunan = Ayarlar.Oku();
        Assert.Equal(("127.0.0.1,1433", "Gizli.1", "mağaza-anahtarı", 5), (okunan.Sunucu, okunan.Sifre, okunan.MagazaAnahtari, okunan.AralikDakika));

        // Replaces the encrypted password with bytes that were not encrypted here, so decryption
        // fails; Sifre must then give an empty string instead of throwing.
        okunan.SifreSifreli = Convert.ToBase64String(new byte[48]);
        Assert.Equal("", okunan.Sifre);
    }

    [Fact]
    public void GunlukYazilirVeSonSatirlariOkunur()
    {
        Gunluk.Yaz("birinci");
        Gunluk.Yaz("ikinci");

        // Asking for one line returns only the newest entry; each line carries a prefix before the
        // message, hence the check on " ikinci" with its leading space.
        var satirlar = Gunluk.SonSatirlar(1);
        Assert.Single(satirlar);
        Assert.EndsWith(" ikinci", satirlar[0]);
    }

    [Fact]
    public void IsVerisiAltCizgiliAdlarlaVeTirnakliSayilarlaOkunur_BozukVeriHataVerir()
    {
        // Underscore names map onto the properties, and quoted numbers ("1001", "2", "12.50") are
        // read into numeric fields; AdSoyad joins ad and soyad with a space, as the next assert
        // shows.
        var sip = Json.Oku<Siparis>("""
            {"siparis_no":"1001","teslim_depo":"Merkez","musteri":{"customer_id":7,"ad":"Ayşe","soyad":"Kaya"},
             "satirlar":[{"stok_kodu":"A1","miktar":"2","birim_fiyat":"12.50","kdv_orani":20}]}
            """)!;

        Assert.Equal((1001, "Merkez", "Ayşe Kaya", 7L), (sip.SiparisNo, sip.TeslimDepo, sip.Musteri!.AdSoyad, sip.Musteri.CustomerId));
        Assert.Equal((2m, 12.5m), (sip.Satirlar[0].Miktar, sip.Satirlar[0].BirimFiyat));
        // Truncated JSON must throw a JsonException or a subtype of it, not return a partial
        // order.
        Assert.ThrowsAny<JsonException>(() => Json.Oku<Siparis>("{\"siparis_no\": [1"));
    }

    [Fact]
    public async Task ServisTetikDosyasiylaTurYaparDurumunuYazarVeDurduruluncaBiter()
    {
        // The trigger file is written before start so the service runs a turn at once; with no
        // settings, that turn ends on the setup message, which becomes the saved status.
        File.WriteAllText(ConnectServisi.TetikDosyasi, "1");
        var servis = new ConnectServisi();
        var calisma = Task.Run(() => ServiceBase.Run(servis));
        // Waits at most 100 × 100 ms, about 10 s, for the first status to be written before
        // stopping the service.
        for (var i = 0; i < 100 && ConnectServisi.DurumOku() == null; i++) await Task.Delay(100);
        servis.Stop();
        await calisma;

        Assert.StartsWith("Kurulum tamamlanmadı", ConnectServisi.DurumOku()!.Mesaj);
        Assert.False(File.Exists(ConnectServisi.TetikDosyasi));
        // Stopping must log "Servis durdu." as the newest line, and the trigger file must be gone
        // because the turn used it up.
        Assert.EndsWith("Servis durdu.", Gunluk.SonSatirlar(1)[0]);
    }

    [Fact]
    public void BilinmeyenYoneticiKomutuNedeniyleBirDoner()
    {
        // An unknown command returns exit code 1 and leaves its reason in yonetici_hata.txt in the
        // settings directory.
        Assert.Equal(1, ServisYonetimi.Calistir("bilinmez"));
        Assert.Contains("Bilinmeyen işlem: bilinmez", File.ReadAllText(Path.Combine(Ayarlar.Dizin, "yonetici_hata.txt")));
    }

    [Fact]
    public async Task KurulumEksikseTurYapilmaz()
    {
        var sonuc = await new Eslestirici().Calistir(CancellationToken.None);

        Assert.True(sonuc.Hata);
        Assert.StartsWith("Kurulum tamamlanmadı", sonuc.Mesaj);
    }

    [Fact]
    public async Task LisansServisiReddederseYaDaUlasilamazsaTurDururVeOzetGonderilmez()
    {
        using var magaza = new Magaza("anahtar");
        using var lisans = new LisansServisi();
        TamAyarlar(magaza.Adres).Kaydet();
        try
        {
            // Points the licence API at the fake licence service, whose refusal still leaves a
            // time in SonLisansKontrolu.
            Environment.SetEnvironmentVariable(SolnomexApi.AdresDegiskeni, lisans.Adres);
            var reddedilen = await new Eslestirici().Calistir(CancellationToken.None);
            Assert.NotNull(Ayarlar.Oku().SonLisansKontrolu);

            // Saves fresh settings so the time stamped by the refusal does not carry into the
            // unreachable case.
            TamAyarlar(magaza.Adres).Kaydet();
            // A free port with nothing listening makes the licence service unreachable.
            Environment.SetEnvironmentVariable(SolnomexApi.AdresDegiskeni, $"http://127.0.0.1:{HttpSunucu.BosPort()}/");
            var ulasilamayan = await new Eslestirici().Calistir(CancellationToken.None);

            foreach (var sonuc in new[] { reddedilen, ulasilamayan })
            {
                Assert.True(sonuc.Hata);
                Assert.Equal("BrataDor için ücretli, aktif bir paket gerekiyor. Eşitleme durduruldu.", sonuc.Mesaj);
            }
            Assert.Null(Ayarlar.Oku().SonLisansKontrolu);
            // In both cases the turn stops before posting any summary to the store.
            Assert.Empty(magaza.Icerik()["ozetler"]!.AsArray());
            Assert.Contains(Gunluk.SonSatirlar(5), s => s.Contains("Lisans kontrolü yapılamadı"));
        }
        finally
        {
            // Cleared in finally so that later tests use the default licence address even if an
            // assert fails.
            Environment.SetEnvironmentVariable(SolnomexApi.AdresDegiskeni, null);
        }
    }
}

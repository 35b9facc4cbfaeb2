/*
 * Runs a five-step setup wizard that fills an `Ayarlar` object loaded once in the constructor and
 * saves it only when the last step passes. `IleriTiklandi` calls `AdimDogrula` to check the
 * current step; only a passing check moves `_adim` forward, and `Goster` then shows the matching
 * panel. Step 1 checks the supplier code against the licence service, step 2 picks the accounting
 * program, step 3 tests a database or Mikro API connection, step 4 tests the store key, and step 5
 * reads the sync rules. Later steps depend on earlier ones: step 3 builds its adaptor from the
 * program chosen in step 2, and step 4 uses the site address found in step 1. `Bitir` saves the
 * settings, then installs or restarts the service with raised privileges.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using BrataDor.Core;
using BrataDor.Servis;
using Microsoft.Data.SqlClient;

namespace BrataDor.Views;

/// <summary>
/// Kurulum sihirbazı: tedarikçi kodu → muhasebe programı → veritabanı → mağaza anahtarı → eşitleme kuralları.
/// Her adım bir sonrakine geçmeden önce sınanır.
/// </summary>
public partial class KurulumWindow : Window
{
    /// <summary>
    /// Indexed by `_adim - 1`, so its order must match the `Adim1`..`Adim5` panels listed in
    /// `Goster`.
    /// </summary>
    private static readonly string[] Basliklar =
        ["Tedarikçi kodu", "Muhasebe programı", "Veritabanı bağlantısı", "Mağaza bağlantısı", "Eşitleme kuralları"];

    /// <summary>
    /// Shared by every step: each passing check copies its fields into it, and it is saved through
    /// `Kaydet` only in `Bitir`.
    /// </summary>
    private readonly Ayarlar _ayar;
    /// <summary>
    /// True when the window edits existing settings; it changes the final button text and stops
    /// `Bitir` from opening the main window.
    /// </summary>
    private readonly bool _duzenle;
    /// <summary>
    /// Current step, kept between 1 and 5; the `default` branch of `AdimDogrula` handles step 5.
    /// </summary>
    private int _adim = 1;

    public KurulumWindow(bool duzenle)
    {
        // Must run before any named control is touched below.
        InitializeComponent();
        _duzenle = duzenle;
        _ayar = Ayarlar.Oku();

        Programlar.ItemsSource = AdaptorKatalogu.Programlar;
        // Falls back to the first catalog entry when the saved program id matches none, so
        // `SelectedItem` is never null at the cast further down.
        Programlar.SelectedItem = AdaptorKatalogu.Programlar.FirstOrDefault(p => p.Kimlik == _ayar.Program)
                                  ?? AdaptorKatalogu.Programlar[0];

        Kod.Text = _ayar.TedarikciKodu;
        Sunucu.Text = _ayar.Sunucu;
        KimlikWindows.IsChecked = _ayar.WindowsKimlik;
        KimlikSql.IsChecked = !_ayar.WindowsKimlik;
        Kullanici.Text = _ayar.Kullanici;
        Sifre.Password = _ayar.Sifre;
        // A value starting with "API:" is the marker step 3 stores for the Mikro API path, not a
        // real database name, so it is not offered in the list.
        if (_ayar.Veritabani != "" && !_ayar.Veritabani.StartsWith("API:"))
        {
            // Until Listele is clicked, the combo holds only the saved name, which lets step 3
            // pass without a new listing.
            Veritabani.ItemsSource = new[] { _ayar.Veritabani };
            Veritabani.SelectedIndex = 0;
        }
        YeniYil.IsChecked = _ayar.YeniYilaGec;
        ApiAdres.Text = _ayar.MikroApiAdres;
        ApiAnahtar.Password = _ayar.MikroApiAnahtari;
        ApiFirma.Text = _ayar.MikroFirmaKodu;
        ApiKullanici.Text = _ayar.MikroKullanici;
        ApiSifre.Password = _ayar.MikroSifre;
        ApiYil.Text = _ayar.MikroCalismaYili;
        ApiFirmaNo.Text = _ayar.MikroFirmaNo.ToString();
        ApiSubeNo.Text = _ayar.MikroSubeNo.ToString();
        // Any value other than "db", including an empty one, checks the API option.
        YontemApi.IsChecked = _ayar.MikroYontem != "db";
        YontemDb.IsChecked = _ayar.MikroYontem == "db";

        Anahtar.Text = _ayar.MagazaAnahtari;

        Seri.Text = _ayar.FaturaSeri;
        CariOnEk.Text = _ayar.CariOnEk;
        Kargo.Text = _ayar.KargoStokKodu;
        TeklifModulu.IsChecked = _ayar.TeklifModuluVar;
        YeniUrun.IsChecked = _ayar.YeniUrunleriEkle;
        YeniUrunAktif.IsChecked = _ayar.YeniUrunlerAktif;
        Fiyat.IsChecked = _ayar.FiyatGuncelle;
        Webde.IsChecked = _ayar.YalnizWebdeGorunsun;
        StokKarti.IsChecked = _ayar.StokKartiAc;
        CariAktar.IsChecked = _ayar.CarileriAktar;
        CariSifre.Password = _ayar.CariSabitSifre;
        Bakiye.IsChecked = _ayar.BakiyeEsitle;
        Aralik.Text = _ayar.AralikDakika.ToString();

        ProgramMetinleri((ProgramTanimi)Programlar.SelectedItem);
        Goster();
    }

    /// <summary>Seçilen programa göre ekrandaki soru ve etiketler.</summary>
    private void ProgramMetinleri(ProgramTanimi p)
    {
        DbAciklama.Text = p.BaglantiAciklamasi;
        YeniYil.Visibility = p.YillikVeritabani ? Visibility.Visible : Visibility.Collapsed;
        // The chained assignment shows or hides both the heading and the checkbox together.
        TeklifBaslik.Visibility = TeklifModulu.Visibility = p.TeklifModuluSorulur ? Visibility.Visible : Visibility.Collapsed;
        TeklifModulu.Content = $"{p.KisaAdDa} Teklif modülüm var (yoksa teklifler fatura tablolarına cariye işlenmeden yazılır)";
        YeniUrun.Content = $"{p.KisaAdDa} açılan yeni stokları siteye ürün olarak ekle";
        CariAktar.Content = $"{p.KisaAd} carilerini siteye bayi olarak aktar";
        Bakiye.Content = $"Cari bakiyelerini {p.KisaAdDa}ki bakiyeye eşitle";
        YontemSecimi.Visibility = p.ApiSecenegi ? Visibility.Visible : Visibility.Collapsed;
        YontemGoster();
    }

    /// <summary>Seçili programın API seçeneği varsa ve kullanıcı API yöntemini işaretlediyse.</summary>
    private bool ApiSecili => Programlar.SelectedItem is ProgramTanimi p && p.ApiSecenegi && YontemApi.IsChecked == true;

    private void YontemGoster()
    {
        if (ApiAlanlari == null || DbAlanlari == null) return; // ilk çağrı, alanlar henüz kurulmadı
        var api = ApiSecili;
        ApiAlanlari.Visibility = api ? Visibility.Visible : Visibility.Collapsed;
        DbAlanlari.Visibility = api ? Visibility.Collapsed : Visibility.Visible;
        YontemAciklama.Text = api
            ? "Bilgisayardaki Mikro Desktop API servisine bağlanılır (Mikro'nun verdiği API anahtarı ve lisans gerekir). Kayıtlar Mikro'nun kendi kurallarıyla açılır."
            : "Kayıtlar doğrudan SQL Server'a, Mikro'nun yazdığı biçimde yazılır. Mikro bu kayıtları \"Hash'i olmayan kayıtlar\" raporunda program dışı giriş olarak gösterir; API lisansınız varsa API yöntemini seçin.";
    }

    private void YontemDegisti(object sender, RoutedEventArgs e) => YontemGoster();

    /// <summary>API alanlarından ayarlara (ağ sınanmadan).</summary>
    private void ApiAyarlariniAl()
    {
        _ayar.MikroApiAdres = ApiAdres.Text.Trim();
        _ayar.MikroApiAnahtari = ApiAnahtar.Password.Trim();
        _ayar.MikroFirmaKodu = ApiFirma.Text.Trim();
        _ayar.MikroKullanici = ApiKullanici.Text.Trim();
        _ayar.MikroSifre = ApiSifre.Password;
        _ayar.MikroCalismaYili = ApiYil.Text.Trim();
        // Text that does not parse becomes 0; for example, "abc" or "" store 0.
        _ayar.MikroFirmaNo = int.TryParse(ApiFirmaNo.Text.Trim(), out var fno) ? fno : 0;
        _ayar.MikroSubeNo = int.TryParse(ApiSubeNo.Text.Trim(), out var sno) ? sno : 0;
    }

    private void Goster()
    {
        // Order matches `Basliklar`, so panel i+1 is visible only when `_adim` equals i+1.
        UIElement[] adimlar = [Adim1, Adim2, Adim3, Adim4, Adim5];
        for (var i = 0; i < adimlar.Length; i++)
            adimlar[i].Visibility = i + 1 == _adim ? Visibility.Visible : Visibility.Collapsed;
        AdimBaslik.Text = Basliklar[_adim - 1];
        AdimNo.Text = $"Adım {_adim} / 5";
        // `Hidden` keeps the button's layout space on step 1, so the other controls do not shift.
        Geri.Visibility = _adim > 1 ? Visibility.Visible : Visibility.Hidden;
        // Step 5 shows "Kaydet" when editing and "Kurulumu tamamla" on first setup; steps 1–4 show
        // "Devam".
        Ileri.Content = _adim == 5 ? _duzenle ? "Kaydet" : "Kurulumu tamamla" : "Devam";
        // Any error left from the previous step is cleared on every step change.
        HataGoster("");
    }

    private void HataGoster(string metin)
    {
        Hata.Text = metin;
        Hata.Visibility = metin == "" ? Visibility.Collapsed : Visibility.Visible;
    }

    private void GeriTiklandi(object sender, RoutedEventArgs e)
    {
        // Clamped so repeated Back clicks never take the step below 1.
        _adim = Math.Max(1, _adim - 1);
        Goster();
    }

    private async void IleriTiklandi(object sender, RoutedEventArgs e)
    {
        // Disabled while awaiting so a second click cannot start another check of the same step;
        // `finally` turns it back on even after an error.
        Ileri.IsEnabled = false;
        try
        {
            // A false result means the check has already shown its own message, and the step stays
            // as it is.
            if (await AdimDogrula())
            {
                if (_adim == 5)
                {
                    Bitir();
                }
                else
                {
                    // The depot and cash-desk lists are loaded once, on leaving step 4, because
                    // filling them needs a live connection to the program; if that fails, the
                    // wizard stays on step 4.
                    if (_adim == 4) ListeleriDoldur();
                    _adim++;
                    Goster();
                }
            }
        }
        catch (Exception ex) when (ex is BaglantiHatasi or SqlException or InvalidOperationException)
        {
            HataGoster(ex.Message);
        }
        finally
        {
            Ileri.IsEnabled = true;
        }
    }

    /// <summary>Geçerli adımı sınar ve devam etmeye değer miyse true.</summary>
    private async Task<bool> AdimDogrula()
    {
        switch (_adim)
        {
            case 1:
                var kod = Kod.Text.Trim();
                // Exactly eight digits with nothing around them after trimming; "1234567" or
                // "12345678a" is rejected before any network call.
                if (!Regex.IsMatch(kod, @"^\d{8}$"))
                {
                    HataGoster("Tedarikçi kodu 8 rakamdan oluşur.");
                    return false;
                }
                KodSonuc.Text = "Sorgulanıyor...";
                KodSonuc.Foreground = System.Windows.Media.Brushes.Gray;
                var lisans = await SolnomexApi.LisansSorgula(kod);
                if (!lisans.Gecerli)
                {
                    KodSonuc.Text = "";
                    HataGoster(lisans.Mesaj ?? "Kod bulunamadı.");
                    return false;
                }
                // The code exists but lacks a paid active package, so the firm name is shown while
                // the wizard stays on step 1.
                if (!lisans.UcretliAktif)
                {
                    KodSonuc.Text = lisans.FirmaAdi;
                    HataGoster(lisans.Mesaj ?? "BrataDor ücretli, aktif bir paket gerektirir.");
                    return false;
                }
                KodSonuc.Text = $"✓ {lisans.FirmaAdi} — {lisans.SiteUrl}";
                KodSonuc.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(15, 157, 88));
                _ayar.TedarikciKodu = kod;
                _ayar.FirmaAdi = lisans.FirmaAdi;
                // The match summaries are reset only when the licensed site differs from the
                // stored one, so re-running setup for the same site keeps them.
                if (_ayar.SiteUrl != lisans.SiteUrl)
                {
                    _ayar.SiteUrl = lisans.SiteUrl;
                    Eslestirici.OzetleriSifirla(); // farklı siteyse stok kimlikleri karışır
                }
                _ayar.LisansAktif = true;
                _ayar.SonLisansKontrolu = DateTime.Now;
                SiteUrl.Text = lisans.SiteUrl;
                return true;

            case 2:
                var p = Programlar.SelectedItem as ProgramTanimi;
                // Catalog entries with `Hazir` false cannot be chosen, even if they appear in the
                // list.
                if (p == null || !p.Hazir)
                {
                    HataGoster("Bir program seçin.");
                    return false;
                }
                if (_ayar.Program != p.Kimlik) // program değiştiyse bağlantı ayarları geçersiz
                {
                    _ayar.Veritabani = "";
                    Veritabani.ItemsSource = null;
                    Eslestirici.OzetleriSifirla();
                }
                // Sunucu boşsa ya da başka bir programın varsayılan sunucusuysa bu programın varsayılanına çevir.
                var sunucu = Sunucu.Text.Trim();
                // Replaces the server only when it is empty or equals another program's non-empty
                // default, ignoring case; a server the user typed that matches no default is kept.
                // The check excludes `p` itself, so its own default is never treated as foreign.
                if (sunucu == "" || AdaptorKatalogu.Programlar.Any(x =>
                        x != p && x.VarsayilanSunucu != "" && x.VarsayilanSunucu.Equals(sunucu, StringComparison.OrdinalIgnoreCase)))
                {
                    Sunucu.Text = p.VarsayilanSunucu;
                }
                // Assigned after the comparison above, so that comparison still sees the previous
                // program.
                _ayar.Program = p.Kimlik;
                ProgramMetinleri(p);
                return true;

            case 3:
                // True only when the program offers the API option and the user has checked it;
                // otherwise control falls through to the database path.
                if (ApiSecili)
                {
                    // Mikro Desktop API yolu: veritabanı seçilmez, API'ye bağlanılır.
                    ApiAyarlariniAl();
                    _ayar.MikroYontem = "api";
                    if (_ayar.MikroApiAdres == "" || _ayar.MikroApiAnahtari == "" ||
                        _ayar.MikroFirmaKodu == "" || _ayar.MikroKullanici == "")
                    {
                        HataGoster("API adresi, API anahtarı, firma kodu ve kullanıcı kodu gerekli.");
                        return false;
                    }
                    // The year is optional: empty passes, while "26" or "20x6" is rejected.
                    if (_ayar.MikroCalismaYili != "" && !Regex.IsMatch(_ayar.MikroCalismaYili, @"^\d{4}$"))
                    {
                        HataGoster("Çalışma yılı 4 rakam olmalı (ör. 2026) ya da boş bırakılmalı.");
                        return false;
                    }
                    // The firm code stands in for a database name, so switching firms counts as a
                    // change of source below.
                    var apiKimlik = "API:" + _ayar.MikroFirmaKodu;
                    // Compared before the overwrite below; reversing the order would never reset
                    // the summaries.
                    if (_ayar.Veritabani != apiKimlik)
                        Eslestirici.OzetleriSifirla(); // farklı kaynak, stok kimlikleri karışabilir
                    _ayar.Veritabani = apiKimlik;
                    ApiSonuc.Text = "Bağlanılıyor...";
                    ApiSonuc.Foreground = System.Windows.Media.Brushes.Gray;
                    // The connection test runs off the UI thread, so the window stays responsive
                    // while it waits.
                    await Task.Run(() =>
                    {
                        using var a = AdaptorKatalogu.Olustur(_ayar);
                        a.Dene();
                    });
                    ApiSonuc.Text = "✓ Mikro API'ye bağlanıldı.";
                    ApiSonuc.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(15, 157, 88));
                    return true;
                }

                // Veritabanına doğrudan yazma yolu.
                if (Programlar.SelectedItem is ProgramTanimi secili && secili.ApiSecenegi)
                {
                    _ayar.MikroYontem = "db";
                    if (_ayar.Veritabani.StartsWith("API:"))
                        _ayar.Veritabani = "";
                }
                // Server and login fields are copied before `Olustur`, so the test uses what is on
                // screen now.
                DbAyarlariniAl();
                // Fails when the combo is empty or has no selection, for example when Listele was
                // never clicked and no database was saved.
                if (Veritabani.SelectedItem is not string veritabani)
                {
                    HataGoster("Önce veritabanlarını listeleyip çalışma veritabanını seçin.");
                    return false;
                }
                if (_ayar.Veritabani != veritabani) // aynı seçimse eşleşme özeti kalsın
                    Eslestirici.OzetleriSifirla(); // farklı kaynak, stok kimlikleri karışabilir
                _ayar.Veritabani = veritabani;
                // Unlike the API path, this test runs synchronously on the calling thread; the
                // adaptor is disposed right after `Dene`.
                using (var adaptor = AdaptorKatalogu.Olustur(_ayar))
                    adaptor.Dene();
                return true;

            case 4:
                var anahtar = Anahtar.Text.Trim();
                if (anahtar == "")
                {
                    HataGoster("Bağlantı anahtarını yapıştırın.");
                    return false;
                }
                // Uses the site address set in step 1; the key is stored in the settings only
                // after the status call returns.
                using (var api = new MagazaApi(_ayar.SiteUrl, anahtar))
                {
                    var durum = await api.Durum();
                    AnahtarSonuc.Text = $"✓ Mağazaya bağlanıldı: {durum["magaza"]}";
                    AnahtarSonuc.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(15, 157, 88));
                }
                _ayar.MagazaAnahtari = anahtar;
                return true;

            default:
                // Accepts whole minutes from 1 to 1440 inclusive; "0", "1441" or "abc" are
                // rejected.
                if (!int.TryParse(Aralik.Text.Trim(), out var aralik) || aralik is < 1 or > 1440)
                {
                    HataGoster("Eşitleme aralığı 1 ile 1440 dakika arasında olmalı.");
                    return false;
                }
                // The password is required only when exporting customer accounts is checked; for
                // example, a 3-character password blocks the step.
                if (CariAktar.IsChecked == true && CariSifre.Password.Length < 4)
                {
                    HataGoster("Carileri aktarmak için en az 4 karakterlik bir ilk giriş şifresi belirleyin.");
                    return false;
                }
                if (Seri.Text.Trim() == "" || CariOnEk.Text.Trim() == "")
                {
                    HataGoster("Fatura serisi ve cari kod ön eki boş olamaz.");
                    return false;
                }
                _ayar.AralikDakika = aralik;
                // Empty when the list loaded on leaving step 4 has nothing selected.
                _ayar.VarsayilanDepo = Depo.SelectedItem as string ?? "";
                _ayar.TahsilatKasasi = Kasa.SelectedItem as string ?? "";
                // Stored in uppercase using the invariant culture, so "abc" becomes "ABC".
                _ayar.FaturaSeri = Seri.Text.Trim().ToUpperInvariant();
                _ayar.CariOnEk = CariOnEk.Text.Trim().ToUpperInvariant();
                _ayar.KargoStokKodu = Kargo.Text.Trim();
                _ayar.TeklifModuluVar = TeklifModulu.IsChecked == true;
                _ayar.YeniUrunleriEkle = YeniUrun.IsChecked == true;
                _ayar.YeniUrunlerAktif = YeniUrunAktif.IsChecked == true;
                _ayar.FiyatGuncelle = Fiyat.IsChecked == true;
                _ayar.YalnizWebdeGorunsun = Webde.IsChecked == true;
                _ayar.StokKartiAc = StokKarti.IsChecked == true;
                _ayar.CarileriAktar = CariAktar.IsChecked == true;
                _ayar.CariSabitSifre = CariSifre.Password;
                _ayar.BakiyeEsitle = Bakiye.IsChecked == true;
                return true;
        }
    }

    /// <summary>Veritabanı adımındaki alanları ayarlara geçirir (Listele ve Devam'ın ortak yarısı).</summary>
    private void DbAyarlariniAl()
    {
        _ayar.Sunucu = Sunucu.Text.Trim();
        _ayar.WindowsKimlik = KimlikWindows.IsChecked == true;
        _ayar.Kullanici = Kullanici.Text.Trim();
        // The password is kept as typed, unlike the trimmed fields around it.
        _ayar.Sifre = Sifre.Password;
        _ayar.YeniYilaGec = YeniYil.IsChecked == true;
    }

    private void KimlikDegisti(object sender, RoutedEventArgs e)
    {
        if (SqlAlanlari != null) // ilk tetik Window kurulurken, alan daha bağlanmadı
            SqlAlanlari.Visibility = KimlikSql.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Copies the on-screen connection fields first, then lists databases through the adaptor for
    /// the stored program.
    /// </summary>
    private void ListeleTiklandi(object sender, RoutedEventArgs e)
    {
        DbAyarlariniAl();
        try
        {
            var adaptor = AdaptorKatalogu.Bul(_ayar.Program);
            var liste = adaptor.Veritabanlari(_ayar);
            Veritabani.ItemsSource = liste;
            // Keeps the previously saved database when it is in the new list; otherwise picks the
            // first one, or null when the list is empty.
            Veritabani.SelectedItem = liste.Contains(_ayar.Veritabani) ? _ayar.Veritabani : liste.FirstOrDefault();
            DbSonuc.Text = liste.Count == 0
                ? $"Bu sunucuda {adaptor.KisaAd} veritabanı bulunamadı."
                : $"{liste.Count} {adaptor.KisaAd} veritabanı bulundu.";
            DbSonuc.Foreground = liste.Count == 0 ? System.Windows.Media.Brushes.DarkOrange : System.Windows.Media.Brushes.Gray;
            HataGoster("");
        }
        catch (SqlException ex)
        {
            // SQL Server error 18456 is a failed login, so that case gets its own message.
            HataGoster(ex.Number == 18456 ? "Kullanıcı adı veya şifre hatalı."
                                          : "SQL Server'a bağlanılamadı: " + ex.Message);
        }
    }

    /// <summary>Son adımın depo ve kasa listeleri (programa bu adıma geçerken bağlanılır).</summary>
    private void ListeleriDoldur()
    {
        // Built from `_ayar`, which already holds the connection settings from step 3; a failure
        // here keeps the wizard on step 4.
        using var adaptor = AdaptorKatalogu.Olustur(_ayar);
        var depolar = adaptor.Depolar();
        Depo.ItemsSource = depolar;
        // Keeps the saved depot if it is still listed; otherwise the first one, or nothing when
        // the list is empty. The cash-desk list below follows the same rule.
        Depo.SelectedItem = depolar.Contains(_ayar.VarsayilanDepo) ? _ayar.VarsayilanDepo : depolar.FirstOrDefault();
        var kasalar = adaptor.Kasalar();
        Kasa.ItemsSource = kasalar;
        Kasa.SelectedItem = kasalar.Contains(_ayar.TahsilatKasasi) ? _ayar.TahsilatKasasi : kasalar.FirstOrDefault();
    }

    private void Bitir()
    {
        _ayar.Kaydet();
        // Servis işlemi yükseltilmiş yetkiyle yapılır; başarısız olsa da kaydedilen ayar kalır:
        // hatayı göster, pencereyi açık tut.
        var servisEylemi = ServisYonetimi.Kurulu && !_ayar.WindowsKimlik ? "yeniden" : "kur";
        if (!ServisYonetimi.Yukseltilmis(servisEylemi, out var hata))
        {
            HataGoster($"Ayarlar kaydedildi ama servis {(servisEylemi == "kur" ? "kurulamadı" : "yeniden başlatılamadı")}: " + hata);
            return;
        }
        // On first setup the main window is opened through the application object before this
        // window closes; in edit mode the window just closes.
        if (!_duzenle) ((App)Application.Current).PencereAc(true);
        Close();
    }
}

using System.Windows;
using System.Windows.Threading;
using BrataDor.Core;
using BrataDor.Servis;

namespace BrataDor.Views;

/// <summary>
/// Ana pencere: servisin son tur sonucu, servisin durumu ve günlüğün son satırları; birkaç
/// saniyede bir yenilenir. Eşitlemeyi servis yapar, pencere yalnızca tetik dosyası bırakır.
/// </summary>
public partial class AnaWindow : Window
{
    private readonly DispatcherTimer _zamanlayici = new() { Interval = TimeSpan.FromSeconds(3) };

    public AnaWindow(bool ilkKurulum)
    {
        InitializeComponent();
        if (ilkKurulum)
        {
            Bilgi.Text = "Kurulum tamamlandı. Servis ilk eşitlemeyi birazdan yapacak.";
            Bilgi.Visibility = Visibility.Visible;
        }
        _zamanlayici.Tick += (_, _) => Yenile();
        _zamanlayici.Start();
        Closed += (_, _) => _zamanlayici.Stop();
        Yenile();
    }

    private void Yenile()
    {
        var tur = ConnectServisi.DurumOku();
        SonTur.Text = tur == null ? "Henüz eşitleme yapılmadı." : $"{tur.Zaman:dd.MM.yyyy HH:mm} — {(tur.Hata ? "HATA: " : "")}{tur.Mesaj}";
        SonTur.Foreground = tur?.Hata == true ? System.Windows.Media.Brushes.Firebrick : System.Windows.Media.Brushes.Black;
        ServisDurumu.Text = ServisYonetimi.Durum switch
        {
            null => "Servis kurulu değil. Ayarlar'dan kurulumu tamamlayın.",
            System.ServiceProcess.ServiceControllerStatus.Running => "Çalışıyor",
            System.ServiceProcess.ServiceControllerStatus.Stopped => "Durdu",
            var d => d.ToString(),
        };
        GunlukSatirlari.Text = string.Join(Environment.NewLine, Gunluk.SonSatirlar(200));
        GunlukSatirlari.ScrollToEnd();
    }

    private void SimdiTiklandi(object sender, RoutedEventArgs e)
    {
        try
        {
            File.WriteAllText(ConnectServisi.TetikDosyasi, "1");
            Bilgi.Text = "Eşitleme istendi; servis birkaç saniye içinde başlayacak.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Bilgi.Text = "Eşitleme istenemedi: " + ex.Message;
        }
        Bilgi.Visibility = Visibility.Visible;
    }

    private void AyarlarTiklandi(object sender, RoutedEventArgs e)
    {
        new KurulumWindow(true) { Owner = this }.ShowDialog();
        Yenile();
    }
}

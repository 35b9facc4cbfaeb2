using System.Windows;
using BrataDor.Core;
using BrataDor.Views;

namespace BrataDor;

/// <summary>Masaüstü uygulaması: ilk çalıştırmada kurulum sihirbazı, sonra ana pencere.</summary>
public sealed class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        if (Ayarlar.Oku().Tamam)
        {
            PencereAc(false);
        }
        else
        {
            new KurulumWindow(false).Show();
        }
    }

    /// <summary>Ana pencereyi açar; ilk kurulumdan sonra açılıyorsa bunu da söyler.</summary>
    public void PencereAc(bool ilkKurulum)
    {
        MainWindow = new AnaWindow(ilkKurulum);
        MainWindow.Show();
    }
}

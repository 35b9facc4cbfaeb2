// STAND-IN for Windows' service manager (System.ServiceProcess), compiled into BrataDor on build
// OSes other than Windows, where the real package throws PlatformNotSupportedException.
// ServiceBase.Run keeps the service in the foreground until Stop(), Ctrl+C or SIGTERM, calling
// OnStart and OnStop. There is no service manager here: GetServices is empty, and a controller's
// Status, Start and Stop refuse with InvalidOperationException, as for a service not installed.
using System.Runtime.InteropServices;

namespace System.ServiceProcess;

public enum ServiceControllerStatus
{
    Stopped = 1,
    StartPending = 2,
    StopPending = 3,
    Running = 4,
    ContinuePending = 5,
    PausePending = 6,
    Paused = 7,
}

public class ServiceBase : IDisposable
{
    private readonly ManualResetEventSlim _dur = new();

    public string ServiceName { get; set; } = "";
    public bool CanStop { get; set; }
    public bool CanShutdown { get; set; }

    protected virtual void OnStart(string[] args) { }
    protected virtual void OnStop() { }
    protected virtual void OnShutdown() { }

    public void Stop() => _dur.Set();

    public static void Run(ServiceBase servis)
    {
        using var kesme = PosixSignalRegistration.Create(PosixSignal.SIGINT, s => { s.Cancel = true; servis.Stop(); });
        using var sonlanma = PosixSignalRegistration.Create(PosixSignal.SIGTERM, s => { s.Cancel = true; servis.Stop(); });
        servis.OnStart(Environment.GetCommandLineArgs());
        servis._dur.Wait();
        servis.OnStop();
    }

    public void Dispose() => _dur.Dispose();
}

public class ServiceController(string name) : IDisposable
{
    public string ServiceName { get; } = name;

    public ServiceControllerStatus Status => throw Yok();

    public static ServiceController[] GetServices() => [];

    public void Start() => throw Yok();

    public void Stop() => throw Yok();

    public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout) => throw Yok();

    private InvalidOperationException Yok() => new($"Service {ServiceName} was not found on computer '.'. (no service manager on this OS)");

    public void Dispose() { }
}

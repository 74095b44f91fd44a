using System;
using System.Diagnostics;
using System.Text;
using static MeetGuard.Services.NativeMethods;

namespace MeetGuard.Services;

/// <summary>
/// Sorveglia, due volte al secondo sul thread della UI, la finestra del browser: la finestra in
/// primo piano, il titolo della riunione e il desktop di input. Chiude la sessione una volta sola.
/// </summary>
internal sealed class WindowMonitorService : IDisposable
{
    private const int TitleGraceTicks = 6; // ~3 s fuori da Meet prima di chiudere la sessione

    private static readonly int OwnProcessId = Process.GetCurrentProcess().Id;
    private readonly IntPtr _ownerHandle;
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 500 };
    private BrowserLauncher? _browser;
    private IntPtr _lastViolator = IntPtr.Zero;
    private int _ticksOffMeet;
    private bool _meetShown;
    private int _ticksGone;
    private volatile bool _stopped = true;

    public string AuthorizedMeetUrl { get; set; } = "";

    /// <summary>Titolo della finestra che ha preso il primo piano.</summary>
    public event Action<string>? OnViolation;
    public event Action<SessionEndReason>? OnSessionEnded;

    public WindowMonitorService(IntPtr ownerHandle)
    {
        _ownerHandle = ownerHandle;
        _timer.Tick += (_, _) => Check();
    }

    public void Start(BrowserLauncher browser)
    {
        _browser = browser;
        _stopped = false;
        _timer.Start();
    }

    /// <summary>Sicuro da qualsiasi thread: il prossimo tick non controlla più nulla.</summary>
    public void Stop()
    {
        _stopped = true;
        try { _timer.Stop(); } catch (Exception) { }
    }

    private void Check()
    {
        if (_stopped || _browser == null) return;
        IntPtr hWnd = _browser.BrowserWindowHandle;

        // Un browser chiuso normalmente lo segnala il launcher all'uscita del processo: qui si attende un tick.
        _ticksGone = !IsWindow(hWnd) || !_browser.IsBrowserRunning() ? _ticksGone + 1 : 0;
        if (_ticksGone >= 2) { End(SessionEndReason.BrowserCrashed); return; }
        if (_ticksGone > 0) return;
        if (InputDesktopName() != "Default") { End(SessionEndReason.DesktopSwitched); return; }

        // Conta solo dopo che il titolo ha mostrato la riunione: la pagina può essere ancora in caricamento.
        bool onMeet = GetWindowTitle(hWnd).IndexOf(MeetingCode(), StringComparison.OrdinalIgnoreCase) >= 0;
        _meetShown |= onMeet;
        _ticksOffMeet = onMeet || !_meetShown ? 0 : _ticksOffMeet + 1;
        if (_ticksOffMeet >= TitleGraceTicks) { End(SessionEndReason.MeetWindowClosed); return; }

        IntPtr fg = GetForegroundWindow();
        if (fg == IntPtr.Zero || fg == hWnd || fg == _ownerHandle || IsOwnOrBrowserProcess(fg))
        {
            _lastViolator = IntPtr.Zero;
            return;
        }
        if (fg != _lastViolator)
        {
            _lastViolator = fg;
            OnViolation?.Invoke(GetWindowTitle(fg));
        }
        SetForegroundWindow(hWnd);
    }

    private string MeetingCode()
    {
        string path = new Uri(AuthorizedMeetUrl).AbsolutePath.TrimEnd('/');
        return path.Substring(path.LastIndexOf('/') + 1);
    }

    private bool IsOwnOrBrowserProcess(IntPtr hWnd)
    {
        GetWindowThreadProcessId(hWnd, out uint pid);
        return pid == OwnProcessId || pid == _browser!.BrowserProcessId;
    }

    /// <summary>Il nome del desktop di input; vuoto se non si può aprire (desktop sicuro).</summary>
    private static string InputDesktopName()
    {
        IntPtr desk = OpenInputDesktop(0, false, 0);
        if (desk == IntPtr.Zero) return "";
        try
        {
            var name = new StringBuilder(256);
            return GetUserObjectInformation(desk, UOI_NAME, name, name.Capacity * 2, out _) ? name.ToString() : "";
        }
        finally { CloseDesktop(desk); }
    }

    private void End(SessionEndReason reason)
    {
        Stop();
        OnSessionEnded?.Invoke(reason);
    }

    public void Dispose()
    {
        Stop();
        _timer.Dispose();
    }
}

/*
 * Looks for the first existing browser executable, taking the SupportedBrowser values in enum
 * order, and starts it in kiosk mode on the meeting link with a new temporary profile folder, then
 * polls for up to 30 seconds for a visible top-level window of that process. The window handle and
 * process id are read by the window monitor; if the process exits on its own, the Exited handler
 * stops the monitor and raises OnSessionEnded. KillBrowser sets a flag first so a deliberate kill
 * raises nothing, and Dispose kills the browser and deletes the profile folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using static MeetGuard.Services.NativeMethods;

namespace MeetGuard.Services;

/// <summary>
/// Avvia il primo browser supportato in modalità kiosk sul link Meet, con un profilo temporaneo
/// nuovo, e ne segue il processo: se il browser si chiude durante la sessione, la sessione termina.
/// </summary>
internal sealed class BrowserLauncher : IDisposable
{
    private Process? _process;
    private string? _profileDir;
    /// <summary>
    /// Volatile because the Exited handler reads it on a thread-pool thread, not the thread that
    /// called KillBrowser.
    /// </summary>
    private volatile bool _killing;

    public IntPtr BrowserWindowHandle { get; private set; } = IntPtr.Zero;
    public int BrowserProcessId => _process?.Id ?? 0;
    public WindowMonitorService? WindowMonitor { get; set; }

    /// <summary>Messaggio per la schermata finale quando il browser si chiude o manca.</summary>
    public event Action<string>? OnSessionEnded;

    public void Launch(string meetLink)
    {
        // For each browser the roots come in order Program Files, Program Files (x86), local app
        // data, so a Chrome under local app data still wins over any Edge.
        var found = Enum.GetValues(typeof(SupportedBrowser)).Cast<SupportedBrowser>()
            .SelectMany(b => CandidatePaths(b).Select(path => (browser: b, path)))
            .FirstOrDefault(c => File.Exists(c.path));
        // With no existing candidate FirstOrDefault yields a default tuple, whose path is null.
        if (found.path == null)
        {
            OnSessionEnded?.Invoke("Nessun browser supportato trovato (Chrome, Edge o Firefox): impossibile avviare la sessione.");
            return;
        }

        // The N format gives 32 hex digits with no dashes, a new folder per launch, so no earlier
        // profile state is reused.
        _profileDir = Path.Combine(Path.GetTempPath(), "MeetGuard-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(_profileDir);
        string args = found.browser == SupportedBrowser.Firefox
            ? $"--kiosk --new-instance --profile \"{_profileDir}\" \"{meetLink}\""
            : $"--kiosk --no-first-run --user-data-dir=\"{_profileDir}\" \"{meetLink}\"";

        // Kept only once started: a process that failed to start has no state to ask.
        var process = new Process
        {
            StartInfo = new ProcessStartInfo(found.path, args) { UseShellExecute = false },
            EnableRaisingEvents = true
        };
        process.Exited += (_, _) =>
        {
            if (_killing) return;
            WindowMonitor?.Stop();
            OnSessionEnded?.Invoke("Il browser è stato chiuso: la sessione è terminata.");
        };
        process.Start();
        // Assigned only after Start returns; if Start throws, _process stays null and
        // IsBrowserRunning reports false.
        _process = process;

        // Attende fino a 30 s una finestra visibile di primo livello del processo avviato.
        for (var deadline = DateTime.UtcNow.AddSeconds(30); DateTime.UtcNow < deadline && !_process.HasExited; Thread.Sleep(250))
        {
            // Returning false stops the enumeration at the first match; if the process exits or 30
            // s pass with no visible window, the handle stays zero.
            EnumWindows((hWnd, _) =>
            {
                if (GetWindowThreadProcessId(hWnd, out uint pid) != 0 && pid == _process.Id && IsWindowVisible(hWnd))
                {
                    BrowserWindowHandle = hWnd;
                    return false;
                }
                return true;
            }, IntPtr.Zero);
            if (BrowserWindowHandle != IntPtr.Zero) return;
        }
    }

    private static string[] CandidatePaths(SupportedBrowser browser)
    {
        string[] relative = browser switch
        {
            SupportedBrowser.Chrome => new[] { "Google", "Chrome", "Application", "chrome.exe" },
            SupportedBrowser.Edge => new[] { "Microsoft", "Edge", "Application", "msedge.exe" },
            _ => new[] { "Mozilla Firefox", "firefox.exe" },
        };
        // Roots unset in the environment are dropped, so a 32-bit system simply yields fewer
        // candidates.
        return new[] { "ProgramFiles", "ProgramFiles(x86)", "LOCALAPPDATA" }
            .Select(Environment.GetEnvironmentVariable)
            .Where(root => !string.IsNullOrEmpty(root))
            .Select(root => Path.Combine(new[] { root! }.Concat(relative).ToArray()))
            .ToArray();
    }

    public bool IsBrowserRunning() => _process != null && !_process.HasExited;

    public void KillBrowser()
    {
        _killing = true;
        try
        {
            if (IsBrowserRunning()) _process!.Kill();
            // Also runs when the process had already exited, and waits at most 3 s; any exception
            // here is swallowed.
            _process?.WaitForExit(3000);
        }
        catch (Exception) { }
    }

    public void Dispose()
    {
        KillBrowser();
        _process?.Dispose();
        try { if (_profileDir != null) Directory.Delete(_profileDir, true); }
        catch (Exception) { }
    }
}

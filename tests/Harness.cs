using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using MeetGuard.Forms;
using MeetGuard.Services;
using Xunit;
using TextBox = System.Windows.Forms.TextBox;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MeetGuard.Tests;

/// <summary>The server stand-in from stubs/server on a free port, with the lines it prints.</summary>
internal sealed class StubServer : IDisposable
{
    private readonly Process _process;
    private readonly List<string> _lines = new();
    public string Url { get; }

    public StubServer(params string[] args)
    {
        // Port 0 makes the OS choose a free port, which is read and then released for the server
        // to bind.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Url = $"http://127.0.0.1:{port}";
        // The port goes first, then the caller's arguments; output lines are stored as they
        // arrive, and the constructor fails if LISTENING does not appear within 10 s.
        _process = Process.Start(new ProcessStartInfo("mono",
            $"\"{Path.Combine(Harness.Root, "stubs/server/bin/Debug/net48/Server.exe")}\" {port} {string.Join(" ", args)}")
        { UseShellExecute = false, RedirectStandardOutput = true })!;
        _process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (_lines) _lines.Add(e.Data); };
        _process.BeginOutputReadLine();
        Assert.True(WaitFor(l => l.StartsWith("LISTENING")), "the server stand-in did not start");
    }

    public string[] Lines { get { lock (_lines) return _lines.ToArray(); } }

    public bool WaitFor(Func<string, bool> match, int seconds = 10) =>
        Harness.Until(() => Lines.Any(match), seconds);

    public void Dispose() { try { _process.Kill(); } catch (InvalidOperationException) { } }
}

/// <summary>
/// MainForm on the one UI thread of the test run: Mono's WindowsFormsSynchronizationContext posts
/// every continuation to the thread that created its first control.
/// </summary>
internal sealed class RunningForm : IDisposable
{
    /// <summary>
    /// Static, so the UI thread starts once, on first use, and every RunningForm shares it.
    /// </summary>
    private static readonly Control Ui = StartUiThread();
    public MainForm Form { get; }

    private static Control StartUiThread()
    {
        Control? ui = null;
        using var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            // Creating the handle here ties the control to this thread, so Invoke on it runs work
            // on this thread.
            ui = new Control();
            ui.CreateControl();
            ready.Set();
            while (true) Application.Run(); // "Chiudi MeetGuard" ends the loop with Application.Exit
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        // Blocks until the control exists, so no Invoke can run before the thread is ready.
        ready.Wait();
        return ui!;
    }

    public RunningForm(string? code = null)
    {
        // The form is built on the UI thread so its controls belong to that thread.
        Form = (MainForm)Ui.Invoke(new Func<MainForm>(() => new MainForm(code)));
        using var shown = new ManualResetEventSlim();
        // Subscribing before Show means the Shown event cannot fire unnoticed.
        On(() => { Form.Shown += (_, _) => shown.Set(); Form.Show(); });
        shown.Wait();
    }

    public T On<T>(Func<T> action) => (T)Ui.Invoke(action);
    public void On(Action action) => Ui.Invoke(action);

    public T Field<T>(string name) =>
        On(() => (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(Form)!);

    /// <summary>
    /// A hidden label counts as no error, whatever text it still holds.
    /// </summary>
    public string Error => On(() => Field<Label>("_lblError").Visible ? Field<Label>("_lblError").Text : "");
    public string EndMessage => On(() => Field<Panel>("_endPanel").Visible ? Field<Label>("_lblEndMessage").Text : "");

    public void Join(string server, string code, string name = "Mario Rossi", string email = "mario@example.it") => On(() =>
    {
        Field<TextBox>("_txtServerUrl").Text = server;
        Field<TextBox>("_txtSessionCode").Text = code;
        Field<TextBox>("_txtFullName").Text = name;
        Field<TextBox>("_txtEmail").Text = email;
        Field<Button>("_btnJoin").PerformClick();
    });

    /// <summary>What the tray menu and the services call to end the session.</summary>
    public void EndSession(SessionEndReason reason) => On(() =>
        typeof(MainForm).GetMethod("EndSession", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(Form, new object[] { reason }));

    /// <summary>
    /// True only while the lockdown field is set and the form itself is hidden.
    /// </summary>
    public bool InLockdown => On(() => Field<bool>("_isInLockdown") && !Form.Visible);

    /// <summary>Waits for a message box with this title and presses the button of this result (Mono names it so).</summary>
    public bool Answer(string title, DialogResult result, int seconds = 10) => Harness.Until(() => On(() =>
    {
        // Polled every 100 ms; a button is clicked only once a box with this title and a button
        // with the result's name exist.
        var box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == title);
        var button = box?.Controls.OfType<Button>().FirstOrDefault(b => b.Text == result.ToString());
        button?.PerformClick();
        return button != null;
    }), seconds);

    public bool IsOpen => On(() => Application.OpenForms.Cast<Form>().Contains(Form));

    public void Dispose()
    {
        // A form the test already closed needs no cleanup.
        if (!IsOpen) return;
        EndSession(SessionEndReason.UserRequest);
        On(() => Form.Close());
    }
}

internal static class Harness
{
    /// <summary>
    /// Four levels up from the output folder, as from tests/bin/Debug/net48 back to the folder
    /// holding tests and stubs.
    /// </summary>
    public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));

    public static string SettingsFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MeetGuard", "settings.json");

    public static bool Until(Func<bool> condition, int seconds)
    {
        for (var end = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < end; Thread.Sleep(100))
            if (condition()) return true;
        // One last check after the deadline, so a condition met during the final sleep still
        // counts.
        return condition();
    }
}

/*
 * Tests the locked-down session. Each test joins a StubServer with code NQRP5D and waits until the
 * form reports lockdown and the browser window shows the Meet. It then acts on the X display with
 * xdotool, xset and xterm. It checks what the client did through the lines the stub records
 * (HEARTBEAT, violations, LEAVE) and through private fields of the form, such as the tray icon,
 * the browser launcher and the panels. Every way a session ends must produce both an end message
 * on the form and a LEAVE line naming the SessionEndReason.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Windows.Forms;
using MeetGuard.Forms;
using MeetGuard.Services;
using Xunit;

namespace MeetGuard.Tests;

public class LockdownTests
{
    /// <summary>
    /// The caller owns the returned form and disposes it; the failure messages show the form's
    /// error or the current browser title, so a timeout says which stage stalled.
    /// </summary>
    private static RunningForm Lockdown(StubServer server)
    {
        var app = new RunningForm();
        app.Join(server.Url, "NQRP5D");
        Assert.True(Harness.Until(() => app.InLockdown, 40), app.Error);
        Assert.True(Harness.Until(() => MeetTitle(app).Contains("Meet – abc-defg-hij"), 10), MeetTitle(app));
        return app;
    }

    /// <summary>
    /// Blocks until the external command exits, so the keys or display change are sent before the
    /// next assertion starts waiting.
    /// </summary>
    private static void Run(string command, string args) => Process.Start(command, args)!.WaitForExit();

    /// <summary>Types into the Meet page, as the trainee would with the browser in front.</summary>
    private static void TypeInMeet(RunningForm app, string keys) =>
        Run("xdotool", $"windowfocus --sync {app.On(() => Browser(app).BrowserWindowHandle)} sleep 2 {keys}");

    /// <summary>
    /// Reads the native title of the browser window, which the tests use to see whether the Meet
    /// page is still loaded.
    /// </summary>
    private static string MeetTitle(RunningForm app) => app.On(() => NativeMethods.GetWindowTitle(Browser(app).BrowserWindowHandle));

    private static BrowserLauncher Browser(RunningForm app) => app.Field<BrowserLauncher>("_browserLauncher");

    [Fact]
    public void JoinOpensTheMeetAndHidesBehindTheTray()
    {
        using var server = new StubServer();
        using var app = Lockdown(server);
        Assert.Equal("MeetGuard — Sicurezza sul lavoro [NQRP5D]", app.On(() => app.Field<NotifyIcon>("_trayIcon").Text));
        // Every screen but one must be covered by a visible BlackoutForm; with a single screen the
        // expected count is zero.
        Assert.Equal(Screen.AllScreens.Length - 1, app.On(() => Application.OpenForms.OfType<BlackoutForm>().Count(f => f.Visible)));
        Assert.True(server.WaitFor(l => l.StartsWith("HEARTBEAT NQRP5D Mario Rossi lockdown=True meet=True")));
    }

    [Fact]
    public void BlockedKeysReachTheServer()
    {
        using var server = new StubServer();
        using var app = Lockdown(server);
        // The plain keys a and b come last and must add nothing, because the expected line ends
        // with exactly three violations in the order they were pressed.
        Run("xdotool", "key super ctrl+Escape alt+Tab a b");
        Assert.True(server.WaitFor(l => l.EndsWith("violations: KEY_BLOCKED(Win), KEY_BLOCKED(Ctrl+Esc), KEY_BLOCKED(Alt+Tab)"), 20),
            string.Join("\n", server.Lines));
    }

    /// <summary>
    /// The key codes are the Windows virtual keys for left Win (0x5B), Tab (0x09), Escape (0x1B)
    /// and F4 (0x73). The null rows check that Ctrl+Tab, Shift+Esc and a plain F4 stay allowed.
    /// </summary>
    [Theory]
    [InlineData(0x5B, false, false, false, "Win")]
    [InlineData(0x09, true, false, false, "Alt+Tab")]
    [InlineData(0x1B, true, false, false, "Alt+Esc")]
    [InlineData(0x73, true, false, false, "Alt+F4")]
    [InlineData(0x1B, false, true, false, "Ctrl+Esc")]
    [InlineData(0x1B, false, true, true, "Ctrl+Shift+Esc")]
    [InlineData(0x09, false, true, false, null)]
    [InlineData(0x1B, false, false, true, null)]
    [InlineData(0x73, false, false, false, null)]
    public void OnlySystemKeysAreBlocked(int vk, bool alt, bool ctrl, bool shift, string? name) =>
        Assert.Equal(name, KeyboardHookService.BlockedKeyName(vk, alt, ctrl, shift));

    [Fact]
    public void AnotherWindowInFrontIsReportedAndPushedBack()
    {
        using var server = new StubServer();
        using var app = Lockdown(server);
        // The xterm title "Intruso" is the name the violation must carry; the finally block kills
        // it so it does not cover the display in later tests.
        using var xterm = Process.Start("xterm", "-T Intruso")!;
        try
        {
            Run("xdotool", "search --sync --name Intruso windowraise windowfocus");
            var browser = app.On(() => Browser(app).BrowserWindowHandle);
            // The window raised by xdotool must be pushed back within the bound of 5, with the
            // browser in front again.
            Assert.True(Harness.Until(() => NativeMethods.GetForegroundWindow() == browser, 5));
            Assert.True(server.WaitFor(l => l.EndsWith("violations: FOCUS_VIOLATION(Intruso)"), 20), string.Join("\n", server.Lines));
        }
        finally { xterm.Kill(); }
    }

    [Theory]
    [InlineData("leave", "MeetWindowClosed")]
    [InlineData("saver", "DesktopSwitched")]
    [InlineData("close", "BrowserCrashed")]
    public void TheSessionEndsWhenTheMeetIsLeft(string trigger, string reasonName)
    {
        // The reason name from the row is parsed into the enum, so it must match a
        // SessionEndReason member exactly; its ToString form is what the LEAVE line must end with.
        var reason = (SessionEndReason)Enum.Parse(typeof(SessionEndReason), reasonName);
        using var server = new StubServer();
        using var app = Lockdown(server);
        // A closed browser ends with its own fixed text, not with the message of BrowserCrashed,
        // while the other triggers expect reason.Message().
        string expected = trigger == "close" ? "Il browser è stato chiuso: la sessione è terminata." : reason.Message();
        try
        {
            if (trigger == "leave") TypeInMeet(app, "key Tab Return");
            // Activating the X screensaver is the trigger this test maps to DesktopSwitched.
            if (trigger == "saver") Run("xset", "s activate");
            if (trigger == "close") TypeInMeet(app, "key ctrl+w");
            Assert.True(Harness.Until(() => app.EndMessage == expected, 15), app.EndMessage);
        }
        finally { Run("xset", "s reset"); }
        Assert.True(server.WaitFor(l => l == $"LEAVE NQRP5D Mario Rossi {reason}"), string.Join("\n", server.Lines));
    }

    [Fact]
    public void AMeetThatComesBackInTimeEndsNothing()
    {
        using var server = new StubServer();
        using var app = Lockdown(server);
        TypeInMeet(app, "key Tab Return");
        // First confirm the Meet page really left the title, then go back with alt+Left; lockdown
        // must survive the bound of 6, so a brief absence of the Meet ends nothing.
        Assert.True(Harness.Until(() => !MeetTitle(app).Contains("Meet –"), 2));
        Run("xdotool", "sleep 1 key alt+Left");
        Assert.False(Harness.Until(() => !app.InLockdown, 6), app.EndMessage);
    }

    [Theory]
    [InlineData(null, "Nessun browser supportato")]
    [InlineData("not executable", "Impossibile avviare il browser: ")]
    [InlineData("exec sleep 60", "Il browser non ha aperto la finestra della riunione")]
    public void ABrowserThatCannotOpenTheMeetEndsTheSessionWithAMessage(string? chrome, string message)
    {
        // The launcher is made to look for Chrome under a fresh temporary root through
        // ProgramFiles, so each row controls what it finds there.
        string programFiles = Environment.GetEnvironmentVariable("ProgramFiles")!;
        string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        string exe = Path.Combine(root, "Google", "Chrome", "Application", "chrome.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(exe)!);
        // Row null leaves no chrome.exe at all. The "not executable" row writes a script without
        // chmod, so starting it fails. The "exec sleep 60" row is made executable, starts and
        // never opens a window.
        if (chrome != null) File.WriteAllText(exe, "#!/bin/sh\n" + chrome + "\n");
        if (chrome?.StartsWith("exec") == true) Run("chmod", "+x " + exe);
        Environment.SetEnvironmentVariable("ProgramFiles", root);
        try
        {
            using var server = new StubServer();
            using var app = new RunningForm();
            app.Join(server.Url, "NQRP5D");
            Assert.True(Harness.Until(() => app.EndMessage.StartsWith(message), 40), app.EndMessage);
            // All three failures must be reported to the server as BrowserCrashed, whichever
            // message the form shows.
            Assert.True(server.WaitFor(l => l == "LEAVE NQRP5D Mario Rossi BrowserCrashed"), string.Join("\n", server.Lines));
        }
        finally
        {
            // The real ProgramFiles value is restored and the temporary tree removed recursively
            // even when an assertion fails.
            Environment.SetEnvironmentVariable("ProgramFiles", programFiles);
            Directory.Delete(root, true);
        }
    }

    [Fact]
    public void TheTrainersEndReachesTheClientWithinABeat()
    {
        using var server = new StubServer();
        using var app = Lockdown(server);
        using var http = new HttpClient();
        // Posting to the stub's end endpoint plays the trainer's side; EnsureSuccessStatusCode
        // throws if the stub rejects the request.
        http.PostAsync(server.Url + "/api/sessions/NQRP5D/end", null).Result.EnsureSuccessStatusCode();
        Assert.True(Harness.Until(() => app.EndMessage == SessionEndReason.UserRequest.Message(), 20));
    }

    [Fact]
    public void EndFromTheTrayAsksFirst()
    {
        using var server = new StubServer();
        using var app = Lockdown(server);
        // Single throws unless the tray menu holds exactly one item with this text.
        var end = app.On(() => app.Field<NotifyIcon>("_trayIcon").ContextMenuStrip.Items.Cast<ToolStripItem>().Single(i => i.Text == "Termina sessione"));
        // The click is queued with BeginInvoke so the confirmation dialog it opens does not block
        // the test thread, which then answers it through app.Answer.
        app.Form.BeginInvoke(new Action(end.PerformClick));
        Assert.True(app.Answer("Terminare la sessione?", DialogResult.Cancel));
        Assert.True(app.InLockdown);
        app.Form.BeginInvoke(new Action(end.PerformClick));
        Assert.True(app.Answer("Terminare la sessione?", DialogResult.OK));
        Assert.True(Harness.Until(() => app.EndMessage == SessionEndReason.UserRequest.Message(), 5));
        Assert.True(server.WaitFor(l => l == "LEAVE NQRP5D Mario Rossi UserRequest"));
    }

    [Fact]
    public void SessionEndTearsDownAndReturnsToTheJoinForm()
    {
        using var server = new StubServer();
        using var app = Lockdown(server);
        // The browser process is captured before teardown so its exit can be checked afterwards.
        var browser = Process.GetProcessById(app.On(() => Browser(app).BrowserProcessId));
        // Closing the form while locked down must leave the session running.
        app.On(() => app.Form.Close());
        Assert.True(app.InLockdown);

        app.EndSession(SessionEndReason.MeetWindowClosed);
        Assert.True(browser.HasExited);
        Assert.Empty(app.On(() => Application.OpenForms.OfType<BlackoutForm>().ToList()));
        Assert.True(app.On(() => app.Form.Visible));
        Assert.Equal(SessionEndReason.MeetWindowClosed.Message(), app.EndMessage);
        Assert.True(server.WaitFor(l => l == "LEAVE NQRP5D Mario Rossi MeetWindowClosed"));

        // The buttons are collected once while the end panel is shown, so both can still be
        // reached after Nuova sessione hides it.
        var buttons = app.On(() => app.Field<Panel>("_endPanel").Controls.OfType<Button>().ToList());
        app.On(() => buttons.Single(b => b.Text == "Nuova sessione").PerformClick());
        Assert.Equal("", app.On(() => app.Field<System.Windows.Forms.TextBox>("_txtSessionCode").Text));
        Assert.True(app.On(() => app.Field<Panel>("_joinPanel").Visible));
        // The end panel is hidden now, where PerformClick does nothing: the click is raised as it would come.
        app.On(() => typeof(Button).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(buttons.Single(b => b.Text == "Chiudi MeetGuard"), new object[] { EventArgs.Empty }));
        Assert.True(Harness.Until(() => !app.IsOpen, 5));
    }
}

/*
 * Drives a participant from a join screen, through a server-checked lockdown, and back to an end
 * screen. BtnJoin_Click checks the inputs, saves them, and calls JoinSessionAsync, which checks
 * the session status and then registers the participant. StartLockdown then creates the browser
 * launcher, keyboard hook, window monitor and heartbeat, wires their events, launches the browser
 * on a thread-pool task, and turns on the rest of the lockdown on the UI thread once a browser
 * window exists. The tray menu, window monitor, heartbeat and browser launcher all end the session
 * through EndSessionInternal, which tears everything down once and shows the end panel.
 * Separately, an update check runs when the form is first shown, and the server URL, name and
 * email are kept in a JSON settings file under local application data.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using MeetGuard.Services;

namespace MeetGuard.Forms;

public class MainForm : Form
{
    // =========================================================================
    // STATE
    // =========================================================================
    private const string ClientVersion = "2.0-Windows";

    /// <summary>
    /// The service references are null outside a lockdown. StartLockdown creates them and
    /// EndSessionInternal disposes and nulls them. The delayed launch callback checks
    /// _browserLauncher for null to notice that the session has already ended.
    /// </summary>
    private BrowserLauncher? _browserLauncher;
    private KeyboardHookService? _keyboardHook;
    private WindowMonitorService? _windowMonitor;
    private HeartbeatService? _heartbeat;
    private BlackoutOverlayManager? _blackoutOverlay;

    /// <summary>
    /// Set to true at the start of StartLockdown and cleared first thing in EndSessionInternal. It
    /// limits teardown to one run per session, and while it is true FormClosing cancels any attempt
    /// to close the window.
    /// </summary>
    private bool _isInLockdown;
    /// <summary>
    /// Counts key and focus violations reported by the hook and the monitor during one session, and
    /// is reset to zero at each StartLockdown.
    /// </summary>
    private int _violationCount;
    /// <summary>
    /// Optional code handed to the constructor. InitializeComponent copies it into the session code
    /// box after the panels exist.
    /// </summary>
    private string? _initialSessionCode;
    /// <summary>
    /// Exists only while the form is hidden during a lockdown. It is created in the launch callback
    /// and disposed when the session ends or the form closes.
    /// </summary>
    private NotifyIcon? _trayIcon;

    // Session data (populated after /api/sessions/{code}/join)
    private string _sessionTitle = "";
    /// <summary>
    /// Holds the upper-cased code that was sent to the server, and is reused for the heartbeat and
    /// the tray text.
    /// </summary>
    private string _sessionCode = "";

    // UI panels
    private Panel _joinPanel = null!;
    private Panel _endPanel = null!;
    private TextBox _txtServerUrl = null!;
    private TextBox _txtSessionCode = null!;
    private TextBox _txtFullName = null!;
    private TextBox _txtEmail = null!;
    private Button _btnJoin = null!;
    private Label _lblError = null!;
    private Label _lblEndMessage = null!;

    /// <summary>
    /// The code is stored before InitializeComponent runs, because InitializeComponent reads it to
    /// prefill the code box.
    /// </summary>
    public MainForm(string? initialSessionCode = null)
    {
        _initialSessionCode = initialSessionCode;
        InitializeComponent();
    }

    /// <summary>
    /// BuildJoinPanel must run before the code box is filled, since that is where _txtSessionCode
    /// is assigned. Both panels fill the whole form and only one is visible at a time.
    /// </summary>
    private void InitializeComponent()
    {
        // Window setup
        Text = "MeetGuard";
        Size = new Size(440, 540);
        MinimumSize = new Size(420, 520);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        BackColor = Color.FromArgb(248, 249, 250);
        Font = new Font("Segoe UI", 9.5f);

        FormClosing += (s, e) =>
        {
            if (_isInLockdown) { e.Cancel = true; return; } // Block close during lockdown
            _trayIcon?.Dispose();
        };

        BuildJoinPanel();
        BuildEndPanel();
        ShowJoinScreen();

        if (!string.IsNullOrEmpty(_initialSessionCode))
            _txtSessionCode.Text = _initialSessionCode;

        Shown += async (_, _) => await CheckForUpdatesAsync();
    }

    // -------------------------------------------------------------------------
    // JOIN PANEL
    // -------------------------------------------------------------------------

    private void BuildJoinPanel()
    {
        // The controls are placed by absolute Location, so the panel Padding does not move them.
        _joinPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(30, 20, 30, 20) };

        // Header
        var lblTitle = new Label
        {
            Text = "🔒 MeetGuard",
            Font = new Font("Segoe UI", 22f, FontStyle.Bold),
            ForeColor = Color.FromArgb(32, 33, 36),
            AutoSize = true,
            Location = new Point(30, 20)
        };
        _joinPanel.Controls.Add(lblTitle);

        var lblSubtitle = new Label
        {
            Text = "Inserisci i dati ricevuti dal formatore",
            Font = new Font("Segoe UI", 10f),
            ForeColor = Color.FromArgb(95, 99, 104),
            AutoSize = true,
            Location = new Point(30, 55)
        };
        _joinPanel.Controls.Add(lblSubtitle);

        // y is the running top edge. Each field adds 20 for its label and 46 for its box, so the
        // labels and boxes sit at 95/115, 161/181, 227/247 and 293/313. The extra 51 after the
        // email box puts the button at 364, and the error label ends up at 414.
        int y = 95;

        // Server URL
        _joinPanel.Controls.Add(MakeLabel("Server MeetGuard", y)); y += 20;
        // This default is shown until LoadUserData, called later in this method, replaces it with
        // a saved server URL.
        _txtServerUrl = MakeTextBox("https://sessions.example", y, 360);
        _joinPanel.Controls.Add(_txtServerUrl); y += 46;

        // Session code
        _joinPanel.Controls.Add(MakeLabel("Codice sessione", y)); y += 20;
        _txtSessionCode = MakeTextBox("", y, 360);
        _txtSessionCode.PlaceholderText = "es. NQRP5D";
        _joinPanel.Controls.Add(_txtSessionCode); y += 46;

        // Full name
        _joinPanel.Controls.Add(MakeLabel("Nome e cognome", y)); y += 20;
        _txtFullName = MakeTextBox("", y, 360);
        _txtFullName.PlaceholderText = "Mario Rossi";
        _joinPanel.Controls.Add(_txtFullName); y += 46;

        // Email
        _joinPanel.Controls.Add(MakeLabel("Email", y)); y += 20;
        _txtEmail = MakeTextBox("", y, 360);
        _txtEmail.PlaceholderText = "mario.rossi@azienda.example";
        // A step of 51 instead of 46 leaves a slightly larger gap above the join button.
        _joinPanel.Controls.Add(_txtEmail); y += 51;

        // Join button
        _btnJoin = new Button
        {
            Text = "Avvia sessione protetta",
            Location = new Point(30, y),
            Size = new Size(360, 40),
            BackColor = Color.FromArgb(26, 115, 232),
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat,
            Font = new Font("Segoe UI", 11f, FontStyle.Bold),
            Cursor = Cursors.Hand
        };
        _btnJoin.FlatAppearance.BorderSize = 0;
        _btnJoin.Click += BtnJoin_Click;
        // BtnJoin_Click disables this button during a join. It is enabled again only on a failure
        // path or in ResetToJoin.
        _joinPanel.Controls.Add(_btnJoin); y += 50;

        // Error label
        _lblError = new Label
        {
            Location = new Point(30, y),
            Size = new Size(360, 40),
            ForeColor = Color.FromArgb(217, 48, 37),
            Font = new Font("Segoe UI", 9f),
            Visible = false
        };
        _joinPanel.Controls.Add(_lblError);

        // Version footnote
        var lblVersion = new Label
        {
            Text = $"v{ClientVersion} — Contoso Software",
            Dock = DockStyle.Bottom,
            TextAlign = ContentAlignment.MiddleCenter,
            ForeColor = Color.FromArgb(154, 160, 166),
            Font = new Font("Segoe UI", 8f),
            Height = 30
        };
        // Docked to the bottom, so it stays at the foot of the panel whatever the y positions
        // above it are.
        _joinPanel.Controls.Add(lblVersion);

        // Load saved user data
        LoadUserData();

        // By the time the panel is added to the form, any saved server URL, name and email are
        // already in its text boxes.
        Controls.Add(_joinPanel);
    }

    // -------------------------------------------------------------------------
    // END PANEL
    // -------------------------------------------------------------------------

    private void BuildEndPanel()
    {
        // Starts hidden. ShowEndScreen makes it visible only after a lockdown has ended.
        _endPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(30), Visible = false };

        var lblTitle = new Label
        {
            Text = "Sessione terminata",
            Font = new Font("Segoe UI", 18f, FontStyle.Bold),
            ForeColor = Color.FromArgb(32, 33, 36),
            AutoSize = true,
            Location = new Point(30, 30)
        };
        _endPanel.Controls.Add(lblTitle);

        _lblEndMessage = new Label
        {
            Text = "",
            Font = new Font("Segoe UI", 11f),
            ForeColor = Color.FromArgb(95, 99, 104),
            Location = new Point(30, 80),
            Size = new Size(360, 80)
        };
        _endPanel.Controls.Add(_lblEndMessage);

        var btnNewSession = new Button
        {
            Text = "Nuova sessione",
            Location = new Point(30, 180),
            Size = new Size(160, 36),
            BackColor = Color.FromArgb(26, 115, 232),
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat,
            Font = new Font("Segoe UI", 10f, FontStyle.Bold)
        };
        btnNewSession.FlatAppearance.BorderSize = 0;
        // Goes back to the join panel with the server, name and email kept and the session code
        // cleared.
        btnNewSession.Click += (_, _) => ResetToJoin();
        _endPanel.Controls.Add(btnNewSession);

        var btnClose = new Button
        {
            Text = "Chiudi MeetGuard",
            Location = new Point(210, 180),
            Size = new Size(160, 36),
            BackColor = Color.FromArgb(232, 234, 237),
            ForeColor = Color.FromArgb(32, 33, 36),
            FlatStyle = FlatStyle.Flat,
            Font = new Font("Segoe UI", 10f)
        };
        btnClose.FlatAppearance.BorderSize = 1;
        btnClose.FlatAppearance.BorderColor = Color.FromArgb(218, 220, 224);
        // Reachable only from the end panel, which is shown after _isInLockdown is cleared, so
        // FormClosing does not cancel this exit.
        btnClose.Click += (_, _) => Application.Exit();
        _endPanel.Controls.Add(btnClose);

        Controls.Add(_endPanel);
    }

    // Helpers
    private Label MakeLabel(string text, int y) => new Label
    {
        Text = text,
        Font = new Font("Segoe UI", 9f, FontStyle.Regular),
        ForeColor = Color.FromArgb(95, 99, 104),
        AutoSize = true,
        Location = new Point(30, y)
    };

    private TextBox MakeTextBox(string defaultValue, int y, int width) => new TextBox
    {
        Text = defaultValue,
        Location = new Point(30, y),
        Size = new Size(width, 28),
        Font = new Font("Segoe UI", 10.5f),
        BorderStyle = BorderStyle.FixedSingle
    };

    private static bool IsWebUrl(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) &&
        (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);

    // -------------------------------------------------------------------------
    // JOIN LOGIC
    // -------------------------------------------------------------------------

    private async void BtnJoin_Click(object? sender, EventArgs e)
    {
        // All four inputs are trimmed, so input made only of spaces fails the emptiness checks
        // below.
        string serverUrl = _txtServerUrl.Text.Trim();
        string sessionCode = _txtSessionCode.Text.Trim();
        string fullName = _txtFullName.Text.Trim();
        string email = _txtEmail.Text.Trim();

        // Validation
        if (string.IsNullOrEmpty(serverUrl)) { ShowError("Inserisci l'indirizzo del server."); return; }
        if (string.IsNullOrEmpty(sessionCode)) { ShowError("Inserisci il codice sessione."); return; }
        if (string.IsNullOrEmpty(fullName)) { ShowError("Inserisci nome e cognome."); return; }
        // The email check only needs an "@" somewhere, so "a@" passes.
        if (string.IsNullOrEmpty(email) || !email.Contains("@")) { ShowError("Email non valida."); return; }

        // The raw text box values are saved before any network call, so they are kept even when
        // the join fails.
        SaveUserData(); // Persist for next time

        // Disabling the button stops a second join from starting while the awaits below are
        // pending.
        _btnJoin.Enabled = false;
        _btnJoin.Text = "⏳ Connessione al server...";
        _lblError.Visible = false;

        try
        {
            // 1) Real API call: validates code, returns meetLink + userToken
            var result = await JoinSessionAsync(serverUrl.TrimEnd('/'), sessionCode.ToUpperInvariant(), fullName, email);

            // JoinSessionAsync reports expected failures through Error instead of throwing. The
            // catch below covers anything thrown after it, including from StartLockdown.
            if (result.Error != null)
            {
                ShowError(result.Error);
                _btnJoin.Enabled = true;
                _btnJoin.Text = "Avvia sessione protetta";
                return;
            }

            // The same upper-casing used for the request. For example, "nqrp5d" becomes "NQRP5D"
            // in both the server URL path and the heartbeat.
            _sessionCode = sessionCode.ToUpperInvariant();
            _sessionTitle = result.SessionTitle;

            _btnJoin.Text = "🔒 Avvio lockdown...";
            // StartLockdown returns once the browser launch is queued. The button stays disabled
            // with this text until the session ends and ResetToJoin restores it.
            StartLockdown(serverUrl.TrimEnd('/'), result);
        }
        catch (Exception ex)
        {
            ShowError("Errore: " + ex.Message);
            _btnJoin.Enabled = true;
            _btnJoin.Text = "Avvia sessione protetta";
        }
    }

    /// <summary>
    /// A non-null Error means the join failed, and then the other fields stay unset. On success,
    /// all three strings come from the join response.
    /// </summary>
    private struct JoinResult
    {
        public string? Error;
        public string MeetLink;
        public string UserToken;
        public string SessionTitle;
    }

    /// <summary>
    /// Makes two requests with one HttpClient and a 10-second timeout. Each stage has its own try
    /// block, so failures in either stage come back as an Error message rather than an exception.
    /// </summary>
    private async Task<JoinResult> JoinSessionAsync(string apiBaseUrl, string code, string name, string email)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

        // 1) Status check first — produce human-friendly errors for ENDED/not found
        try
        {
            // A 404 here is reported as an unknown code before any registration is attempted.
            var statusResp = await http.GetAsync($"{apiBaseUrl}/api/sessions/{code}");
            if (statusResp.StatusCode == System.Net.HttpStatusCode.NotFound)
                return new JoinResult { Error = "Codice sessione non trovato" };
            if (!statusResp.IsSuccessStatusCode)
                return new JoinResult { Error = $"Errore server (HTTP {(int)statusResp.StatusCode})" };

            var statusJson = await statusResp.Content.ReadAsStringAsync();
            using var statusDoc = JsonDocument.Parse(statusJson);
            // The status is trimmed and upper-cased, so " ended " also counts as ENDED. A missing
            // status, or any other value, lets the join go ahead.
            if (statusDoc.RootElement.TryGetProperty("status", out var st) &&
                string.Equals(st.GetString()?.Trim().ToUpperInvariant(), "ENDED", StringComparison.Ordinal))
            {
                return new JoinResult { Error = "Questa sessione è già terminata" };
            }
        }
        catch (Exception ex)
        {
            return new JoinResult { Error = "Server irraggiungibile: " + ex.Message };
        }

        // 2) Register participation
        try
        {
            // The registration body carries the participant's name and email, the platform string
            // and ClientVersion, which the server can use to reject an outdated client.
            var body = new StringContent(
                JsonSerializer.Serialize(new { fullName = name, email = email, platform = "win32", clientVersion = ClientVersion }),
                Encoding.UTF8,
                "application/json");

            var postResp = await http.PostAsync($"{apiBaseUrl}/api/sessions/{code}/join", body);
            if (!postResp.IsSuccessStatusCode)
            {
                // The body is read before the status check so a 400 response can be inspected for
                // a structured error.
                string bodyText = await postResp.Content.ReadAsStringAsync();
                // Try to detect outdated client and offer to update
                if (postResp.StatusCode == System.Net.HttpStatusCode.BadRequest)
                {
                    try
                    {
                        using var bodyDoc = JsonDocument.Parse(bodyText);
                        var bodyRoot = bodyDoc.RootElement;
                        if (bodyRoot.TryGetProperty("error", out var err) &&
                            err.GetString() == "client_outdated")
                        {
                            // Falls back to a fixed message when the server sends no usable
                            // message text.
                            string msg = bodyRoot.TryGetProperty("message", out var m) ? (m.GetString() ?? "Versione MeetGuard non più supportata.") : "Versione MeetGuard non più supportata.";
                            string dlUrl = bodyRoot.TryGetProperty("downloadUrl", out var d) ? (d.GetString() ?? "") : "";
                            // The dialog is modal, so this return waits until the user has
                            // dismissed it.
                            ShowOutdatedClientDialog(msg, dlUrl);
                            return new JoinResult { Error = "Versione MeetGuard non più supportata. Scarica la nuova versione." };
                        }
                    }
                    catch (JsonException) { }
                }
                // A 400 without valid JSON or without error "client_outdated", and every other
                // failure status, end up with this generic message.
                return new JoinResult { Error = $"Errore server (HTTP {(int)postResp.StatusCode})" };
            }

            var joinJson = await postResp.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(joinJson);
            var root = doc.RootElement;

            // GetProperty throws if a field is missing. The exception is caught below and reported
            // as a network error.
            return new JoinResult
            {
                MeetLink = root.GetProperty("meetLink").GetString()!,
                UserToken = root.GetProperty("userToken").GetString()!,
                SessionTitle = root.GetProperty("sessionTitle").GetString()!
            };
        }
        catch (Exception ex)
        {
            return new JoinResult { Error = "Errore di rete: " + ex.Message };
        }
    }

    // -------------------------------------------------------------------------
    // LOCKDOWN MODE
    // -------------------------------------------------------------------------

    private void StartLockdown(string apiBaseUrl, JoinResult join)
    {
        // The flag is set before any service exists, so an end event raised during setup still
        // passes the guard in EndSessionInternal.
        _isInLockdown = true;
        _violationCount = 0;

        // 1) Create services first
        _browserLauncher = new BrowserLauncher();
        _keyboardHook = new KeyboardHookService();
        // The window monitor is given this form's handle.
        _windowMonitor = new WindowMonitorService(this.Handle);

        _heartbeat = new HeartbeatService(
            apiBaseUrl,
            _sessionCode,
            join.UserToken,
            ClientVersion,
            15_000);

        // Wire up event handlers BEFORE launching the browser
        _keyboardHook.OnKeyBlocked += key =>
        {
            // The heartbeat is accessed with ?. because it may already have been disposed and
            // nulled if a violation arrives during teardown.
            _violationCount++;
            _heartbeat?.AddViolation("KEY_BLOCKED", key);
        };

        _windowMonitor.OnViolation += reason =>
        {
            _violationCount++;
            _heartbeat?.AddViolation("FOCUS_VIOLATION", reason);
        };

        _windowMonitor.OnSessionEnded += (endReason) =>
        {
            // EndSession touches controls, so when this event is raised off the UI thread the call
            // is posted to the UI thread.
            if (InvokeRequired) BeginInvoke(new Action(() => EndSession(endReason)));
            else EndSession(endReason);
        };

        _heartbeat.OnSessionEnded += () =>
        {
            // An end signalled by the heartbeat is recorded as UserRequest.
            if (InvokeRequired) BeginInvoke(new Action(() => EndSession(SessionEndReason.UserRequest)));
            else EndSession(SessionEndReason.UserRequest);
        };

        _browserLauncher.OnSessionEnded += (msg) =>
        {
            // An end from the browser launcher carries its own message. EndSessionWithMessage
            // records it with the BrowserCrashed reason.
            if (InvokeRequired) BeginInvoke(new Action(() => EndSessionWithMessage(msg)));
            else EndSessionWithMessage(msg);
        };

        // 2) Launch the browser on a background task, then activate the rest
        //    of lockdown only once the browser window is available.
        _ = Task.Run(() =>
        {
            // Runs on a thread-pool thread; everything that touches controls or services is
            // marshalled back to the UI thread through BeginInvoke below. A launch that throws
            // is reported there.
            string? launchError = null;
            // The exception message is captured so the UI-thread callback can show it on the end
            // screen.
            try { _browserLauncher!.Launch(join.MeetLink); }
            catch (Exception ex) { launchError = ex.Message; }

            // Posted to the UI thread whether or not Launch succeeded. The callback decides
            // between continuing the lockdown and ending it.
            BeginInvoke(new Action(() =>
            {
                // The session may already have ended (e.g. no browser found). If the browser
                // could not start or never produced a window, the session ends with a message
                // instead of staying half-started.
                if (_browserLauncher == null) return;
                // IntPtr.Zero means no browser window was obtained, whether Launch threw or
                // finished without one.
                if (_browserLauncher.BrowserWindowHandle == IntPtr.Zero)
                {
                    EndSessionWithMessage(launchError != null
                        ? "Impossibile avviare il browser: " + launchError
                        : "Il browser non ha aperto la finestra della riunione: la sessione è terminata.");
                    return;
                }

                // The monitor is started with the launcher first, and only then is the launcher
                // given the monitor.
                _keyboardHook!.Activate();
                _windowMonitor!.AuthorizedMeetUrl = join.MeetLink;
                _windowMonitor.Start(_browserLauncher);
                _browserLauncher.WindowMonitor = _windowMonitor;

                // 3) Only now dim the primary monitor with the lockdown overlay.
                _blackoutOverlay = new BlackoutOverlayManager();
                // Only the primary screen receives the overlay.
                _blackoutOverlay.Activate(Screen.PrimaryScreen);

                // The heartbeat flags are set before Start.
                _heartbeat!.LockdownActive = true;
                _heartbeat.MeetConnected = true;
                _heartbeat.Start();

                // Tray icon
                SetupTrayIcon();

                // Hide our window (ShowInTaskbar recreates the handle, so it is set first)
                ShowInTaskbar = false;
                // The form is hidden but not closed, and the tray icon now gives the only way to
                // end the session by hand.
                Hide();
            }));
        });
    }

    private void SetupTrayIcon()
    {
        // For example, a 60-character title plus " [NQRP5D]" and the prefix is cut to its first 63
        // characters.
        var trayText = $"MeetGuard — {_sessionTitle} [{_sessionCode}]";
        _trayIcon = new NotifyIcon
        {
            // NotifyIcon refuses a text longer than 63 characters, so a long title is cut.
            Text = trayText.Length > 63 ? trayText.Substring(0, 63) : trayText,
            Icon = SystemIcons.Shield,
            Visible = true
        };

        var menu = new ContextMenuStrip();
        // A disabled header item that shows the session title and code.
        menu.Items.Add(new ToolStripMenuItem(_sessionTitle + " [" + _sessionCode + "]") { Enabled = false });
        menu.Items.Add(new ToolStripSeparator());

        var btnEnd = new ToolStripMenuItem("Termina sessione");
        btnEnd.Click += (_, _) =>
        {
            var confirm = MessageBox.Show(
                "La sessione verrà registrata come terminata manualmente. Continuare?",
                "Terminare la sessione?",
                MessageBoxButtons.OKCancel,
                MessageBoxIcon.Warning);
            // Only OK ends the session. Cancel leaves the lockdown running.
            if (confirm == DialogResult.OK)
                EndSession(SessionEndReason.UserRequest);
        };
        menu.Items.Add(btnEnd);

        _trayIcon.ContextMenuStrip = menu;
    }

    // -------------------------------------------------------------------------
    // SESSION END
    // -------------------------------------------------------------------------

    private void EndSession(SessionEndReason endReason)
    {
        EndSessionInternal(endReason.Message(), endReason);
    }

    private void EndSessionWithMessage(string message)
    {
        EndSessionInternal(message, SessionEndReason.BrowserCrashed);
    }

    /// <summary>
    /// The teardown order is: stop input and focus control, remove the overlay, kill the browser,
    /// report the end through the heartbeat, dispose the services, and then bring the form back
    /// with the end message.
    /// </summary>
    private void EndSessionInternal(string message, SessionEndReason reason)
    {
        // Several sources can signal an end for the same session. Only the first one to arrive
        // gets past this check.
        if (!_isInLockdown) return;
        _isInLockdown = false;

        // Tear down services
        _keyboardHook?.Deactivate();
        _windowMonitor?.Stop();

        // Close the lockdown overlay before killing the browser
        _blackoutOverlay?.Dispose();
        // Nulling the overlay stops a later teardown from disposing it a second time.
        _blackoutOverlay = null;

        // Kill browser if still running
        if (_browserLauncher?.IsBrowserRunning() == true)
            _browserLauncher.KillBrowser();

        // The end report goes out before the heartbeat is stopped and disposed.
        _heartbeat?.SendSessionEnd(reason);
        _heartbeat?.Stop();

        // Dispose services
        _keyboardHook?.Dispose(); _keyboardHook = null;
        // After disposal each reference is nulled. A launch callback still queued then sees
        // _browserLauncher as null and returns without restarting the lockdown.
        _windowMonitor?.Dispose(); _windowMonitor = null;
        _browserLauncher?.Dispose(); _browserLauncher = null;
        _heartbeat?.Dispose(); _heartbeat = null;

        // Tray icon
        _trayIcon?.Dispose(); _trayIcon = null;

        // Restore form
        Show();
        // Restored after Show, the reverse of the order used when hiding.
        ShowInTaskbar = true;
        BringToFront();
        Activate();

        // Show end screen
        _lblEndMessage.Text = message;
        ShowEndScreen();
    }

    // -------------------------------------------------------------------------
    // SCREEN SWITCHING
    // -------------------------------------------------------------------------

    private void ResetToJoin()
    {
        // Clears the last error and restores the join button that BtnJoin_Click left disabled.
        _lblError.Visible = false;
        _btnJoin.Enabled = true;
        _btnJoin.Text = "Avvia sessione protetta";
        _txtSessionCode.Text = "";
        ShowJoinScreen();
    }

    private void ShowJoinScreen()
    {
        _joinPanel.Visible = true;
        _endPanel.Visible = false;
    }

    private void ShowEndScreen()
    {
        _joinPanel.Visible = false;
        _endPanel.Visible = true;
    }

    private void ShowError(string msg)
    {
        _lblError.Text = "⚠ " + msg;
        _lblError.Visible = true;
    }

    // Modal blocking dialog when client app is no longer supported. Offers a
    // direct download link (opens in the user's default browser).
    private void ShowOutdatedClientDialog(string message, string downloadUrl)
    {
        // Invoke runs the dialog on the UI thread and blocks the caller until it is closed.
        if (InvokeRequired) { Invoke(new Action(() => ShowOutdatedClientDialog(message, downloadUrl))); return; }

        string body = message;
        if (!string.IsNullOrEmpty(downloadUrl))
            body += $"\n\nVuoi aprire ora la pagina di download?\n{downloadUrl}";

        var r = MessageBox.Show(
            this,
            body,
            "Aggiornamento MeetGuard richiesto",
            string.IsNullOrEmpty(downloadUrl) ? MessageBoxButtons.OK : MessageBoxButtons.YesNo,
            MessageBoxIcon.Warning);

        // The page opens only on Yes and only for an http or https address. With an empty URL only
        // OK is offered, so nothing opens.
        if (r == DialogResult.Yes && IsWebUrl(downloadUrl))
        {
            // If the shell cannot open the page, the failure is ignored.
            try { Process.Start(new ProcessStartInfo(downloadUrl) { UseShellExecute = true }); }
            catch (Exception) { }
        }
    }

    // -------------------------------------------------------------------------
    // AUTO-UPDATE CHECK (pre-session)
    // -------------------------------------------------------------------------

    // GET {serverUrl}/api/version/latest?os=windows&current={ClientVersion}
    // and, if response.updateAvailable==true, shows a modal dialog.
    private async Task CheckForUpdatesAsync()
    {
        try
        {
            // Uses whatever the server box holds, which may be a saved URL. If it is blank, the
            // built-in default is used.
            string apiBase = _txtServerUrl?.Text?.TrimEnd('/') ?? "";
            if (string.IsNullOrWhiteSpace(apiBase))
                apiBase = "https://sessions.example";

            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            // ClientVersion is escaped, because it is placed in the query string.
            string url = $"{apiBase}/api/version/latest?os=windows&current={Uri.EscapeDataString(ClientVersion)}";

            var resp = await http.GetAsync(url);
            if (!resp.IsSuccessStatusCode) return;

            var body = await resp.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;

            // A missing or false updateAvailable ends the check. A non-boolean value makes
            // GetBoolean throw, and the catch below ignores it.
            if (!(root.TryGetProperty("updateAvailable", out var ua) && ua.GetBoolean())) return;

            string severity   = root.TryGetProperty("severity",      out var s)  ? (s.GetString()  ?? "info") : "info";
            string latest     = root.TryGetProperty("latestVersion", out var lv) ? (lv.GetString() ?? "")     : "";
            string notes      = root.TryGetProperty("releaseNotes",  out var rn) ? (rn.GetString() ?? "")     : "";
            string dlUrl      = root.TryGetProperty("downloadUrl",   out var dl) ? (dl.GetString() ?? "")     : "";

            ShowUpdateDialog(severity, latest, notes, dlUrl);
        }
        catch (Exception) { /* network error — ignore on pre-session check */ }
    }

    private void ShowUpdateDialog(string severity, string latestVersion, string releaseNotes, string downloadUrl)
    {
        if (InvokeRequired) { Invoke(new Action(() => ShowUpdateDialog(severity, latestVersion, releaseNotes, downloadUrl))); return; }
        // For "info", no dialog is shown. For "required", the required wording is used. Any other
        // value, including an unknown one, gets the recommended wording.
        if (severity == "info") return; // info-only severity → silent

        string title; string text; MessageBoxButtons btns; MessageBoxIcon icon;
        if (severity == "required")
        {
            title = "Aggiornamento MeetGuard obbligatorio";
            text = $"È disponibile la versione {latestVersion}, che è obbligatoria per partecipare alle sessioni.";
            if (!string.IsNullOrEmpty(releaseNotes)) text += $"\n\nNote di rilascio:\n{releaseNotes}";
            text += $"\n\nApri ora la pagina di download:\n{downloadUrl}";
            btns = MessageBoxButtons.OK;
            icon = MessageBoxIcon.Warning;
        }
        else
        {
            title = "Aggiornamento MeetGuard consigliato";
            text  = $"È disponibile la versione {latestVersion} (la tua è {ClientVersion}).";
            if (!string.IsNullOrEmpty(releaseNotes)) text += $"\n\nNote di rilascio:\n{releaseNotes}";
            text += "\n\nVuoi aprire la pagina di download ora?";
            btns = MessageBoxButtons.YesNo;
            icon = MessageBoxIcon.Information;
        }

        var result = MessageBox.Show(this, text, title, btns, icon);
        // A required update offers only OK, so it opens the page after any close, as long as the
        // URL is http or https. For a recommended update, only Yes opens it.
        if ((severity == "required" || result == DialogResult.Yes) && IsWebUrl(downloadUrl))
        {
            try { Process.Start(new ProcessStartInfo(downloadUrl) { UseShellExecute = true }); }
            catch (Exception) { }
        }
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // The tray icon is also disposed here, on top of the disposal in FormClosing and in
        // EndSessionInternal.
        _trayIcon?.Dispose();
        base.OnFormClosed(e);
    }

    // -------------------------------------------------------------------------
    // SETTINGS PERSISTENCE
    // -------------------------------------------------------------------------

    private string SettingsFilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "MeetGuard", "settings.json");

    /// <summary>
    /// Creates the settings folder when needed and overwrites the file with the current, untrimmed
    /// text box values. Any I/O or serialization error is ignored.
    /// </summary>
    private void SaveUserData()
    {
        try
        {
            var dir = Path.GetDirectoryName(SettingsFilePath)!;
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            var json = JsonSerializer.Serialize(new
            {
                serverUrl = _txtServerUrl.Text,
                fullName  = _txtFullName.Text,
                email     = _txtEmail.Text
            });
            File.WriteAllText(SettingsFilePath, json);
        }
        catch { }
    }

    /// <summary>
    /// Keys missing from the file leave the current box text as it is. An unreadable or malformed
    /// file is ignored, and the defaults stay in place.
    /// </summary>
    private void LoadUserData()
    {
        try
        {
            if (!File.Exists(SettingsFilePath)) return;
            var json = File.ReadAllText(SettingsFilePath);
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.TryGetProperty("serverUrl", out var su)) _txtServerUrl.Text = su.GetString() ?? "";
            if (root.TryGetProperty("fullName",  out var fn)) _txtFullName.Text  = fn.GetString() ?? "";
            if (root.TryGetProperty("email",     out var em)) _txtEmail.Text     = em.GetString() ?? "";
        }
        catch { }
    }
}

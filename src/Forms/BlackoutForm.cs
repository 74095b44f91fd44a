/*
 * Covers one given screen with a borderless black window that shows a centered lock icon, a title
 * and two lines of text, and keeps that window on top without activating it. The constructor
 * stores the screen and builds the controls once. WinForms reads CreateParams when it creates the
 * handle, so the extended styles apply from the first appearance. The panel's HandleCreated and
 * Resize events both reposition the labels, and OnShown reasserts the z-order once the window is
 * visible.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace MeetGuard.Forms;

/// <summary>
/// Finestra fullscreen risiedente su uno schermo secondario.
/// Non ruba il focus all'avvio.
/// </summary>
internal class BlackoutForm : Form
{
    /// <summary>
    /// These are Win32 extended window style bits, OR'ed into ExStyle below.
    /// </summary>
    private const int WS_EX_NOACTIVATE = 0x08000000;
    private const int WS_EX_TOOLWINDOW = 0x00000080;
    private const int WS_EX_TOPMOST    = 0x00000008;

    /// <summary>
    /// The window's Bounds are copied from this screen only once, in BuildUI, so it keeps that size
    /// and position afterwards.
    /// </summary>
    private readonly Screen _targetScreen;
    public Screen TargetScreen => _targetScreen;

    public BlackoutForm(Screen targetScreen)
    {
        _targetScreen = targetScreen;
        BuildUI();
    }

    /// <summary>Impedisce a Windows di dare il focus a questa finestra all'avvio.</summary>
    protected override bool ShowWithoutActivation => true;

    /// <summary>Impedisce l'attivazione della finestra da parte del WM.</summary>
    protected override CreateParams CreateParams
    {
        // This getter is read when the native window is created, so the added styles take effect
        // before the form is first shown.
        get
        {
            var cp = base.CreateParams;
            // WS_EX_NOACTIVATE: la finestra non viene mai attivata dal WM
            // WS_EX_TOOLWINDOW: nessun pulsante taskbar
            // WS_EX_TOPMOST:    rimane sopra ogni altra finestra
            cp.ExStyle |= WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW | WS_EX_TOPMOST;
            return cp;
        }
    }

    private void BuildUI()
    {
        FormBorderStyle = FormBorderStyle.None;
        ShowInTaskbar   = false;
        TopMost         = true;
        BackColor       = Color.Black;
        // Manual placement makes the Bounds set on the next line decide where the form opens,
        // instead of the default placement.
        StartPosition   = FormStartPosition.Manual;
        Bounds          = _targetScreen.Bounds;
        DoubleBuffered  = true;
        Cursor          = Cursors.No;
        KeyPreview      = false;

        // Panel interno per il rendering (poi centrato)
        var inner = new Panel
        {
            Dock      = DockStyle.Fill,
            BackColor = Color.Black,
            Cursor    = Cursors.No
        };

        var lblIcon = new Label
        {
            Text         = "🔒",
            Font         = new Font("Segoe UI Emoji", 64f),
            ForeColor    = Color.FromArgb(120, 120, 120),
            AutoSize     = true,
            BackColor    = Color.Black,
            Cursor       = Cursors.No
        };

        var lblTitle = new Label
        {
            Text      = "MeetGuard",
            Font      = new Font("Segoe UI", 28f, FontStyle.Bold),
            ForeColor = Color.FromArgb(180, 180, 180),
            AutoSize  = true,
            BackColor = Color.Black,
            Cursor    = Cursors.No
        };

        var lblSubtitle = new Label
        {
            Text      = "Sessione di formazione protetta in corso",
            Font      = new Font("Segoe UI", 13f),
            ForeColor = Color.FromArgb(140, 140, 140),
            AutoSize  = true,
            BackColor = Color.Black,
            Cursor    = Cursors.No
        };

        var lblHint = new Label
        {
            Text      = "Lo schermo principale è bloccato sulla riunione Meet.\n" +
                        "Questo monitor è temporaneamente disabilitato.",
            Font      = new Font("Segoe UI", 10.5f),
            ForeColor = Color.FromArgb(95, 95, 95),
            AutoSize  = true,
            BackColor = Color.Black,
            TextAlign = ContentAlignment.MiddleCenter,
            Cursor    = Cursors.No
        };

        // The labels get no layout here; their positions come only from CenterLabels.
        inner.Controls.Add(lblIcon);
        inner.Controls.Add(lblTitle);
        inner.Controls.Add(lblSubtitle);
        inner.Controls.Add(lblHint);

        // Center all labels after the panel has been laid out
        inner.Resize += (s, e) => CenterLabels(inner, lblIcon, lblTitle, lblSubtitle, lblHint);
        // Placing the labels at handle creation and again on every resize keeps them centered
        // whenever the panel's size changes.
        inner.HandleCreated += (s, e) => CenterLabels(inner, lblIcon, lblTitle, lblSubtitle, lblHint);

        Controls.Add(inner);
    }

    /// <summary>
    /// Each label is centered horizontally at a fixed pixel offset from the panel's middle. For a
    /// 1920x1080 panel, cx=960 and cy=540, so a title 200 wide lands at (860, 480) and the icon's
    /// top at y=360. A panel shorter than 360 px pushes the icon above the top edge.
    /// </summary>
    private static void CenterLabels(Panel inner, Label icon, Label title, Label sub, Label hint)
    {
        int cx = inner.ClientSize.Width / 2;
        int cy = inner.ClientSize.Height / 2;

        icon.Location  = new Point(cx - icon.Width  / 2, cy - 180);
        title.Location = new Point(cx - title.Width / 2, cy - 60);
        sub.Location   = new Point(cx - sub.Width   / 2, cy - 10);
        hint.Location  = new Point(cx - hint.Width  / 2, cy + 30);
    }

    /// <summary>
    /// This runs after the first display, once the window is visible.
    /// </summary>
    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Porta in primo piano senza rubare il focus (SW_SHOWNOACTIVATE già applicato da Show())
        // BringToFront() e TopMost = true lo mantengono sopra le finestre secondarie
        BringToFront();
        TopMost = true;
    }
}

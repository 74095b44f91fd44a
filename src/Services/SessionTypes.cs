namespace MeetGuard.Services;

/// Why a Meet session ended — passed to `SessionEnded` so the state machine,
/// banner and logger can react distinctly (e.g. crash vs normal close).
internal enum SessionEndReason
{
    /// <summary>
    /// Members take implicit values from zero, so inserting or reordering one renumbers every
    /// member after it.
    /// </summary>
    MeetWindowClosed,   // normal: title left Meet and stayed off it
    BrowserCrashed,     // the monitored browser process exited
    DesktopSwitched,    // Windows switched to a non-Default desktop (UAC/lock)
    UserRequest,        // unblock-this-session / shutdown
}

/// Browsers whose windows can be monitored for a Meet session.
internal enum SupportedBrowser
{
    /// <summary>
    /// Numbering is implicit here too, so add new browsers at the end to keep existing values.
    /// </summary>
    Chrome,
    Edge,
    Firefox,
}

internal static class SessionEndReasonExtensions
{
    /// Testo mostrato nella schermata finale per ciascun motivo.
    public static string Message(this SessionEndReason reason) => reason switch
    {
        SessionEndReason.MeetWindowClosed => "Hai lasciato la riunione Meet: la sessione è terminata.",
        SessionEndReason.BrowserCrashed   => "Il browser si è chiuso inaspettatamente: la sessione è stata interrotta.",
        SessionEndReason.DesktopSwitched  => "È stato rilevato un cambio di desktop (UAC o blocco schermo): la sessione è stata interrotta.",
        _                                 => "La sessione è stata terminata.",
    };
}

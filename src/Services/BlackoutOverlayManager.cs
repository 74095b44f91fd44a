/*
 * Covers every screen except the meeting's with a BlackoutForm; each screen whose bounds equal the
 * meeting screen's is skipped, and the shown forms are kept so Dispose can close them.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using MeetGuard.Forms;

namespace MeetGuard.Services;

/// <summary>
/// Oscura con una BlackoutForm ogni monitor diverso da quello della riunione Meet.
/// </summary>
internal sealed class BlackoutOverlayManager : IDisposable
{
    private readonly List<BlackoutForm> _overlays = new();

    public void Activate(Screen meetScreen)
    {
        foreach (var screen in Screen.AllScreens)
        {
            if (screen.Bounds == meetScreen.Bounds) continue;
            var overlay = new BlackoutForm(screen);
            overlay.Show();
            _overlays.Add(overlay);
        }
    }

    public void Dispose()
    {
        // Closing and clearing the list lets a later Activate start from an empty set instead of
        // adding to old overlays.
        foreach (var overlay in _overlays) overlay.Close();
        _overlays.Clear();
    }
}

/*
 * Runs MainForm with visual styles, giving it the first command-line argument or null.
 */
using System;
using System.Windows.Forms;
using MeetGuard.Forms;

namespace MeetGuard;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        Application.EnableVisualStyles();
        Application.Run(new MainForm(args.Length > 0 ? args[0] : null));
    }
}

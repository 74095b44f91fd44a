using System;
using System.Drawing;
using System.Windows.Forms;

namespace MeetGuard.Forms;

/// <summary>
/// TextBox con PlaceholderText, che .NET Framework 4.8 non offre: il suggerimento appare in grigio
/// finché la casella è vuota.
/// </summary>
internal class TextBox : System.Windows.Forms.TextBox
{
    private readonly Label _placeholder = new() { ForeColor = SystemColors.GrayText, AutoSize = true, Location = new Point(1, 1) };

    public TextBox()
    {
        _placeholder.Click += (_, _) => Focus();
        Controls.Add(_placeholder);
    }

    public string PlaceholderText
    {
        get => _placeholder.Text;
        set => _placeholder.Text = value;
    }

    protected override void OnTextChanged(EventArgs e)
    {
        base.OnTextChanged(e);
        _placeholder.Visible = TextLength == 0;
    }
}

/*
 * Gives the toolbar, status bar, buttons and address bar one fixed navy palette. GlassTheme holds
 * the three colours, and each control subclass copies them into its own properties in its
 * constructor. A control therefore takes the palette only when it is created, and later changes to
 * these fields reach no existing control.
 */
using System.Drawing;
using System.Windows.Forms;

namespace PelraNor.Monocle
{
    /// <summary>The window's navy palette, the same as the blocked page's.</summary>
    internal static class GlassTheme
    {
        public static readonly Color NavyDeep = Color.FromArgb(10, 26, 38);
        public static readonly Color Navy = Color.FromArgb(16, 40, 56);
        public static readonly Color TextBright = Color.FromArgb(220, 235, 245);
    }

    /// <summary>Toolbar and status-bar panel.</summary>
    internal sealed class GlassPanel : Panel
    {
        public GlassPanel()
        {
            BackColor = GlassTheme.Navy;
        }
    }

    /// <summary>A toolbar button showing its glyph and label.</summary>
    internal sealed class GlassButton : Button
    {
        public GlassButton(string glyph, string label)
        {
            // Glyph and label are always joined by one space, so an empty glyph leaves the text
            // starting with a space.
            Text = glyph + " " + label;
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderColor = GlassTheme.NavyDeep;
            BackColor = GlassTheme.Navy;
            ForeColor = GlassTheme.TextBright;
            // Each button creates its own Font instance rather than sharing one.
            Font = new Font("Segoe UI", 9.5f);
        }
    }

    /// <summary>The address bar.</summary>
    internal sealed class GlassAddressBox : TextBox
    {
        public GlassAddressBox()
        {
            BackColor = GlassTheme.NavyDeep;
            ForeColor = GlassTheme.TextBright;
            BorderStyle = BorderStyle.FixedSingle;
            Font = new Font("Segoe UI", 11f);
        }
    }
}

/*
 * Shows a borderless splash centred over the main window, with the product name above a version
 * line, and raises Completed once it closes. Shown starts a 1.5 s timer, and the timer's first
 * Tick closes the form. FormClosed then disposes the timer and raises Completed. Subscribers
 * therefore hear Completed after any close, not only the timed one.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using PelraNor.Monocle.Core;

namespace PelraNor.Monocle
{
    /// <summary>The start-up splash: the version label for a short moment, then Completed.</summary>
    internal sealed class SplashForm : Form
    {
        private readonly Timer _timer = new Timer { Interval = 1500 };

        public event EventHandler? Completed;

        public SplashForm(MainForm owner)
        {
            Owner = owner;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            Size = new Size(420, 200);
            // Centres on the owner's bounds as they are at construction: an owner at Left 100 and
            // Width 1020 gives 100 + (1020 - 420) / 2 = 400.
            Location = new Point(owner.Left + (owner.Width - Width) / 2, owner.Top + (owner.Height - Height) / 2);
            BackColor = GlassTheme.NavyDeep;
            ForeColor = GlassTheme.TextBright;

            var version = new Label
            {
                Dock = DockStyle.Bottom, Height = 64, TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Segoe UI", 12f),
                Text = SplashSlot.VersionLabelFor(typeof(MainForm).Assembly),
            };
            var name = new Label
            {
                Dock = DockStyle.Fill, TextAlign = ContentAlignment.BottomCenter,
                Font = new Font("Segoe UI", 22f), Text = "PelraNor Monocle",
            };
            // WinForms docks the control added last first, so the bottom version strip claims its
            // 64 px before the name label fills what remains.
            Controls.Add(name);
            Controls.Add(version);

            _timer.Tick += (s, e) => Close();
            Shown += (s, e) => _timer.Start();
            FormClosed += (s, e) =>
            {
                _timer.Dispose();
                Completed?.Invoke(this, EventArgs.Empty);
            };
        }
    }
}

// Stand-in for Microsoft.Web.WebView2.WinForms.WebView2, whose engine (the Edge runtime) does not
// exist on Linux. It shows the current document as plain text in a read-only text view; the
// navigation itself is done by the CoreWebView2 stand-in beside it.
using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private readonly TextBox _view = new TextBox
        {
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            BorderStyle = BorderStyle.None,
            ForeColor = Color.FromArgb(220, 235, 245),
            Font = new Font("Segoe UI", 11f),
        };

        public WebView2()
        {
            Controls.Add(_view);
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            _view.Bounds = ClientRectangle;
        }

        /// <summary>Null until <see cref="EnsureCoreWebView2Async"/> completes.</summary>
        public CoreWebView2 CoreWebView2 { get; private set; } = null!;

        public Uri? Source => CoreWebView2 == null || CoreWebView2.Source.Length == 0 ? null : new Uri(CoreWebView2.Source);

        public Color DefaultBackgroundColor
        {
            get => _view.BackColor;
            set { _view.BackColor = value; BackColor = value; }
        }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
        {
            if (CoreWebView2 == null)
                CoreWebView2 = new CoreWebView2(text => _view.Text = text,
                    SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext());
            return Task.CompletedTask;
        }
    }
}

/*
 * Hosts a WebView2 browser in a Windows Forms window and sends every top-level HTTPS navigation
 * through a MonocleSession gate that seals receipts in a journal. Startup runs in stages: the
 * constructor builds the toolbar, status bar and web view; OnHandleCreated styles the window
 * through DWM; Shown creates the WebView2 environment, then the session, then the core settings
 * and handlers. The home page loads only after both the splash has completed and the core is
 * ready, whichever comes last. NavigationStarting asks the session for a decision and swaps
 * refused loads for an in-shell data: page, and NavigationCompleted hashes the loaded DOM into a
 * receipt. Shared fields pair each completion with its start and mark downloads already sealed,
 * while the Receipts and About dialogs read the session's store.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using PelraNor.Monocle.Core;

namespace PelraNor.Monocle
{
    /// <summary>
    /// Main browser window: back/forward/reload/home/mandate/address row
    /// plus Receipts and About controls.
    /// </summary>
    public class MainForm : Form
    {
        /// <summary>
        /// Used by the Home button, as the result of empty address input in NormalizeAddressInput,
        /// and as the first page once startup finishes.
        /// </summary>
        private const string HomeUrl = "https://start.example";
        /// <summary>
        /// Initial status text; CheckRuntimeFloor re-sets the status to it so that any runtime
        /// warning is appended after it.
        /// </summary>
        private const string BuildBanner = "Unsigned release build (0.1.7). Bound to MonocleCoreNet (C# parity port of MonocleCore): mandate gate + sealed receipt journal + AES-GCM vault run in this face.";
        /// <summary>
        /// True only when the backdrop call succeeded on build 22000 or later; it stays false on
        /// older builds and when the DWM calls throw.
        /// </summary>
        internal bool GlassBackdropApplied { get; private set; }

        /// <summary>
        /// Its CoreWebView2 is null until EnsureCoreWebView2Async finishes, which is why handlers
        /// check _coreReady before touching it.
        /// </summary>
        private readonly WebView2 _web = new WebView2();
        private readonly GlassAddressBox _address = new GlassAddressBox();
        private readonly GlassButton _back = new GlassButton("←", "Back");
        private readonly GlassButton _forward = new GlassButton("→", "Forward");
        private readonly GlassButton _reload = new GlassButton("⟳", "Reload");
        private readonly GlassButton _home = new GlassButton("⌂", "Home");
        private readonly GlassButton _mandate = new GlassButton("§", "Mandate");
        private readonly GlassButton _receipts = new GlassButton("≡", "Receipts");
        private readonly GlassButton _about = new GlassButton("ⓘ", "About");
        /// <summary>
        /// Every write goes through SetStatus, so a runtime warning stays attached to whatever
        /// message is shown.
        /// </summary>
        private readonly Label _status = new Label();

        /// <summary>
        /// Null before startup and when session construction threw; HTTPS navigation then fails
        /// closed and _sessionError holds the reason shown to the user.
        /// </summary>
        private MonocleSession? _session;
        private string? _sessionError;
        /// <summary>
        /// Set for each gated HTTPS start; NavigationCompleted reads and clears it, and
        /// ShowBlockedPage clears it so a cancelled navigation's completion seals nothing.
        /// </summary>
        private string? _navigationUri;
        /// <summary>
        /// Id of the latest gated navigation; completions carrying any other id are ignored.
        /// </summary>
        private ulong _navigationId;
        /// <summary>
        /// Set by OnSplashCompleted and read by InitializeCore, so the home navigation runs once
        /// whichever side finishes second.
        /// </summary>
        private bool _splashCompleted;
        private bool _homeNavigationPending;
        /// <summary>
        /// URI of a download whose fetch and cancellation were already sealed; NavigationCompleted
        /// skips that URI once, and each non-empty NavigationStarting clears it.
        /// </summary>
        private string? _downloadSealedUri;
        /// <summary>
        /// HTML last handed to NavigateToString; NavigationStarting lets exactly one matching data:
        /// URI through and then nulls this field.
        /// </summary>
        private string? _blockedPageHtml;
        /// <summary>
        /// Shown in the address bar instead of the long data: URI while the blocked page is
        /// displayed.
        /// </summary>
        private string? _blockedPageOrigin;
        /// <summary>
        /// Last URL sealed as a Fetch; ReloadOrRetry compares the address bar against it.
        /// </summary>
        private string? _shownUri;
        /// <summary>
        /// First URI of a redirect chain: set on non-redirected HTTPS starts, passed as the
        /// initiator for redirects, and cleared on completion and on download.
        /// </summary>
        private string? _chainStartUri;

        /// <summary>
        /// Compared with CompareVersions; an installed runtime below this only produces a warning
        /// and never blocks navigation.
        /// </summary>
        private const string WebView2RuntimeFloor = "150.0.0.0";
        /// <summary>
        /// Once set, SetStatus appends it to every later status message.
        /// </summary>
        private string? _runtimeWarning;
        /// <summary>
        /// Set at the start of InitializeCore; until then buttons, keys and Navigate do nothing
        /// because CoreWebView2 does not exist yet.
        /// </summary>
        private bool _coreReady;
        /// <summary>
        /// Returns an HRESULT where 0 means success; every call passes a 4-byte int as the value.
        /// </summary>
        [DllImport("dwmapi.dll", PreserveSig = true)]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

        public MainForm()
        {
            Text = "PelraNor Monocle (unsigned)";
            // The minimum size keeps the toolbar, whose fixed buttons take 690 pixels, usable.
            Width = 1280; Height = 800; MinimumSize = new Size(720, 480);
            // KeyPreview lets MainForm_KeyDown see keys before the focused child, so F5, Ctrl+R
            // and Ctrl+L work from the address box.
            KeyPreview = true;
            BackColor = GlassTheme.NavyDeep;

            var toolbar = new GlassPanel { Dock = DockStyle.Top, Height = 52, Padding = new Padding(8, 8, 8, 8) };
            _back.Width = 88; _forward.Width = 108; _reload.Width = 98; _home.Width = 92; _mandate.Width = 108; _about.Width = 94;
            _back.Dock = DockStyle.Left;
            _forward.Dock = DockStyle.Left;
            _reload.Dock = DockStyle.Left;
            _home.Dock = DockStyle.Left;
            _mandate.Dock = DockStyle.Left;
            _back.Margin = new Padding(0, 0, 6, 0);
            _forward.Margin = new Padding(0, 0, 6, 0);
            _reload.Margin = new Padding(0, 0, 6, 0);
            _home.Margin = new Padding(0, 0, 6, 0);
            _mandate.Margin = new Padding(0, 0, 6, 0);
            _about.Dock = DockStyle.Right; _about.Margin = new Padding(6, 0, 0, 0);
            _receipts.Width = 104; _receipts.Dock = DockStyle.Right; _receipts.Margin = new Padding(6, 0, 0, 0);
            // Back and Forward check _coreReady first because CoreWebView2 is null before
            // initialization.
            _back.Click += (s, e) => { if (_coreReady && _web.CoreWebView2.CanGoBack) _web.CoreWebView2.GoBack(); };
            _forward.Click += (s, e) => { if (_coreReady && _web.CoreWebView2.CanGoForward) _web.CoreWebView2.GoForward(); };
            _reload.Click += (s, e) => ReloadOrRetry();
            _home.Click += (s, e) => Navigate(HomeUrl);
            _mandate.Click += (s, e) => RequestMandateForAddress();
            _receipts.Click += (s, e) => ShowReceipts();
            _about.Click += (s, e) => ShowAbout();
            // Called while _coreReady is false, so it disables every button it manages; About is
            // not among them and stays enabled.
            UpdateNavButtons();

            _address.Dock = DockStyle.Fill;
            _address.KeyDown += Address_KeyDown;

            // Docked controls are laid out from the last added to the first, so the fill address
            // box goes in first and takes the remaining space, _back (added last) ends up leftmost
            // and _about rightmost with _receipts to its left.
            toolbar.Controls.Add(_address);
            toolbar.Controls.Add(_receipts);
            toolbar.Controls.Add(_about);
            toolbar.Controls.Add(_mandate);
            toolbar.Controls.Add(_home);
            toolbar.Controls.Add(_reload);
            toolbar.Controls.Add(_forward);
            toolbar.Controls.Add(_back);

            _status.Text = BuildBanner;
            _status.Dock = DockStyle.Fill;
            _status.BackColor = Color.Transparent;
            _status.ForeColor = Color.FromArgb(196, 220, 232);
            _status.Font = new Font("Segoe UI", 9f);
            _status.TextAlign = ContentAlignment.MiddleLeft;
            _status.Padding = new Padding(10, 0, 6, 0);
            // Status messages can be long once a runtime warning is appended, so overflow is cut
            // with an ellipsis rather than wrapped.
            _status.AutoEllipsis = true;

            var statusBar = new GlassPanel { Dock = DockStyle.Bottom, Height = 30 };
            statusBar.Controls.Add(_status);

            _web.Dock = DockStyle.Fill;
            // The navy default colours the web area before any page paints, so it matches the rest
            // of the window.
            _web.DefaultBackgroundColor = GlassTheme.Navy;

            // Same docking rule as the toolbar: the fill web view is added first so the status bar
            // and toolbar claim their edges before it.
            Controls.Add(_web);
            Controls.Add(statusBar);
            Controls.Add(toolbar);

            // ---- Wiring ----
            Shown += MainForm_Shown;
            // The Shown handler starts the async WebView2 setup; Main subscribes its splash
            // handler later, so that handler runs after this one reaches its first await.
            KeyDown += MainForm_KeyDown;
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            // DWM attributes need a real window handle, so styling runs only after the base class
            // has created it.
            base.OnHandleCreated(e);
            ApplyGlassChrome();
        }
        /// <summary>
        /// Sets window attributes through DWM and records whether the acrylic backdrop took effect;
        /// each call is independent, and only the backdrop's result is kept.
        /// </summary>
        private void ApplyGlassChrome()
        {
            try
            {
                int build = Environment.OSVersion.Version.Build;
                int dark = 1; // immersive dark mode
                // Attribute 20 is tried first; the fallback runs only when it fails and the build
                // is below 17763. For example, build 17134 with a failing call retries with 19,
                // while build 19045 with a failing call does not.
                if (DwmSetWindowAttribute(Handle, 20, ref dark, 4) != 0 && build < 17763)
                    DwmSetWindowAttribute(Handle, 19, ref dark, 4); // fallback attribute for older builds
                // Backdrop, corner and colour attributes are set only on build 22000 or later.
                if (build >= 22000)
                {
                    int acrylic = 3; // DWMSBT_TRANSIENTWINDOW — acrylic.
                    GlassBackdropApplied = DwmSetWindowAttribute(Handle, 38, ref acrylic, 4) == 0;
                    int round = 2; // DWMWCP_ROUND — rounded corners.
                    DwmSetWindowAttribute(Handle, 33, ref round, 4);
                    // ColorTranslator.ToWin32 yields the COLORREF integer form (0x00BBGGRR) that
                    // DWM colour values use.
                    int caption = ColorTranslator.ToWin32(GlassTheme.Navy);
                    DwmSetWindowAttribute(Handle, 35, ref caption, 4);
                    int text = ColorTranslator.ToWin32(GlassTheme.TextBright);
                    DwmSetWindowAttribute(Handle, 36, ref text, 4);
                }
            }
            catch
            {
                // Any exception from the native calls, such as a missing entry point, leaves the
                // stock title bar and marks the backdrop as not applied.
                GlassBackdropApplied = false; // older Windows — title bar stays stock
            }
        }

        /// <summary>
        /// Async void event handler run once the form first appears: stage one creates the WebView2
        /// environment, stage two the session and core, each with its own failure message.
        /// </summary>
        private async void MainForm_Shown(object? sender, EventArgs e)
        {
            try
            {
                // The WebView2 user data folder sits in a WebView2 subfolder of the per-user
                // PelraNorMonocle folder, next to the session files.
                string dataDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "PelraNorMonocle", "WebView2");
                // CreateDirectory does nothing when the folder already exists, so repeated
                // launches reuse the same profile.
                Directory.CreateDirectory(dataDir);
                // A null browser folder makes CreateAsync use the installed Evergreen runtime.
                var env = await CoreWebView2Environment.CreateAsync(null, dataDir);
                await _web.EnsureCoreWebView2Async(env);
            }
            catch (Exception ex)
            {
                SetStatus("WebView2 runtime not available: " + ex.Message);
                MessageBox.Show(this,
                    "Monocle could not start the WebView2 runtime.\r\n\r\n" +
                    "Install the Microsoft Edge WebView2 Evergreen Runtime (free, from Microsoft) and run Monocle again.\r\n\r\n" +
                    "Details: " + ex.Message,
                    "PelraNor Monocle", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // Returning here leaves _coreReady false, so the UI stays disabled and
                // OnSplashCompleted never navigates.
                return;
            }

            try
            {
                // The session is built before the core because InitializeCore can start the home
                // navigation at once, and the gate must exist by then; InitializeSession catches
                // its own errors, so this catch mainly sees failures from InitializeCore.
                InitializeSession();
                InitializeCore();
            }
            catch (System.Exception ex)
            {
                SetStatus("WebView2 setup failed: " + ex.Message);
            }
        }

        /// <summary>Mandate gate, sealed receipt journal and AES-GCM vault in the shell's profile folder.</summary>
        private void InitializeSession()
        {
            try
            {
                // The session folder is the parent of the WebView2 data folder created in
                // MainForm_Shown.
                string dir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelraNorMonocle");
                // The session receives both the simple and the detailed consent prompt as
                // callbacks.
                _session = new MonocleSession(dir, ConfirmMandateGrant, null, ConfirmMandateGrantDetailed);
                if (_session.JournalQuarantined)
                {
                    // The dialog blocks startup until the user acknowledges the journal warning.
                    SetStatus("Receipt journal INTEGRITY WARNING — see the warning dialog; diverged journal quarantined as evidence.");
                    MessageBox.Show(this, _session.JournalIntegrityWarning ?? "",
                        "Receipt Journal Integrity Warning — PelraNor Monocle",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                // If both quarantines occurred, this status replaces the journal one, though the
                // journal dialog has already been shown.
                if (_session.VaultQuarantined)
                    SetStatus("Vault blob failed authentication at startup and was quarantined; grants must be re-issued.");
            }
            catch (System.Exception ex)
            {
                // With a null session every HTTPS navigation is refused, and the stored message
                // explains why in status and dialogs.
                _session = null;
                _sessionError = ex.Message;
            }
        }

        /// <summary>The deliberate act of consent: an explicit chrome prompt.</summary>
        private GrantAnswer ConfirmMandateGrant(string origin)
        {
            // Modal with this form as owner; it passes no initiating origin and false for an
            // earlier refusal, unlike the detailed asker.
            var result = MessageBox.Show(this, GrantPromptCopy.Body(origin, null, false), GrantPromptCopy.Title(origin),
                MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            // Any result other than Yes or No, including closing the dialog, counts as Dismissed.
            return result == DialogResult.Yes ? GrantAnswer.Granted
                : result == DialogResult.No ? GrantAnswer.Declined : GrantAnswer.Dismissed;
        }

        /// <summary>Detailed asker (lineage + REFUSED EARLIER signals) — same three answers, richer copy.</summary>
        private GrantAnswer ConfirmMandateGrantDetailed(GrantPrompt prompt)
        {
            // Forwards the prompt's origin, initiating origin and earlier-refusal flag to the copy
            // builder.
            var result = MessageBox.Show(this,
                GrantPromptCopy.Body(prompt.Origin, prompt.InitiatedFromOrigin, prompt.RefusedEarlier),
                GrantPromptCopy.Title(prompt.Origin), MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            // Same mapping as ConfirmMandateGrant: Yes grants, No declines, anything else is
            // Dismissed.
            return result == DialogResult.Yes ? GrantAnswer.Granted
                : result == DialogResult.No ? GrantAnswer.Declined : GrantAnswer.Dismissed;
        }

        /// <summary>
        /// Configures the new CoreWebView2, attaches every handler and then starts the home
        /// navigation if the splash has already finished.
        /// </summary>
        private void InitializeCore()
        {
            // Set before anything else so Navigate accepts the home URL below; the toolbar buttons
            // are not refreshed here and stay disabled until the first NavigationCompleted calls
            // UpdateNavButtons.
            _coreReady = true;
            var core = _web.CoreWebView2;
            var s = core.Settings;
            s.AreDevToolsEnabled = false;
            s.IsStatusBarEnabled = false;
            s.IsPasswordAutosaveEnabled = false;
            s.IsGeneralAutofillEnabled = false;
            s.AreBrowserAcceleratorKeysEnabled = false;
            s.IsZoomControlEnabled = false;
            s.IsPinchZoomEnabled = false;
            // With host objects and web messages both off, page script has no channel to the host
            // process.
            s.AreHostObjectsAllowed = false;
            s.IsWebMessageEnabled = false;
            s.IsScriptEnabled = true;
            s.IsBuiltInErrorPageEnabled = true;
            // Runs after the settings so the runtime warning joins the status bar before the first
            // page loads.
            CheckRuntimeFloor();

            core.NavigationStarting += Core_NavigationStarting;
            core.NavigationCompleted += Core_NavigationCompleted;
            // Keeps the address bar in step with the current source, except for the data: blocked
            // page, which shows the refused origin; if no origin is stored the bar is left
            // unchanged.
            core.SourceChanged += (s, ev) =>
            {
                string src = _web.Source?.ToString() ?? "";
                if (src.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
                {
                    if (_blockedPageOrigin != null) _address.Text = _blockedPageOrigin;
                    return;
                }
                _address.Text = src;
            };
            core.DocumentTitleChanged += (s, ev) =>
            {
                string t = core.DocumentTitle;
                // Falls back to the fixed window title when the page has no title or only
                // whitespace.
                Text = string.IsNullOrWhiteSpace(t) ? "PelraNor Monocle (unsigned)" : t + " — Monocle";
            };
            // No page permission is granted inside the shell by default.
            core.PermissionRequested += (s, ev) =>
            {
                // Denying and marking the request handled stops WebView2 from showing its own
                // permission prompt.
                ev.State = CoreWebView2PermissionState.Deny;
                ev.Handled = true;
                SetStatus("Permission request denied by default: " + ev.PermissionKind.ToString());
            };
            // Downloads are cancelled; the fetch and the cancellation are sealed as receipts.
            core.DownloadStarting += (s, ev) =>
            {
                // Cancelling first means nothing is saved even if reading the URI or writing
                // receipts fails below.
                ev.Cancel = true;
                string startedUri = "";
                // Any exception while reading the URI counts as an empty URI, which skips both
                // journal writes.
                try { startedUri = ev.DownloadOperation?.Uri ?? ""; } catch { startedUri = ""; }
                // Marks this URI so its NavigationCompleted does not seal a third receipt.
                if (startedUri.Length > 0) _downloadSealedUri = startedUri;
                string shown = _web.Source?.ToString() ?? "";
                Receipt? cancelled = null;
                Receipt? fetched = null;
                string journalWarning = "";
                if (_session != null && startedUri.Length > 0)
                {
                    try
                    {
                        fetched = _session.RecordDownloadFetch(_chainStartUri ?? startedUri, startedUri);
                    }
                    catch (System.Exception writeError)
                    {
                        journalWarning = " Receipt journal write failed: " + writeError.Message;
                    }

                    // A separate try lets the cancellation still be sealed when the fetch write
                    // fails; journalWarning keeps the later failure's message if both fail.
                    try
                    {
                        cancelled = _session.RecordDownloadCancelled(startedUri, shown);
                    }
                    catch (System.Exception writeError)
                    {
                        journalWarning = " Receipt journal write failed: " + writeError.Message;
                    }
                }
                // The chain ends here so the next navigation's receipt cannot inherit it.
                _chainStartUri = null;
                if (shown.Length > 0) _address.Text = shown;
                // The fetch receipt is mentioned only when the session classified it as a Fetch,
                // and the cancellation only when it was written.
                SetStatus("Downloads are not wired in this build — download cancelled." +
                    (fetched != null && fetched.OperationClass == OperationClass.Fetch
                        ? " The request that led here is sealed as a fetch (receipt #" + fetched.Sequence + ")."
                        : "") +
                    (cancelled != null
                        ? " The cancellation is sealed as receipt #" + cancelled.Sequence + "."
                        : "") + journalWarning);
                MessageBox.Show(this,
                    "Monocle cancelled this download.\r\n\r\n" +
                    "Downloads are not wired in this build, so nothing was saved." +
                    (cancelled != null
                        ? " The cancellation has been sealed in your receipt journal as receipt #" + cancelled.Sequence + "."
                        : " The receipt journal is unavailable, so the cancellation could not be sealed."),
                    "Download cancelled — PelraNor Monocle",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            };
            // New windows are not opened; behave as ordinary navigations.
            core.NewWindowRequested += (s, ev) =>
            {
                // Handled stops the popup; Navigate normalizes the target, so non-web schemes are
                // refused with a status message instead of opening.
                ev.Handled = true;
                if (!string.IsNullOrWhiteSpace(ev.Uri)) Navigate(ev.Uri);
            };

            // Handshake with OnSplashCompleted: both sides clear the pending flag before
            // navigating, so home loads exactly once.
            _homeNavigationPending = true; // the home page waits for the splash to finish
            if (_splashCompleted)
            {
                _homeNavigationPending = false;
                Navigate(HomeUrl); // the splash finished before the WebView2 setup
            }
        }

        /// <summary>Called by the splash when it completes.</summary>
        public void OnSplashCompleted()
        {
            // Called from Main's splash handler, either when the splash completes or at once if it
            // could not be shown.
            _splashCompleted = true;
            // When the core is not ready yet, the flag alone is left for InitializeCore to act on.
            if (_homeNavigationPending && _coreReady)
            {
                _homeNavigationPending = false;
                Navigate(HomeUrl);
            }
        }

        // ---- Gate wiring: every primary-frame navigation passes through here. ----

        private void Core_NavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
        {
            // Checks run in order: ignore empty and about:blank, admit the own blocked page, gate
            // HTTPS, upgrade HTTP, refuse everything else.
            if (string.IsNullOrWhiteSpace(e.Uri)) return;
            // Each real navigation start clears the download marker; a download's own start is
            // followed by DownloadStarting, which sets it again.
            _downloadSealedUri = null;
            if (e.Uri == "about:blank") return;
            // Only Monocle's own data: URI blocked page is permitted.
            if (BlockedPage.IsOwnDataUri(e.Uri, _blockedPageHtml)) { _blockedPageHtml = null; return; }

            if (e.Uri.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                if (_session == null)
                {
                    e.Cancel = true;
                    SetStatus("Refused: the Monocle core binding is unavailable (" +
                        (_sessionError ?? "session not started") + ") — navigation fails closed, nothing loaded.");
                    return;
                }
                // Recorded before the gate runs so the completion of an allowed load can be paired
                // by id.
                _navigationUri = e.Uri;
                _navigationId = e.NavigationId;
                // Redirects keep the earlier start, so the whole chain reports the URI the user or
                // page first requested.
                if (!e.IsRedirected) _chainStartUri = e.Uri;
                // For a redirect the address the chain began with is passed as the initiator. For a
                // fresh navigation null is passed, so the gate treats it as having no initiating page.
                GateResult gate = _session.GateNavigation(e.Uri, e.IsRedirected ? _chainStartUri : null);
                if (gate.Decision != NavigationDecision.Allow)
                {
                    e.Cancel = true;
                    SetStatus(gate.ReasonCode == RefusalReason.PromptDismissed
                        ? RefusalCopy.Headline(gate.ReasonCode) + " Nothing was loaded, and no decision was recorded."
                        : RefusalCopy.Headline(gate.ReasonCode) + " The refusal is sealed in your receipt journal.");
                    // ShowBlockedPage clears _navigationUri, so the cancelled navigation's own
                    // completion returns early without a receipt.
                    ShowBlockedPage(Origin.Of(e.Uri), gate.ReasonCode, gate.RefusedEarlier);
                    return;
                }
                SetStatus("Loading " + e.Uri + " … (mandate " + gate.MandateID + ")");
                return;
            }
            if (e.Uri.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
            {
                e.Cancel = true;
                // The HTTP load is cancelled and replaced by an HTTPS one, which comes back
                // through this handler and faces the gate.
                Navigate("https://" + e.Uri.Substring("http://".Length));
                return;
            }
            // file:, javascript:, data:, edge://, chrome://… are refused.
            e.Cancel = true;
            SetStatus("Refused non-HTTPS navigation: " + ForStatus(e.Uri));
        }

        /// <summary>
        /// Keeps status text short. For example, a 200-character data: URI becomes its first 80
        /// characters plus "…", and null becomes an empty string.
        /// </summary>
        private static string ForStatus(string uri)
            => string.IsNullOrEmpty(uri) || uri.Length <= 80 ? uri ?? "" : uri.Substring(0, 80) + "…";

        /// <summary>
        /// Async void handler that seals the receipt for a finished gated navigation: a
        /// failed-navigation receipt on error, otherwise a completion receipt carrying a hash of
        /// the loaded DOM.
        /// </summary>
        private async void Core_NavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // Runs before the id check because history changes even for stale completions, and
            // Back and Forward depend on it.
            UpdateNavButtons();
            // An older navigation that a newer one aborted completes after the newer one started:
            // the per-navigation state below is the newer one's, so it is left for its completion.
            if (e.NavigationId != _navigationId) return;
            // Read and clear the per-navigation state before any other early return, so a stale
            // URI or chain start never carries over into the next navigation's receipt.
            string? url = _navigationUri;
            _navigationUri = null;
            _chainStartUri = null;
            // No tracked URI means the load was not a gated HTTPS navigation or was replaced by
            // the blocked page.
            if (url == null || url.Length == 0 || url == "about:blank") return;
            if (_downloadSealedUri != null && url == _downloadSealedUri)
            {
                _downloadSealedUri = null;
                return; // download cancel already sealed as fetch+download_cancelled.
            }

            // On failure the session decides the receipt class, and the status text follows that
            // class rather than the raw error.
            if (!e.IsSuccess)
            {
                if (_session != null)
                {
                    try
                    {
                        Receipt failed = _session.RecordNavigationFailed(url, e.WebErrorStatus.ToString());
                        SetStatus(failed.OperationClass == OperationClass.Refusal
                            ? "Navigation blocked for " + url + " — no mandate in force, nothing was fetched; sealed as a refusal (receipt #" + failed.Sequence + ")."
                            : failed.OperationClass == OperationClass.PromptDismissed
                            ? "Navigation blocked for " + url + " — the mandate prompt went unanswered; nothing was fetched and no decision was recorded (receipt #" + failed.Sequence + ")."
                            : "Navigation failed (" + e.WebErrorStatus.ToString() + ") for " + url);
                    }
                    catch (System.Exception writeError)
                    {
                        SetStatus("Receipt journal write failed: " + writeError.Message);
                    }
                }
                else
                {
                    SetStatus("Navigation failed (" + e.WebErrorStatus.ToString() + ") for " + url);
                }
                return;
            }

            string contentHash = "";
            if (_session != null)
            {
                try
                {
                    // ExecuteScriptAsync returns the script result as JSON, so the HTML arrives as
                    // a JSON string literal that must be deserialized before hashing.
                    string raw = await _web.CoreWebView2.ExecuteScriptAsync("document.documentElement ? document.documentElement.outerHTML : ''");
                    var dom = JsonSerializer.Deserialize<string>(raw) ?? "";
                    // The hash covers the UTF-8 bytes of the serialized DOM as the page holds it
                    // after load, in hex.
                    contentHash = Sha256.HashHex(System.Text.Encoding.UTF8.GetBytes(dom));
                    Receipt receipt = _session.RecordNavigationCompleted(
                        url, contentHash, _web.CoreWebView2.DocumentTitle);
                    // Only a Fetch receipt updates _shownUri; the other classes report that
                    // nothing was fetched.
                    if (receipt.OperationClass == OperationClass.Fetch)
                    {
                        _shownUri = url;
                        SetStatus("Loaded " + url + " — receipt #" + receipt.Sequence + " sealed (journal head " + receipt.Seal.Substring(0, 12) + "…)");
                    }
                    else if (receipt.OperationClass == OperationClass.PromptDismissed)
                    {
                        SetStatus("Blocked — nothing was fetched from " + url +
                            ". The mandate prompt went unanswered, so no decision was recorded (receipt #" + receipt.Sequence + ").");
                    }
                    else
                    {
                        SetStatus("Blocked — nothing was fetched from " + url + ". The refusal is sealed as receipt #" + receipt.Sequence + "; the page shown did not change.");
                    }
                }
                catch (System.Exception)
                {
                    // Content unavailable in-process (binding/script failure): the receipt still names the URL.
                    try
                    {
                        // The fallback seals with an empty content hash, so a completed load is
                        // not left without a receipt.
                        Receipt receipt = _session.RecordNavigationCompleted(
                            url, "", _web.CoreWebView2.DocumentTitle);
                        if (receipt.OperationClass == OperationClass.Fetch)
                        {
                            _shownUri = url;
                            SetStatus("Loaded " + url + " — receipt #" + receipt.Sequence + " sealed; page bytes unavailable in shell, named in the receipt.");
                        }
                        else if (receipt.OperationClass == OperationClass.PromptDismissed)
                        {
                            SetStatus("Blocked — nothing was fetched from " + url +
                                ". The mandate prompt went unanswered, so no decision was recorded (receipt #" + receipt.Sequence + ").");
                        }
                        else
                        {
                            SetStatus("Blocked — nothing was fetched from " + url + ". The refusal is sealed as receipt #" + receipt.Sequence + "; the page shown did not change.");
                        }
                    }
                    catch (System.Exception writeError)
                    {
                        SetStatus("Receipt journal write failed: " + writeError.Message);
                    }
                }
            }
            else
            {
                SetStatus("Loaded " + url);
            }
        }

        /// <summary>
        /// Back and Forward follow the history; the others only need the core, and About is left
        /// out so it works during startup.
        /// </summary>
        private void UpdateNavButtons()
        {
            _back.Enabled = _coreReady && _web.CoreWebView2 != null && _web.CoreWebView2.CanGoBack;
            _forward.Enabled = _coreReady && _web.CoreWebView2 != null && _web.CoreWebView2.CanGoForward;
            _reload.Enabled = _coreReady;
            _home.Enabled = _coreReady;
            _mandate.Enabled = _coreReady;
            _receipts.Enabled = _coreReady;
        }

        /// <summary>The deliberate act of consent for the address-bar page: grant, then navigate.</summary>
        private void RequestMandateForAddress()
        {
            if (!_coreReady) return;
            if (_session == null)
            {
                SetStatus("Mandate unavailable: the Monocle core binding is unavailable (" +
                    (_sessionError ?? "session not started") + ").");
                return;
            }
            // An empty address normalizes to HomeUrl, so only refused schemes reach the prompt
            // below.
            string? url = NormalizeAddressInput(_address.Text);
            if (url == null)
            {
                SetStatus("Enter an HTTPS address first, then choose Mandate to grant it.");
                return;
            }
            // Grants are per origin, so granting one page covers other pages of the same origin.
            string origin = Origin.Of(url);
            bool granted;
            try
            {
                granted = _session.RequestGrant(origin);
            }
            catch (System.Exception ex)
            {
                SetStatus("Mandate request failed: " + ex.Message);
                return;
            }
            if (granted)
            {
                SetStatus("Mandate in force for " + origin + " — opening " + url + " …");
                // The URL is already normalized; the navigation still passes through the gate in
                // Core_NavigationStarting.
                _web.CoreWebView2.Navigate(url);
            }
            else
            {
                SetStatus("No mandate granted for " + origin + ". The site stays blocked until you grant it — the Mandate button asks again.");
                // The earlier-refusal flag comes from the session so the blocked page can reflect
                // repeated refusals.
                ShowBlockedPage(origin, RefusalReason.NoMandateInForce, _session.WasRefusedEarlier(origin));
            }
        }

        /// <summary>
        /// Order matters: the HTML is stored before NavigateToString so the data: navigation it
        /// starts is recognized as the shell's own page.
        /// </summary>
        private void ShowBlockedPage(string origin, RefusalReason reason, bool refusedEarlier = false)
        {
            // Before the core exists there is no view to show the page in, so the call does
            // nothing.
            if (_web.CoreWebView2 == null) return;
            _navigationUri = null;
            _blockedPageHtml = BlockedPage.Html(origin, reason, refusedEarlier);
            _blockedPageOrigin = origin;
            _web.CoreWebView2.NavigateToString(_blockedPageHtml);
        }

        /// <summary>
        /// All user and popup navigation funnels through here; the gate then runs in
        /// NavigationStarting.
        /// </summary>
        private void Navigate(string url)
        {
            if (!_coreReady) return;
            string? normalized = NormalizeAddressInput(url);
            if (normalized == null)
            {
                SetStatus("Refused: only HTTPS addresses can be opened in this shell.");
                return;
            }
            _web.CoreWebView2.Navigate(normalized);
        }

        private void ReloadOrRetry()
        {
            if (!_coreReady || _web.CoreWebView2 == null) return;
            // Gets the normalized address and the last sealed fetch; when NavigationRetry says to
            // navigate, the typed address is opened fresh, otherwise the current page reloads.
            if (NavigationRetry.ShouldNavigate(NormalizeAddressInput(_address.Text), _shownUri))
                Navigate(_address.Text); // Retry Page after a failed load
            else
                _web.CoreWebView2.Reload();
        }

        internal static string? NormalizeAddressInput(string raw)
        {
            string text = (raw ?? "").Trim();
            if (text.Length == 0) return HomeUrl;
            int scheme = text.IndexOf("://", StringComparison.Ordinal);
            // A scheme is recognized only when "://" comes after at least one character.
            if (scheme > 0)
            {
                string name = text.Substring(0, scheme);
                if (name.Equals("https", StringComparison.OrdinalIgnoreCase)) return text;
                if (name.Equals("http", StringComparison.OrdinalIgnoreCase)) return "https://" + text.Substring(scheme + 3);
                return null; // non-web scheme refused
            }
            // Catches scheme-only forms without slashes, such as "http:host" or
            // "data:text/html,…".
            if (text.StartsWith("http:", StringComparison.OrdinalIgnoreCase)
                || text.StartsWith("file:", StringComparison.OrdinalIgnoreCase)
                || text.StartsWith("javascript:", StringComparison.OrdinalIgnoreCase)
                || text.StartsWith("data:", StringComparison.OrdinalIgnoreCase)) return null;
            // Text with a dot and no space is treated as a host; anything else, including
            // "localhost", becomes a search.
            if (text.Contains(".") && !text.Contains(" "))
                return "https://" + text; // host-like input gets HTTPS only
            return "https://duckduckgo.com/html/?q=" + Uri.EscapeDataString(text); // plain-text search
        }

        private void Address_KeyDown(object? sender, KeyEventArgs e)
        {
            if (e.KeyCode != Keys.Enter) return;
            // Suppressing the key press keeps the text box from also handling Enter.
            e.SuppressKeyPress = true;
            Navigate(_address.Text);
        }

        private void MainForm_KeyDown(object? sender, KeyEventArgs e)
        {
            if (!_coreReady) return;
            // Shortcuts are ignored until the core exists; each handled key is suppressed so it
            // goes no further, and Alt+Left/Right count only when that history step exists.
            if (e.KeyCode == Keys.F5 || (e.Control && e.KeyCode == Keys.R)) { ReloadOrRetry(); e.SuppressKeyPress = true; }
            else if (e.Alt && e.KeyCode == Keys.Left && _web.CoreWebView2.CanGoBack) { _web.CoreWebView2.GoBack(); e.SuppressKeyPress = true; }
            else if (e.Alt && e.KeyCode == Keys.Right && _web.CoreWebView2.CanGoForward) { _web.CoreWebView2.GoForward(); e.SuppressKeyPress = true; }
            else if (e.Control && e.KeyCode == Keys.L) { _address.Focus(); _address.SelectAll(); e.SuppressKeyPress = true; }
        }

        /// <summary>Mono takes Alt+Left/Right as dialog keys that move the focus, so they never reach
        /// MainForm_KeyDown; they are handed to it here.</summary>
        protected override bool ProcessDialogKey(Keys keyData)
        {
            if (keyData == (Keys.Alt | Keys.Left) || keyData == (Keys.Alt | Keys.Right))
            {
                var e = new KeyEventArgs(keyData);
                MainForm_KeyDown(this, e);
                // The key is consumed only when the handler acted; otherwise the base class
                // handles it as usual.
                if (e.SuppressKeyPress) return true;
            }
            return base.ProcessDialogKey(keyData);
        }

        /// <summary>WebView2 runtime currency floor — outdated runtime is flagged, never hidden and never blocks navigation.</summary>
        private void CheckRuntimeFloor()
        {
            try
            {
                string version = CoreWebView2Environment.GetAvailableBrowserVersionString();
                if (string.IsNullOrWhiteSpace(version))
                {
                    _runtimeWarning = "WebView2 runtime version could not be read — runtime currency UNVERIFIED.";
                }
                else if (CompareVersions(version, WebView2RuntimeFloor) < 0)
                {
                    _runtimeWarning = "STALE WEBVIEW2 RUNTIME " + version + " — below the Monocle floor "
                                    + WebView2RuntimeFloor + " (set 2026-11-08). Update the Microsoft Edge "
                                    + "WebView2 Evergreen Runtime. Navigation continues.";
                }
            }
            catch (System.Exception)
            {
                _runtimeWarning = "WebView2 runtime version could not be read — runtime currency UNVERIFIED.";
            }
            // Re-applying the current text makes SetStatus append the new warning to the banner.
            SetStatus(_status.Text); // show the warning alongside the build banner
        }

        private static int CompareVersions(string a, string b)
        {
            string[] av = (a ?? "").Split('.');
            string[] bv = (b ?? "").Split('.');
            for (int i = 0; i < 4; i++)
            {
                int x = 0, y = 0;
                if (i < av.Length) int.TryParse(av[i], out x);
                if (i < bv.Length) int.TryParse(bv[i], out y);
                if (x != y) return x < y ? -1 : 1;
            }
            return 0;
        }

        private void SetStatus(string text)
            => _status.Text = _runtimeWarning == null ? text : text + "   ⚠ " + _runtimeWarning;

        /// <summary>
        /// Shows the journal in a modal list with an origin filter; the chain is verified once when
        /// the dialog opens, so its line stays fixed while filtering.
        /// </summary>
        private void ShowReceipts()
        {
            if (_session == null)
            {
                MessageBox.Show(this, "The receipt journal is unavailable: the Monocle core binding did not start (" +
                    (_sessionError ?? "not started") + ").", "Receipts — PelraNor Monocle",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            ReceiptStore store = _session.Store;
            ChainVerification chain = store.Verify();
            string chainLine = "Chain " + (chain.Ok ? "VERIFIED" : "MISMATCH at sequence " + chain.FirstMismatchSequence)
                             + " · head " + (store.Head.Length > 16 ? store.Head.Substring(0, 16) + "…" : store.Head);

            // The using declaration disposes the dialog and its controls after ShowDialog returns.
            using var dialog = new Form();
            dialog.Text = "Receipts — PelraNor Monocle";
            dialog.StartPosition = FormStartPosition.CenterParent;
            dialog.Size = new Size(880, 540);
            dialog.MinimumSize = new Size(660, 380);
            dialog.Font = new Font("Segoe UI", 9f);
            dialog.BackColor = GlassTheme.NavyDeep;
            dialog.ForeColor = GlassTheme.TextBright;

            var header = new Label
            {
                Dock = DockStyle.Top, Height = 28, Padding = new Padding(10, 7, 10, 0),
                Text = store.Count + " receipts · " + chainLine
            };
            var filterLabel = new Label { Dock = DockStyle.Left, Width = 108, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(10, 0, 0, 0), Text = "Filter by origin:" };
            var filterBox = new TextBox { Dock = DockStyle.Fill, BackColor = GlassTheme.Navy, ForeColor = GlassTheme.TextBright, BorderStyle = BorderStyle.FixedSingle };
            var filterRow = new Panel { Dock = DockStyle.Top, Height = 30 };
            filterRow.Controls.Add(filterBox);
            filterRow.Controls.Add(filterLabel);

            var list = new ListView
            {
                Dock = DockStyle.Fill,
                View = View.Details,
                FullRowSelect = true,
                GridLines = true,
                ShowItemToolTips = true,
                BackColor = Color.FromArgb(13, 32, 46),
                ForeColor = GlassTheme.TextBright
            };
            list.Columns.Add("#", 44);
            list.Columns.Add("Time (UTC)", 150);
            list.Columns.Add("Class", 132);
            list.Columns.Add("Page", 330);
            list.Columns.Add("Mandate", 110);
            list.Columns.Add("Seal", 110);

            // Rebuilds the list on each filter change: the filter text is reduced to an origin
            // when possible, the raw text is used otherwise, and null is passed when the box is
            // empty.
            Action refresh = () =>
            {
                string f = filterBox.Text.Trim();
                string? origin = null;
                if (f.Length > 0)
                {
                    string o = Origin.Of(f);
                    origin = o.Length > 0 ? o : f;
                }
                list.Items.Clear();
                foreach (var r in store.Filter(origin))
                {
                    var item = new ListViewItem(new string[] {
                        r.Sequence.ToString(), r.FetchTime ?? "", r.OperationClass.ToString(),
                        r.PageURL ?? "", r.MandateID ?? "", r.Seal.Length > 12 ? r.Seal.Substring(0, 12) + "…" : r.Seal });
                    // The tooltip carries the full seal and URL that the columns truncate.
                    item.ToolTipText = r.OperationClass + " · " + r.PageURL + "\nMandate: " + (r.MandateID ?? "(none)") + "\nSeal: " + r.Seal;
                    list.Items.Add(item);
                }
                header.Text = list.Items.Count + " of " + store.Count + " receipts · " + chainLine;
            };
            filterBox.TextChanged += (s, e) => refresh();
            refresh();

            // The fill list is added first so the filter row and header dock at the top above it.
            dialog.Controls.Add(list);
            dialog.Controls.Add(filterRow);
            dialog.Controls.Add(header);
            dialog.ShowDialog(this);
        }

        private void ShowAbout()
        {
            // Verification runs again each time About opens, so the reported chain state is
            // current.
            ChainVerification? chain = _session == null ? null : _session.Store.Verify();
            string journal = _session == null
                ? "Core binding UNAVAILABLE (" + (_sessionError ?? "not started") + ") — navigation fails closed."
                : "Receipt journal: " + _session.Store.Count + " receipts, head "
                  + _session.Store.Head.Substring(0, 16) + "…, chain "
                  + (chain!.Ok ? "VERIFIED" : "MISMATCH at sequence " + chain.FirstMismatchSequence) + "."
                  + (_session.JournalQuarantined ? " Startup integrity warning: " + _session.JournalIntegrityWarning : "");
            MessageBox.Show(this,
                "PelraNor Monocle — Windows face\r\n" +
                "Version 0.1.7 — UNSIGNED release build (no code-signing certificate).\r\n\r\n" +
                "This face is a browser over the Microsoft Edge WebView2 runtime, BOUND to MonocleCoreNet — the C# parity port of MonocleCore (Swift), fixture-proven against the core's own test vectors. Running here: the mandate gate (no live mandate, no page load; grants are asked in chrome, sealed and kept in the AES-GCM vault), the sealed receipt journal and the cured vault. " +
                journal + "\r\n\r\n" +
                "NOT WIRED in this face: the AI layer, PageWitness, ApplyAssist, privacy/page-intelligence and Wall Shepherd semantics. Downloads are cancelled with a warning; page permissions are denied by default.\r\n\r\n" +
                "Windows evidence for this face: the build + the parity suite + a CI-class real-host run (install / launch / uninstall on a GitHub-hosted Windows Server image). It has not run on a Windows 11 desktop.",
                "About — PelraNor Monocle", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Windows Forms and WebView2 both need a single-threaded apartment on the UI thread.
        /// </summary>
        [STAThread]
        public static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            var form = new MainForm();
            // The splash is tied to the main form's Shown event, so it appears only once the main
            // window is visible.
            form.Shown += (s, e) =>
            {
                try
                {
                    var splash = new SplashForm(form);
                    splash.Completed += (s2, e2) => form.OnSplashCompleted();
                    splash.Show();
                }
                catch
                {
                    // If the splash cannot be created, completion is signalled at once so the home
                    // page still loads.
                    form.OnSplashCompleted();
                }
            };
            Application.Run(form);
        }
    }
}

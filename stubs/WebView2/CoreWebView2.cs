// Stand-in for the WebView2 core object (Microsoft.Web.WebView2.Core), whose engine, the Edge
// runtime, does not exist on Linux. It loads pages over the network with HttpClient, runs no
// script, and raises the events the window handles. Navigations run asynchronously on the UI
// thread, so a handler may start another navigation while it handles NavigationStarting.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public sealed class CoreWebView2Environment
    {
        /// <summary>
        /// Both folders are ignored and no browser process starts, whereas WebView2 uses them to
        /// find the runtime and user data, and its CreateAsync fails when no runtime is installed.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null)
            => Task.FromResult(new CoreWebView2Environment());

        /// <summary>There is no Edge runtime here, so there is no version to report.</summary>
        public static string? GetAvailableBrowserVersionString() => null;
    }

    /// <summary>
    /// Every setting here starts false and nothing reads it, whereas in WebView2 most of these
    /// (script, dev tools, zoom, accelerator keys, the built-in error page) start true and change
    /// the engine's behaviour.
    /// </summary>
    public sealed class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; }
        public bool AreBrowserAcceleratorKeysEnabled { get; set; }
        public bool IsZoomControlEnabled { get; set; }
        public bool IsPinchZoomEnabled { get; set; }
        public bool AreHostObjectsAllowed { get; set; }
        public bool IsWebMessageEnabled { get; set; }
        public bool IsScriptEnabled { get; set; }
        public bool IsBuiltInErrorPageEnabled { get; set; }
    }

    public enum CoreWebView2WebErrorStatus
    {
        Unknown,
        CertificateIsInvalid,
        Timeout,
        ConnectionReset,
        CannotConnect,
        HostNameNotResolved,
        OperationCanceled,
        RedirectFailed,
    }

    public enum CoreWebView2PermissionKind { UnknownPermission, Microphone, Camera, Geolocation, Notifications }

    public enum CoreWebView2PermissionState { Default, Allow, Deny }

    public sealed class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri, bool isRedirected, ulong navigationId) { Uri = uri; IsRedirected = isRedirected; NavigationId = navigationId; }
        public string Uri { get; }
        public ulong NavigationId { get; }
        public bool IsRedirected { get; }
        public bool Cancel { get; set; }
    }

    public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess, CoreWebView2WebErrorStatus status, ulong navigationId) { IsSuccess = isSuccess; WebErrorStatus = status; NavigationId = navigationId; }
        public bool IsSuccess { get; }
        public ulong NavigationId { get; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; }
    }

    public sealed class CoreWebView2SourceChangedEventArgs : EventArgs { }

    /// <summary>Raised by page script, which this stand-in does not run.</summary>
    public sealed class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        public CoreWebView2PermissionKind PermissionKind { get; set; }
        public CoreWebView2PermissionState State { get; set; }
        public bool Handled { get; set; }
    }

    /// <summary>Raised by page script, which this stand-in does not run.</summary>
    public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; set; } = "";
        public bool Handled { get; set; }
    }

    public sealed class CoreWebView2DownloadOperation
    {
        internal CoreWebView2DownloadOperation(string uri) { Uri = uri; }
        public string Uri { get; }
    }

    public sealed class CoreWebView2DownloadStartingEventArgs : EventArgs
    {
        internal CoreWebView2DownloadStartingEventArgs(CoreWebView2DownloadOperation operation) { DownloadOperation = operation; }
        public CoreWebView2DownloadOperation DownloadOperation { get; }
        public bool Cancel { get; set; }
    }

    public sealed class CoreWebView2
    {
        private static readonly HttpClient Http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })
        {
            Timeout = TimeSpan.FromSeconds(30),
        };

        private readonly Action<string> _show;
        private readonly SynchronizationContext _ui;
        private readonly List<string> _history = new List<string>();
        private int _index = -1;
        private int _generation;
        private ulong _loading;
        private string _markup = "";

        internal CoreWebView2(Action<string> show, SynchronizationContext ui)
        {
            _show = show;
            _ui = ui;
        }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public string DocumentTitle { get; private set; } = "";
        public string Source => _index >= 0 ? _history[_index] : "";
        public bool CanGoBack => _index > 0;
        public bool CanGoForward => _index < _history.Count - 1;

        public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
        public event EventHandler<CoreWebView2SourceChangedEventArgs>? SourceChanged;
        public event EventHandler<object>? DocumentTitleChanged;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs>? DownloadStarting;
#pragma warning disable CS0067 // raised by page script, which this stand-in does not run
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs>? PermissionRequested;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
#pragma warning restore CS0067

        public void Navigate(string uri) => Start(uri, null);

        /// <summary>
        /// No size limit is checked, while WebView2 rejects HTML content larger than 2 MB.
        /// </summary>
        public void NavigateToString(string html)
            => Start("data:text/html;charset=utf-8;base64," + Convert.ToBase64String(Encoding.UTF8.GetBytes(html)), null);

        public void Reload() { if (_index >= 0) Start(Source, _index); }

        public void GoBack() { if (CanGoBack) Start(_history[_index - 1], _index - 1); }

        public void GoForward() { if (CanGoForward) Start(_history[_index + 1], _index + 1); }

        /// <summary>No script engine: answers with the current document's markup, JSON-encoded.</summary>
        public Task<string> ExecuteScriptAsync(string script) => Task.FromResult(JsonSerializer.Serialize(_markup));

        private void Start(string uri, int? historyIndex) => _ui.Post(_ => Run(uri, historyIndex), null);

        private async void Run(string uri, int? historyIndex)
        {
            var generation = ++_generation;
            var id = (ulong)generation;
            var starting = new CoreWebView2NavigationStartingEventArgs(uri, false, id);
            NavigationStarting?.Invoke(this, starting);
            // An older navigation still loading is superseded and ends as aborted, after this start.
            if (_loading != 0 && _loading < id)
            {
                var aborted = _loading;
                _loading = 0;
                NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(false, CoreWebView2WebErrorStatus.OperationCanceled, aborted));
            }
            if (starting.Cancel || generation != _generation) return;
            _loading = id;
            var current = uri;
            string markup;
            try
            {
                if (uri.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
                {
                    markup = DataUriContent(uri);
                }
                else
                {
                    for (var hops = 0; ; hops++)
                    {
                        using var response = await Http.GetAsync(current, HttpCompletionOption.ResponseHeadersRead);
                        if (generation != _generation) return;
                        var location = response.Headers.Location;
                        if ((int)response.StatusCode / 100 == 3 && location != null)
                        {
                            if (hops == 20) { Fail(current, historyIndex, CoreWebView2WebErrorStatus.RedirectFailed); return; }
                            current = new Uri(new Uri(current), location).ToString();
                            var hop = new CoreWebView2NavigationStartingEventArgs(current, true, id);
                            NavigationStarting?.Invoke(this, hop);
                            if (hop.Cancel || generation != _generation) return;
                            continue;
                        }
                        if (string.Equals(response.Content.Headers.ContentDisposition?.DispositionType, "attachment", StringComparison.OrdinalIgnoreCase))
                        {
                            // This stand-in saves no downloads: the navigation ends there either way.
                            DownloadStarting?.Invoke(this, new CoreWebView2DownloadStartingEventArgs(new CoreWebView2DownloadOperation(current)));
                            _loading = 0;
                            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(false, CoreWebView2WebErrorStatus.OperationCanceled, id));
                            return;
                        }
                        if (!response.IsSuccessStatusCode)
                        {
                            // A non-success HTTP status shows this stub's own error text in place
                            // of the body the server sent, which WebView2 renders as the page.
                            Fail(current, historyIndex, CoreWebView2WebErrorStatus.Unknown, "HTTP " + (int)response.StatusCode + " " + response.ReasonPhrase);
                            return;
                        }
                        markup = await response.Content.ReadAsStringAsync();
                        if (generation != _generation) return;
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                if (generation == _generation) Fail(current, historyIndex, StatusOf(e), e.GetBaseException().Message);
                return;
            }
            Commit(current, markup, historyIndex, PlainText(markup), null);
        }

        /// <summary>Enters the document in the history and shows it; a failure carries its status.</summary>
        private void Commit(string uri, string markup, int? historyIndex, string text, CoreWebView2WebErrorStatus? failure)
        {
            if (historyIndex.HasValue)
            {
                _index = historyIndex.Value;
                _history[_index] = uri;
            }
            else
            {
                _history.RemoveRange(_index + 1, _history.Count - _index - 1);
                _history.Add(uri);
                _index++;
            }
            _markup = markup;
            SourceChanged?.Invoke(this, new CoreWebView2SourceChangedEventArgs());
            var title = Regex.Match(markup, @"<title[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            DocumentTitle = title.Success ? WebUtility.HtmlDecode(title.Groups[1].Value).Trim() : "";
            DocumentTitleChanged?.Invoke(this, new object());
            _show(text);
            _loading = 0;
            // Only the current navigation commits, so its id is the current generation.
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(failure == null, failure ?? CoreWebView2WebErrorStatus.Unknown, (ulong)_generation));
        }

        /// <summary>Shows the error page for the failed address, as the built-in error page does.</summary>
        private void Fail(string uri, int? historyIndex, CoreWebView2WebErrorStatus status, string detail = "")
            => Commit(uri, "", historyIndex, "This page could not be loaded (" + status + ").\r\n\r\n" + uri + "\r\n" + detail, status);

        private static CoreWebView2WebErrorStatus StatusOf(Exception error)
        {
            for (Exception? e = error; e != null; e = e.InnerException)
            {
                switch (e)
                {
                    case TaskCanceledException _:
                        return CoreWebView2WebErrorStatus.Timeout;
                    case AuthenticationException _:
                        return CoreWebView2WebErrorStatus.CertificateIsInvalid;
                    case WebException web when web.Status == WebExceptionStatus.NameResolutionFailure:
                        return CoreWebView2WebErrorStatus.HostNameNotResolved;
                    case WebException web when web.Status == WebExceptionStatus.ConnectFailure:
                        return CoreWebView2WebErrorStatus.CannotConnect;
                    case WebException web when web.Status == WebExceptionStatus.TrustFailure || web.Status == WebExceptionStatus.SecureChannelFailure:
                        return CoreWebView2WebErrorStatus.CertificateIsInvalid;
                    case WebException web when web.Status == WebExceptionStatus.Timeout:
                        return CoreWebView2WebErrorStatus.Timeout;
                    case SocketException socket when socket.SocketErrorCode == SocketError.HostNotFound || socket.SocketErrorCode == SocketError.TryAgain || socket.SocketErrorCode == SocketError.NoData:
                        return CoreWebView2WebErrorStatus.HostNameNotResolved;
                    case SocketException socket when socket.SocketErrorCode == SocketError.TimedOut:
                        return CoreWebView2WebErrorStatus.Timeout;
                    case SocketException socket when socket.SocketErrorCode == SocketError.ConnectionReset:
                        return CoreWebView2WebErrorStatus.ConnectionReset;
                    case SocketException _:
                        return CoreWebView2WebErrorStatus.CannotConnect;
                }
            }
            return CoreWebView2WebErrorStatus.Unknown;
        }

        /// <summary>The body of a data: URI, base64 or percent-encoded.</summary>
        private static string DataUriContent(string uri)
        {
            var comma = uri.IndexOf(',');
            var header = comma < 0 ? uri : uri.Substring(0, comma);
            var body = comma < 0 ? "" : uri.Substring(comma + 1);
            return header.EndsWith(";base64", StringComparison.OrdinalIgnoreCase)
                ? Encoding.UTF8.GetString(Convert.FromBase64String(body))
                : Uri.UnescapeDataString(body);
        }

        /// <summary>The document's text, for the read-only view.</summary>
        private static string PlainText(string markup)
        {
            var text = Regex.Replace(markup, @"<(head|script|style)\b.*?</\1\s*>", "", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            text = Regex.Replace(text, @"<(br|/p|/h\d|/div|/li|/tr|/title)\b[^>]*>", "\n", RegexOptions.IgnoreCase);
            text = WebUtility.HtmlDecode(Regex.Replace(text, "<[^>]*>", ""));
            return Regex.Replace(text.Trim(), @"\s*\n\s*", "\r\n\r\n");
        }
    }
}

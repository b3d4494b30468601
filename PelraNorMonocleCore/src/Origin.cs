using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace PelraNor.Monocle.Core;

/// <summary>
/// Canonical, per-origin extraction of an absolute URL string.
/// </summary>
public static class Origin
{
    /// <summary>
    /// WHATWG URL-parser input preprocessing: TAB / LF / CR noise stripped
    /// before parsing, and <c>\</c> normalised to <c>/</c> for special
    /// schemes (http, https, ws, wss, ftp, file).
    /// </summary>
    public static string WhatwgNormalized(string urlString)
    {
        var stripped = urlString
            .Replace("\t", "")
            .Replace("\n", "")
            .Replace("\r", "");

        var colon = stripped.IndexOf(':');
        if (colon > 0)
        {
            // Only a colon after at least one character is taken as ending a scheme.
            var scheme = stripped[..colon].ToLowerInvariant();
            if (WhatwgSpecialSchemes.Contains(scheme))
            {
                // Replaces every backslash in the whole string, not just in the authority.
                stripped = stripped.Replace("\\", "/");
            }
        }
        return stripped;
    }

    /// <summary>
    /// Parses a URL into (scheme, host, port) components.
    /// </summary>
    private static void ParseUrl(string url, out string? scheme, out string? host, out int? port)
    {
        scheme = null;
        host = null;
        port = null;

        var match = UrlRe.Match(url);
        if (!match.Success)
        {
            return;
        }

        scheme = match.Groups[1].Value.ToLowerInvariant();
        var authority = match.Groups[2].Value;

        // Strip userinfo
        var atIdx = authority.LastIndexOf('@');
        if (atIdx >= 0)
        {
            authority = authority[(atIdx + 1)..];
        }

        // Extract host[:port] — handle IPv6 literal brackets
        if (authority.StartsWith("["))
        {
            var closeBracket = authority.IndexOf(']');
            if (closeBracket >= 0)
            {
                host = authority[1..closeBracket];
                var afterBracket = authority[(closeBracket + 1)..];
                if (afterBracket.StartsWith(":") && int.TryParse(afterBracket[1..], out var p))
                {
                    port = p;
                }
            }
            else
            {
                host = authority;
            }
        }
        else
        {
            // A trailing non-numeric segment after ':' is kept as part of the host.
            var colonIdx = authority.LastIndexOf(':');
            if (colonIdx >= 0 && int.TryParse(authority[(colonIdx + 1)..], out var p))
            {
                host = authority[..colonIdx];
                port = p;
            }
            else
            {
                host = authority;
            }
        }

        if (host is not null)
        {
            host = host.ToLowerInvariant();
        }
        if (host is not null && host.Length == 0)
        {
            host = null;
        }
    }

    /// <summary>Addresses a Grant may admit — http(s) scheme AND a host.</summary>
    public static bool IsGrantableScope(string urlString)
    {
        ParseUrl(WhatwgNormalized(urlString), out var scheme, out var host, out _);
        return (scheme == "http" || scheme == "https") && host is not null;
    }

    /// <summary>
    /// Default Monocle policy:
    /// grant, vault, journal and copy against WHATWG origin string
    /// (scheme://host[:port]).
    /// </summary>
    public static string Of(string urlString)
    {
        ParseUrl(WhatwgNormalized(urlString), out var scheme, out var host, out var port);
        if (host is null)
        {
            // Without a host the lowercased input comes back, not an origin, so opaque or
            // unparsable URLs still compare.
            return urlString.ToLowerInvariant();
        }
        // No scheme cannot occur after a successful match, so this default is never used.
        scheme ??= "https";
        if (port is not null)
        {
            if (!DefaultPorts.TryGetValue(scheme, out var defaultPort) || defaultPort != port.Value)
            {
                return scheme + "://" + host + ":" + port.Value;
            }
        }
        return scheme + "://" + host;
    }

    private static readonly HashSet<string> WhatwgSpecialSchemes = new(StringComparer.Ordinal)
    {
        "http", "https", "ws", "wss", "ftp", "file",
    };

    private static readonly Dictionary<string, int> DefaultPorts = new(StringComparer.Ordinal)
    {
        ["http"] = 80,
        ["ws"] = 80,
        ["https"] = 443,
        ["wss"] = 443,
        ["ftp"] = 21,
    };

    private static readonly Regex UrlRe = new(
        @"^([A-Za-z][A-Za-z0-9+.\-]*)://([^/?#]*)",
        RegexOptions.Compiled);
}

using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace PelraNor.Monocle.Core;

/// <summary>
/// The entitlement half of the VPN add-on.
///
/// VPN is an optional paid add-on. Only VPN tunnel establishment is
/// entitlement-gated; every other Monocle feature remains usable without
/// a licence, and licence calls go only to the customer-local License
/// Server.
/// </summary>
public static class VpnEntitlementConstants
{
    /// <summary>Monocle's product identity for the add-on.</summary>
    public const string ProductId = "monocle-vpn-addon";

    /// <summary>
    /// The single feature the entitlement gate guards.
    /// </summary>
    public const string PaidBoundaryFeature = "vpn_tunnel_establish";

    /// <summary>
    /// The local License Server's default URL, overridable per-client via
    /// <see cref="HttpVpnLicenceClient"/>'s constructor.
    /// </summary>
    public const string DefaultBaseUrl = "http://127.0.0.1:8799";

    /// <summary>Heartbeat cadence.</summary>
    public static readonly TimeSpan Heartbeat = TimeSpan.FromHours(4);

    /// <summary>Default offline grace.</summary>
    public static readonly TimeSpan OfflineGrace = TimeSpan.FromHours(72);

    /// <summary>State reported when the License Server could not be reached at all.</summary>
    public const string ServerUnreachable = "LICENSE_SERVER_UNREACHABLE";
}

/// <summary>Entitlement state names.</summary>
public static class VpnEntitlementState
{
    public const string NotEntitled = "VPN_NOT_ENTITLED";
    public const string Valid = "LICENSE_VALID";
    public const string Grace = "LICENSE_GRACE";
    public const string Revoked = "LICENSE_REVOKED";
    public const string SuspendedOffline = "LICENSE_SUSPENDED_OFFLINE";
    public const string DeviceNotEnrolled = "DEVICE_NOT_ENROLLED";
    public const string NotAPaidBoundary = "NOT_A_PAID_BOUNDARY";

    /// <summary>True if the entitlement gate opens for this state.</summary>
    public static bool Allows(string state) => state == Valid || state == Grace;

    public static string Remedy(string state) => state switch
    {
        NotEntitled =>
            "Subscribe to PelraNor Monocle VPN Add-on, then add the licence to Monocle.",
        Valid =>
            "VPN mode is available.",
        Grace =>
            "VPN mode continues inside the 72h offline window; reconnect so Monocle can check in before it closes.",
        Revoked =>
            "This subscription was revoked. Renew or contact support; VPN mode stays off until the licence is reinstated.",
        SuspendedOffline =>
            "Reconnect to the internet so Monocle can check in with the License Server, then try again.",
        DeviceNotEnrolled =>
            "Enrol this device for VPN mode from inside Monocle, then try again.",
        NotAPaidBoundary =>
            "This action is never licence-gated.",
        _ =>
            "Check the subscription state in Monocle, or contact support.",
    };
}

/// <summary>The evaluated verdict the entitlement gate acts on.</summary>
public sealed class VpnEntitlementDecision
{
    public string State { get; }
    public bool Allowed { get; }
    public string Detail { get; }

    public string Remedy => VpnEntitlementState.Remedy(State);

    public VpnEntitlementDecision(string state, bool allowed, string detail)
    {
        State = state;
        Allowed = allowed;
        Detail = detail;
    }
}

/// <summary>
/// The refusal raised at the VPN tunnel-establish gate — carries the
/// fail-closed state and its detail.
/// </summary>
public sealed class LicenceRefusal : Exception
{
    public string State { get; }
    public string Detail { get; }

    public LicenceRefusal(string state, string detail = "")
        : base(string.IsNullOrEmpty(detail) ? state : state + ": " + detail)
    {
        State = state;
        Detail = detail;
    }
}

/// <summary>The result of one licence call to the License Server.</summary>
public sealed class VpnLicenceReply
{
    public string State { get; }
    public string? ActivationToken { get; }
    public string? LicenseId { get; }

    public VpnLicenceReply(string state, string? activationToken = null, string? licenseId = null)
    {
        State = state;
        ActivationToken = activationToken;
        LicenseId = licenseId;
    }
}

/// <summary>
/// Plain HTTP/JSON client to the customer-local License Server's
/// activate/checkin/deactivate surface. Fails closed: any failure, or a
/// reply without a state, collapses to
/// <see cref="VpnEntitlementConstants.ServerUnreachable"/>, never an
/// "entitled" reply.
/// </summary>
public sealed class HttpVpnLicenceClient : IVpnLicenceClient
{
    /// <summary>
    /// One shared client for the process avoids socket exhaustion; requests time out after 10
    /// seconds.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    private readonly string _baseUrl;

    public HttpVpnLicenceClient(string baseUrl = VpnEntitlementConstants.DefaultBaseUrl)
    {
        _baseUrl = (baseUrl ?? VpnEntitlementConstants.DefaultBaseUrl).TrimEnd('/');
    }

    private VpnLicenceReply Post(string path, System.Collections.Generic.Dictionary<string, string> obj)
    {
        try
        {
            var json = JsonSerializer.Serialize(obj);
            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            // Blocks synchronously; the status code is not checked, so an error reply with a state
            // field is still honoured.
            using var response = Http.PostAsync(_baseUrl + path, content).GetAwaiter().GetResult();
            var raw = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            using var document = JsonDocument.Parse(raw);
            var root = document.RootElement;
            // A non-string state throws from GetString and is caught below as unreachable.
            var state = root.TryGetProperty("state", out var stateEl) ? stateEl.GetString() : null;
            if (state is null)
            {
                return new VpnLicenceReply(VpnEntitlementConstants.ServerUnreachable);
            }
            var token = root.TryGetProperty("activation_token", out var tokenEl) ? tokenEl.GetString() : null;
            var licenseId = root.TryGetProperty("license_id", out var licenseEl) ? licenseEl.GetString() : null;
            return new VpnLicenceReply(state, token, licenseId);
        }
        catch
        {
            // Fail closed: a transport or parse failure is never a product state.
            return new VpnLicenceReply(VpnEntitlementConstants.ServerUnreachable);
        }
    }

    public VpnLicenceReply Activate(string artefact, string installId, string installLabel)
        => Post("/activate", new()
        {
            ["artefact"] = artefact,
            ["install_id"] = installId,
            ["install_label"] = installLabel,
        });

    public VpnLicenceReply Checkin(string activationToken, string artefactHash)
        => Post("/checkin", new()
        {
            ["activation_token"] = activationToken,
            ["artefact_hash"] = artefactHash,
        });

    public VpnLicenceReply Deactivate(string activationToken, string artefactHash)
        => Post("/deactivate", new()
        {
            ["activation_token"] = activationToken,
            ["artefact_hash"] = artefactHash,
        });
}

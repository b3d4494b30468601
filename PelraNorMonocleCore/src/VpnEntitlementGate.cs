using System.Buffers.Binary;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace PelraNor.Monocle.Core;

/// <summary>
/// The licence gate for VPN mode.
///
/// The tunnel/proxy itself is a SEPARATE deployment (this slice ships no live
/// tunnel egress); this type supplies only the licence gate the front door
/// calls before the behaviour runs.
/// </summary>
public sealed class VpnEntitlementGate
{
    private readonly string? _statePath;
    private readonly IVpnLicenceClient _client;
    private readonly IMonocleClock _clock;

    private VpnEntitlementDecision? _lastResult;
    private DateTimeOffset _lastAt;

    public VpnEntitlementGate(string? statePath, IVpnLicenceClient? client = null,
        IMonocleClock? clock = null, string? baseUrl = null)
    {
        _statePath = statePath;
        _client = client ?? new HttpVpnLicenceClient(baseUrl ?? "http://127.0.0.1:8799");
        _clock = clock ?? new SystemClock();
    }

    /// <summary>The registry's artefact hash for a signed artefact: the sha-256
    /// of the artefact's decoded base64url payload.</summary>
    public static string ArtefactHash(string artefact)
    {
        // Only the part before the first '.' is hashed; a null artefact hashes the same as an
        // empty one.
        var payloadB64 = (artefact ?? "").Split('.', 2)[0];
        // Base64url uses '-' and '_' where standard base64 uses '+' and '/', and drops padding, so
        // both are restored before decoding.
        var normalized = payloadB64.Replace('-', '+').Replace('_', '/');
        while (normalized.Length % 4 != 0) normalized += "=";
        byte[] payload;
        try { payload = Convert.FromBase64String(normalized); }
        catch { payload = Encoding.UTF8.GetBytes(payloadB64); }
        using var sha = SHA256.Create();
        return Sha256.Hex(sha.ComputeHash(payload));
    }

    private sealed class StateFile
    {
        public string? Artefact;
        public string? InstallId;
        public string? InstallLabel;
        public string? ActivationToken;
        public string? LicenseId;
        public string? ArtefactHashValue;
        public double? LastSuccessAt;
        public string? LastState;
        public bool? DeviceEnrolled;
    }

    private StateFile? ReadState()
    {
        try
        {
            // A missing path or file reads as "no licence configured"; unreadable or malformed
            // JSON does the same through the catch below.
            if (_statePath == null || !File.Exists(_statePath)) return null;
            using var doc = JsonDocument.Parse(File.ReadAllText(_statePath));
            var root = doc.RootElement;
            // A key that is present but not a JSON string reads as null rather than failing the
            // whole file.
            string? Get(string k) => root.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
            var st = new StateFile
            {
                Artefact = Get("artefact"),
                InstallId = Get("install_id"),
                InstallLabel = Get("install_label"),
                ActivationToken = Get("activation_token"),
                LicenseId = Get("license_id"),
                ArtefactHashValue = Get("artefact_hash"),
                LastState = Get("last_state"),
            };
            if (root.TryGetProperty("last_success_at", out var lsa) && lsa.ValueKind == JsonValueKind.Number)
                st.LastSuccessAt = lsa.GetDouble();
            if (root.TryGetProperty("device_enrolled", out var de) && (de.ValueKind == JsonValueKind.True || de.ValueKind == JsonValueKind.False))
                st.DeviceEnrolled = de.GetBoolean();
            // A state file without an artefact counts as no state at all, so enrolment and
            // activation both need one.
            return string.IsNullOrEmpty(st.Artefact) ? null : st;
        }
        catch
        {
            return null;
        }
    }

    private void SaveState(StateFile st)
    {
        // With no state path nothing is persisted, and each call starts again from ReadState
        // returning null.
        if (_statePath == null) return;
        var d = new Dictionary<string, object?>
        {
            ["artefact"] = st.Artefact,
        };
        // Null fields are left out, so ReadState gives them back as null, not as a stored JSON
        // null.
        if (st.InstallId != null) d["install_id"] = st.InstallId;
        if (st.InstallLabel != null) d["install_label"] = st.InstallLabel;
        if (st.ActivationToken != null) d["activation_token"] = st.ActivationToken;
        if (st.LicenseId != null) d["license_id"] = st.LicenseId;
        if (st.ArtefactHashValue != null) d["artefact_hash"] = st.ArtefactHashValue;
        if (st.LastSuccessAt != null) d["last_success_at"] = st.LastSuccessAt;
        if (st.LastState != null) d["last_state"] = st.LastState;
        if (st.DeviceEnrolled != null) d["device_enrolled"] = st.DeviceEnrolled;
        // The state is written to a side file and then moved over the real one, so a crash while
        // writing leaves the old file whole.
        var tmp = _statePath + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(d));
        try
        {
            // Owner-only permissions; this throws on platforms without Unix file modes, where the
            // file keeps its default permissions.
            File.SetUnixFileMode(tmp, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
        catch
        {
        }

        // The existing file is deleted first because File.Move without overwrite fails when the
        // target exists.
        if (File.Exists(_statePath)) File.Delete(_statePath);
        File.Move(tmp, _statePath);
        try
        {
            File.SetUnixFileMode(_statePath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
        catch
        {
        }
    }

    private VpnEntitlementDecision GraceResult(StateFile st)
    {
        var now = _clock.Now().ToUnixTimeSeconds();
        // LastSuccessAt is Unix seconds; a last success at 1000 allows grace until 1000 + 259200
        // (72h) inclusive, and null means activation never succeeded.
        if (st.LastSuccessAt != null && now - st.LastSuccessAt.Value <= VpnEntitlementConstants.OfflineGrace.TotalSeconds)
            return new VpnEntitlementDecision("LICENSE_GRACE", true,
                "License Server unreachable; inside the 72h offline window from the last successful check-in");
        return new VpnEntitlementDecision("LICENSE_SUSPENDED_OFFLINE", false,
            "License Server unreachable and the 72h offline window from the last successful check-in has closed (or no activation has ever succeeded)");
    }

    /// <summary>
    /// The caching front door: an allowed result is reused until
    /// <see cref="VpnEntitlementConstants.Heartbeat"/> elapses; a refusal is
    /// re-checked on every call so a recovery is seen immediately. Pass
    /// <c>force = true</c> to skip any cached result.
    /// </summary>
    public VpnEntitlementDecision Check(bool force = false)
    {
        // Only an allowed result is cached; a refusal never is, so every call after one goes live
        // and sees a recovery at once.
        if (!force && _lastResult != null && _lastResult.Allowed &&
            _clock.Now() - _lastAt < VpnEntitlementConstants.Heartbeat)
            return new VpnEntitlementDecision(_lastResult.State, true,
                "heartbeat window: reusing the last successful check-in");
        var res = CheckLive();
        // Storing null after a refusal also drops any earlier allowed result, so a revoke is not
        // hidden by the cache.
        _lastResult = res.Allowed ? res : null;
        _lastAt = _clock.Now();
        return res;
    }

    private VpnEntitlementDecision CheckLive()
    {
        var st = ReadState();
        if (st == null)
            return new VpnEntitlementDecision("VPN_NOT_ENTITLED", false,
                "no licence artefact configured for the VPN add-on; the gate never invents a licence");
        // Enrolment is checked before any server call, so an unenrolled device never activates or
        // checks in.
        if (st.DeviceEnrolled != true)
            return new VpnEntitlementDecision("DEVICE_NOT_ENROLLED", false, "this device is not enrolled for VPN mode");

        if (st.ActivationToken == null)
        {
            // A new install id is kept only if activation succeeds; an unreachable or refused
            // attempt retries next time with another id unless one was stored.
            var iid = st.InstallId ?? Guid.NewGuid().ToString();
            var reply = _client.Activate(st.Artefact!, iid, st.InstallLabel ?? "pelranor-monocle-vpn-addon");
            // When activation never succeeded, LastSuccessAt is null and grace resolves to
            // LICENSE_SUSPENDED_OFFLINE.
            if (reply.State == "LICENSE_SERVER_UNREACHABLE") return GraceResult(st);
            if (VpnEntitlementState.Allows(reply.State))
            {
                st.InstallId = iid;
                st.ActivationToken = reply.ActivationToken;
                // The licence id from an earlier reply is kept when the server sends none.
                st.LicenseId = reply.LicenseId ?? st.LicenseId;
                // The hash is worked out once at activation and stored, so later check-ins and
                // deactivation reuse it.
                st.ArtefactHashValue = ArtefactHash(st.Artefact!);
                st.LastSuccessAt = _clock.Now().ToUnixTimeSeconds();
                st.LastState = reply.State;
                SaveState(st);
                return new VpnEntitlementDecision(reply.State, true,
                    "activated with the License Server for feature vpn_tunnel_establish");
            }
            // A refused activation still writes LastState but leaves the token null, so the next
            // check tries activation again.
            st.LastState = reply.State;
            SaveState(st);
            return new VpnEntitlementDecision(reply.State, false, "activation refused by the License Server");
        }

        // Older state without a stored hash falls back to hashing the artefact each time.
        var cred = _client.Checkin(st.ActivationToken, st.ArtefactHashValue ?? ArtefactHash(st.Artefact!));
        if (cred.State == "LICENSE_SERVER_UNREACHABLE") return GraceResult(st);
        if (VpnEntitlementState.Allows(cred.State))
        {
            st.LastSuccessAt = _clock.Now().ToUnixTimeSeconds();
            st.LastState = cred.State;
            SaveState(st);
            return new VpnEntitlementDecision(cred.State, true, "check-in with the License Server");
        }
        st.LastState = cred.State;
        SaveState(st);
        return new VpnEntitlementDecision(cred.State, false, "check-in refused by the License Server");
    }

    /// <summary>
    /// The fail-closed floor: no licence, no behaviour. Raises
    /// <see cref="LicenceRefusal"/> when the gate refuses. Returns the
    /// allowed <see cref="VpnEntitlementDecision"/> when it does not.
    /// </summary>
    public VpnEntitlementDecision Require(string feature = "vpn_tunnel_establish")
    {
        // Only vpn_tunnel_establish is gated; any other feature name is allowed without checking
        // the server.
        if (feature != "vpn_tunnel_establish")
            return new VpnEntitlementDecision("NOT_A_PAID_BOUNDARY", true,
                $"{feature} is not this add-on's paid boundary and is never licence-gated");
        var res = Check();
        if (!res.Allowed) throw new LicenceRefusal(res.State, res.Detail);
        return res;
    }

    /// <summary>
    /// Stand-in for the tunnel establish: passes the licence gate and hands
    /// back a stub session id without starting a real tunnel.
    /// </summary>
    public string EstablishTunnelStub()
    {
        Require("vpn_tunnel_establish");
        return "vpn-stub-" + Guid.NewGuid().ToString();
    }

    /// <summary>
    /// Marks this device enrolled for VPN mode after a successful
    /// operator/admin enrolment.
    ///
    /// Returns true when an artefact is configured to enrol against, false
    /// when none is: there is nothing to enrol without a configured artefact
    /// the way there is nothing to activate.
    /// </summary>
    public bool EnrolDevice()
    {
        var st = ReadState();
        if (st == null) return false;
        st.DeviceEnrolled = true;
        SaveState(st);
        return true;
    }

    /// <summary>
    /// Deactivates this device's LICENSE binding: a support/quota-reset flow,
    /// never a way to mint entitlement.
    /// </summary>
    public VpnLicenceReply Deactivate()
    {
        var st = ReadState();
        if (st == null) return new VpnLicenceReply("LICENSE_NOT_CONFIGURED", null, null);
        if (st.ActivationToken == null) return new VpnLicenceReply("LICENSE_NOT_ACTIVATED", null, null);
        var reply = _client.Deactivate(st.ActivationToken, st.ArtefactHashValue ?? ArtefactHash(st.Artefact!));
        // Local state is changed only when the server confirms; any other reply keeps the token so
        // a later deactivation can try again.
        if (reply.State == "LICENSE_DEACTIVATED")
        {
            st.ActivationToken = null;
            st.LastState = reply.State;
            SaveState(st);
            // The cached allow is cleared so the next Check goes live and moves into activation.
            _lastResult = null;
        }
        return reply;
    }

    /// <summary>Panel refresh hook: fold the gate's current decision into a
    /// (state, remedy, allowed, detail) tuple the thin shell renders verbatim.
    /// Pure presentation mapping; the surface only paints it.</summary>
    public (string state, string remedy, bool allowed, string detail) PanelPresentation()
    {
        // This goes through the cache, so a panel refresh inside the heartbeat window makes no
        // server call.
        var d = Check();
        return (d.State, d.Remedy, d.Allowed, d.Detail);
    }
}

/// <summary>
/// The add-on's VPN panel model. <see cref="State"/> and <see cref="Remedy"/>
/// come straight from the gate's presentation mapping; <see cref="Refresh"/>
/// calls the gate's <see cref="VpnEntitlementGate.PanelPresentation"/> hook.
///
/// <see cref="SetTunnelOn"/> is the one place that talks to the gate's
/// establish stub, and only updates its own in-memory state on the result;
/// it never starts a real tunnel.
/// </summary>
public sealed class VpnPanelModel
{
    private readonly VpnEntitlementGate _gate;

    public VpnPanelModel(VpnEntitlementGate gate)
    {
        _gate = gate;
        // The constructor calls the gate, so building the panel can contact the licence server and
        // write the state file.
        Refresh();
    }

    public string State { get; private set; } = null!;
    public string Remedy { get; private set; } = null!;
    public string Detail { get; private set; } = null!;
    public bool TunnelOn { get; private set; }
    public string? SessionId { get; private set; }

    public void Refresh()
    {
        var (state, remedy, allowed, detail) = _gate.PanelPresentation();
        State = state;
        Remedy = remedy;
        Detail = detail;
        // A freshly-refused gate cannot keep an establish toggle on.
        if (!allowed) TunnelOn = false;
    }

    public bool SetTunnelOn(bool on)
    {
        if (!on)
        {
            TunnelOn = false;
            SessionId = null;
            return false;
        }
        try
        {
            // TunnelOn and SessionId change only after the gate allows; a LicenceRefusal leaves
            // both off.
            SessionId = _gate.EstablishTunnelStub();
            TunnelOn = true;
            // Refresh after a success updates State and Remedy; it turns TunnelOn off only when
            // the gate refuses at that moment.
            Refresh();
            return true;
        }
        catch (LicenceRefusal r)
        {
            TunnelOn = false;
            SessionId = null;
            State = r.State;
            // The remedy is looked up from the refusal state because the gate's presentation
            // mapping is not called on this path.
            Remedy = VpnEntitlementState.Remedy(r.State);
            Detail = r.Detail;
            return false;
        }
    }
}

/*
 * Tests VpnEntitlementGate against two licence clients. RefusingClient is an in-process fake that
 * counts calls. HttpVpnLicenceClient is pointed at a local HttpListener that answers every request
 * with status 403. The gate keeps its artefact, enrolment and last state in vpn-state.json under a
 * per-test temporary directory, and Gate seeds that file when given JSON. The tests check which
 * states are reached without a server call, what a refusal saves, and how the HTTP client maps
 * missing servers and replies without a state.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using PelraNor.Monocle.Core;
using Xunit;

namespace PelraNor.Monocle.Core.Tests;

/// <summary>The refusal side of the VPN add-on's licence gate; nothing here answers a granting state.</summary>
public class VpnTests : IDisposable
{
    /// <summary>
    /// Passed through as the licence artefact; no test reads its contents.
    /// </summary>
    private const string Artefact = "eyJsaWNlbnNlIjoidGVzdCJ9.c2ln";
    private readonly string _dir = Directory.CreateTempSubdirectory("monocle-vpn-").FullName;
    private readonly RefusingClient _client = new();

    public void Dispose() => Directory.Delete(_dir, true);

    private string StatePath => Path.Combine(_dir, "vpn-state.json");

    /// <summary>
    /// Writes the given JSON as the state file before building the gate. Without it no state file
    /// exists.
    /// </summary>
    private VpnEntitlementGate Gate(string? artefactJson = null)
    {
        if (artefactJson != null) File.WriteAllText(StatePath, artefactJson);
        return new VpnEntitlementGate(StatePath, _client);
    }

    /// <summary>A licence server of the test's own that refuses with the given reply body.</summary>
    private sealed class RefusingListener : IDisposable
    {
        private readonly HttpListener _listener = new();
        public string Url { get; }
        public List<string> Paths { get; } = new();

        public RefusingListener(string body)
        {
            Url = $"http://127.0.0.1:{FreePort()}";
            _listener.Prefixes.Add(Url + "/");
            _listener.Start();
            // The background accept loop runs until Dispose closes the listener. It records each
            // request path and replies with status 403 and the fixed body.
            Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    var context = await _listener.GetContextAsync();
                    Paths.Add(context.Request.Url!.AbsolutePath);
                    var bytes = Encoding.UTF8.GetBytes(body);
                    context.Response.StatusCode = 403;
                    context.Response.OutputStream.Write(bytes);
                    context.Response.Close();
                }
            });
        }

        public void Dispose() => _listener.Close();
    }

    private sealed class RefusingClient : IVpnLicenceClient
    {
        /// <summary>
        /// Activate replies with this settable state, NotEntitled by default. Checkin and
        /// Deactivate always reply Revoked.
        /// </summary>
        public string ActivateState = VpnEntitlementState.NotEntitled;
        public int Calls;
        public VpnLicenceReply Activate(string artefact, string installId, string installLabel) { Calls++; return new VpnLicenceReply(ActivateState); }
        public VpnLicenceReply Checkin(string activationToken, string artefactHash) { Calls++; return new VpnLicenceReply(VpnEntitlementState.Revoked); }
        public VpnLicenceReply Deactivate(string activationToken, string artefactHash) { Calls++; return new VpnLicenceReply(VpnEntitlementState.Revoked); }
    }

    private static int FreePort()
    {
        // Binding port 0 lets the OS pick a free loopback port, which is read and released so the
        // caller can bind it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    [Fact]
    public void TheTunnelStaysOffWhenTheLicenceServerRefuses()
    {
        using var server = new RefusingListener("{\"state\":\"VPN_NOT_ENTITLED\"}");
        File.WriteAllText(StatePath, "{\"artefact\":\"" + Artefact + "\"}");
        var gate = new VpnEntitlementGate(StatePath, new HttpVpnLicenceClient(server.Url));
        var panel = new VpnPanelModel(gate);
        // Before enrolment the panel shows DeviceNotEnrolled, even though an artefact is present.
        Assert.Equal(VpnEntitlementState.DeviceNotEnrolled, panel.State);

        Assert.True(gate.EnrolDevice());
        // Enrolling and then refreshing make two activate calls, as the recorded paths show.
        panel.Refresh();

        Assert.Equal(VpnEntitlementState.NotEntitled, panel.State);
        // Turning the tunnel on is refused: it stays off with no session, and the panel offers the
        // remedy for NotEntitled.
        Assert.False(panel.SetTunnelOn(true));
        Assert.False(panel.TunnelOn);
        Assert.Null(panel.SessionId);
        Assert.Equal(VpnEntitlementState.Remedy(VpnEntitlementState.NotEntitled), panel.Remedy);
        Assert.Equal(new[] { "/activate", "/activate" }, server.Paths);
    }

    [Fact]
    public void WithoutAnArtefactNothingIsEntitledOrEnrolled()
    {
        var gate = Gate();

        var decision = gate.Check();

        Assert.Equal(VpnEntitlementState.NotEntitled, decision.State);
        Assert.False(decision.Allowed);
        Assert.False(gate.EnrolDevice());
        Assert.False(File.Exists(StatePath));
        Assert.Equal(0, _client.Calls);
        // An empty artefact counts as none, even when device_enrolled is set.
        Assert.Equal(VpnEntitlementState.NotEntitled, Gate("{\"artefact\":\"\",\"device_enrolled\":true}").Check().State);
    }

    [Fact]
    public void AnUnenrolledDeviceIsRefusedWithoutAServerCall()
    {
        var gate = Gate("{\"artefact\":\"" + Artefact + "\",\"device_enrolled\":false}");

        // Require throws LicenceRefusal carrying the refused state, without calling the server.
        var refusal = Assert.Throws<LicenceRefusal>(() => gate.Require());

        Assert.Equal(VpnEntitlementState.DeviceNotEnrolled, refusal.State);
        Assert.Equal(0, _client.Calls);
    }

    [Fact]
    public void ARefusedActivationIsSavedWithoutATokenAndTriedAgain()
    {
        var gate = Gate("{\"artefact\":\"" + Artefact + "\"}");
        Assert.True(gate.EnrolDevice());

        // A refused activation stores no token, so each Check calls activate again, two calls in
        // all.
        var first = gate.Check();
        var second = gate.Check();

        Assert.Equal(VpnEntitlementState.NotEntitled, first.State);
        Assert.False(second.Allowed);
        Assert.Equal(2, _client.Calls);
        var saved = File.ReadAllText(StatePath);
        Assert.Contains("\"last_state\":\"VPN_NOT_ENTITLED\"", saved);
        Assert.Contains("\"device_enrolled\":true", saved);
        Assert.DoesNotContain("activation_token", saved);
        // Only the state and enrolment are saved. Without a success there is no token and no
        // success time.
        Assert.DoesNotContain("last_success_at", saved);
    }

    [Fact]
    public void AnUnreachableServerWithNoEarlierSuccessSuspends()
    {
        _client.ActivateState = VpnEntitlementConstants.ServerUnreachable;
        var gate = Gate("{\"artefact\":\"" + Artefact + "\",\"device_enrolled\":true}");

        var decision = gate.Check();

        // With no earlier success to fall back on, an unreachable server leaves the gate in
        // SuspendedOffline and refuses.
        Assert.Equal(VpnEntitlementState.SuspendedOffline, decision.State);
        Assert.False(decision.Allowed);
        // No install_id is saved when the server never answers.
        Assert.DoesNotContain("install_id", File.ReadAllText(StatePath));
    }

    [Fact]
    public void OnlyTheTunnelIsLicenceGated()
    {
        var gate = Gate();

        // A boundary other than the tunnel is allowed as NotAPaidBoundary, even with no artefact.
        var other = gate.Require("page_summary");

        Assert.True(other.Allowed);
        Assert.Equal(VpnEntitlementState.NotAPaidBoundary, other.State);
        // The tunnel stub is refused, again with no client call.
        Assert.Throws<LicenceRefusal>(() => gate.EstablishTunnelStub());
        Assert.Equal(0, _client.Calls);
    }

    [Fact]
    public void DeactivateNeedsALicenceAndAnActivation()
    {
        // With no artefact Deactivate reports LICENSE_NOT_CONFIGURED. With an artefact but no
        // activation it reports LICENSE_NOT_ACTIVATED. Neither reaches the client.
        Assert.Equal("LICENSE_NOT_CONFIGURED", Gate().Deactivate().State);
        Assert.Equal("LICENSE_NOT_ACTIVATED", Gate("{\"artefact\":\"" + Artefact + "\",\"device_enrolled\":true}").Deactivate().State);
        Assert.Equal(0, _client.Calls);
    }

    [Fact]
    public void TheHttpClientFailsClosed()
    {
        using var stateless = new RefusingListener("{\"activation_token\":\"t\"}");
        using var refusing = new RefusingListener("{\"state\":\"LICENSE_REVOKED\",\"license_id\":\"L-1\"}");

        // A freshly probed port has no listener, so the connection fails and maps to
        // ServerUnreachable.
        var noServer = new HttpVpnLicenceClient($"http://127.0.0.1:{FreePort()}").Activate(Artefact, "id", "label");
        // A reply without a state field is also treated as unreachable, and its token is not kept.
        var noState = new HttpVpnLicenceClient(stateless.Url).Checkin("t", "h");
        // A trailing slash on the base URL still gives the path /deactivate. The state and
        // license_id in the 403 body are read rather than discarded.
        var refused = new HttpVpnLicenceClient(refusing.Url + "/").Deactivate("t", "h");

        Assert.Equal(VpnEntitlementConstants.ServerUnreachable, noServer.State);
        Assert.Equal(VpnEntitlementConstants.ServerUnreachable, noState.State);
        Assert.Null(noState.ActivationToken);
        Assert.Equal(VpnEntitlementState.Revoked, refused.State);
        Assert.Equal("L-1", refused.LicenseId);
        Assert.Equal(new[] { "/deactivate" }, refusing.Paths);
    }
}

namespace PelraNor.Monocle.Core;

/// <summary>Wraps and unwraps the install key at rest.</summary>
public interface IInstallKeyProtector
{
    byte[] Protect(byte[] key);
    byte[] Unprotect(byte[] wrapped);
}

/// <summary>Loads the install key, creating it on first use.</summary>
public interface IInstallKeyStore
{
    byte[] LoadOrCreateInstallKey();
}

/// <summary>The clock the gate reads its time from.</summary>
public interface IMonocleClock
{
    /// <summary>
    /// Every grace and heartbeat calculation reads this, so a fixed clock makes both predictable.
    /// </summary>
    DateTimeOffset Now();
}

/// <summary>Symmetric cipher used for the vault.</summary>
public interface IVaultCipher
{
    string CipherIdentifier { get; }
    byte[] Encrypt(byte[] plaintext, byte[] key);
    byte[] Decrypt(byte[] ciphertext, byte[] key);
}

/// <summary>The licence server protocol the VPN gate talks to.</summary>
public interface IVpnLicenceClient
{
    VpnLicenceReply Activate(string artefact, string installId, string installLabel);
    /// <summary>
    /// artefactHash is the hex SHA-256 from VpnEntitlementGate.ArtefactHash.
    /// </summary>
    VpnLicenceReply Checkin(string activationToken, string artefactHash);
    /// <summary>
    /// The gate clears its token only when the reply state is LICENSE_DEACTIVATED.
    /// </summary>
    VpnLicenceReply Deactivate(string activationToken, string artefactHash);
}

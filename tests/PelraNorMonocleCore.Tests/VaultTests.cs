/*
 * Checks KeyGrantVault with its AesGcmVaultCipher, the install key file behind them and the keys
 * derived from that file. Vault operations journal receipts into a ReceiptStore on a fixed clock,
 * and the tests check that receipts carry labels but never stored values. Bytes from
 * SerializedAtRest are fed to fresh vaults or straight to the cipher. This checks round trips, key
 * changes and the error kind raised for each unreadable envelope.
 */
using System.Text;
using PelraNor.Monocle.Core;
using Xunit;

namespace PelraNor.Monocle.Core.Tests;

public class VaultTests : IDisposable
{
    private static readonly DateTimeOffset Now = new(2026, 12, 1, 10, 0, 0, TimeSpan.Zero);
    private readonly string _dir = Directory.CreateTempSubdirectory("monocle-vault-").FullName;
    private readonly ReceiptStore _store = new(new FixedClock(Now));
    private readonly AesGcmVaultCipher _cipher = new();
    /// <summary>
    /// A fixed 32-byte key made of the bytes 1 to 32, reused by every vault and cipher call in a
    /// test.
    /// </summary>
    private readonly byte[] _key = Enumerable.Range(1, 32).Select(i => (byte)i).ToArray();

    public void Dispose() => Directory.Delete(_dir, true);

    private KeyGrantVault VaultWithSecret()
    {
        var vault = new KeyGrantVault(_store, _cipher, _key);
        // The label is public and appears in receipts. The value can be read back only through
        // Get.
        vault.Put(new VaultEntry("card-1", "card", "Visa ending 42", "4111-1111-1111-1142", null));
        return vault;
    }

    [Fact]
    public void StoredValuesAreSealedAtRestAndNeverJournalled()
    {
        var vault = VaultWithSecret();
        Assert.Equal("4111-1111-1111-1142", vault.Get("card-1")!.Value);
        Assert.Null(vault.Get("missing"));

        var atRest = vault.SerializedAtRest();
        // A separate store and cipher instance can open the bytes, since they share only the key.
        var restored = new KeyGrantVault(new ReceiptStore(), new AesGcmVaultCipher(), _key);
        restored.RestoreFromAtRest(atRest);

        Assert.DoesNotContain("4111", Encoding.UTF8.GetString(atRest));
        Assert.Equal(vault.Entries, restored.Entries);
        // Put journals a store event and the successful Get a read event; the miss adds nothing.
        // The restored vault journals into its own store, not this one.
        Assert.Equal(new[] { "store", "read" }, _store.Receipts.Select(r => r.Detail["event"]));
        Assert.All(_store.Receipts, r => Assert.Equal("Visa ending 42", r.Detail["label"]));
        Assert.DoesNotContain("4111", _store.ExportData());
    }

    [Fact]
    public void UnreadableEnvelopesRaiseTheirKinds()
    {
        var sealedBytes = VaultWithSecret().SerializedAtRest();
        var wrongKey = new byte[32];
        var otherVersion = (byte[])sealedBytes.Clone();
        // The first byte is read as the envelope version; setting it to 2 makes the envelope
        // unsupported.
        otherVersion[0] = 2;

        var auth = Assert.Throws<VaultCipherException>(() => _cipher.Decrypt(sealedBytes, wrongKey));
        // 28 bytes is too short to be an envelope, so it is rejected as malformed.
        var shortEnvelope = Assert.Throws<VaultCipherException>(() => _cipher.Decrypt(new byte[28], _key));
        var version = Assert.Throws<VaultCipherException>(() => _cipher.Decrypt(otherVersion, _key));

        Assert.Equal(VaultCipherErrorKind.AuthenticationFailed, auth.Kind);
        Assert.Equal(VaultCipherErrorKind.MalformedEnvelope, shortEnvelope.Kind);
        Assert.Equal(VaultCipherErrorKind.UnsupportedVersion, version.Kind);
        Assert.Equal("unsupportedVersion(2)", version.Message);
    }

    [Fact]
    public void AdoptCipherReSealsUnderTheNewKeyAndJournalsTheMigration()
    {
        var vault = VaultWithSecret();
        var newKey = new byte[32];

        // Every entry is re-sealed under newKey, and one migration receipt names the old cipher
        // and the item count.
        vault.AdoptCipher(new AesGcmVaultCipher(), newKey);

        var atRest = vault.SerializedAtRest();
        var restored = new KeyGrantVault(new ReceiptStore(), _cipher, newKey);
        restored.RestoreFromAtRest(atRest);
        Assert.Equal(vault.Entries, restored.Entries);
        // The old key can no longer open the re-sealed bytes.
        Assert.Throws<VaultCipherException>(() => _cipher.Decrypt(atRest, _key));
        var migration = _store.Receipts[^1].Detail;
        Assert.Equal("cipher-migration", migration["event"]);
        Assert.Equal("aes-gcm", migration["from"]);
        Assert.Equal("1", migration["items"]);
    }

    [Fact]
    public void MigrateSerializedAtRestMovesBytesToTheNewKeyWithoutReceipts()
    {
        var vault = VaultWithSecret();
        var before = _store.Count;
        var newKey = new byte[16];

        // The static migration decrypts with the first cipher and key and re-encrypts with the
        // second. It takes no store and so adds no receipts. The 16-byte newKey round-trips here
        // too.
        var migrated = KeyGrantVault.MigrateSerializedAtRest(vault.SerializedAtRest(), _cipher, _key, _cipher, newKey);

        var restored = new KeyGrantVault(new ReceiptStore(), _cipher, newKey);
        restored.RestoreFromAtRest(migrated);
        Assert.Equal(vault.Entries, restored.Entries);
        Assert.Equal(before, _store.Count);
    }

    [Fact]
    public void RenewalPromptsComeAtOneAndSevenDays()
    {
        var vault = new KeyGrantVault(_store, _cipher, _key);
        // Expiries fall 12 hours, 36 hours and 8 days after Now, plus one already past. Only the
        // first two prompt: one within a day, one within seven days.
        foreach (var (id, hours) in new[] { ("soon", 12), ("week", 36), ("far", 24 * 8), ("gone", -1) })
            vault.Put(new VaultEntry(id, "pass", id, "v", TimeFormat.String(Now.AddHours(hours))));
        vault.Put(new VaultEntry("none", "pass", "none", "v", null));
        // Entries with no expiry or an unparseable one are skipped rather than prompted.
        vault.Put(new VaultEntry("bad", "pass", "bad", "v", "not a date"));

        var prompts = vault.RenewalPrompts(Now);

        Assert.Equal(new[] { "soon:oneDay", "week:sevenDay" }, prompts.Select(p => p.EntryID + ":" + p.Kind));
    }

    [Fact]
    public void InstallKeyIsCreatedOnceAndReloaded()
    {
        // The key sits in a subdirectory that does not exist yet, so the first load must create
        // it.
        var path = Path.Combine(_dir, "keys", "install.key");
        var store = new FileInstallKeyStore(path);

        var created = store.LoadOrCreateInstallKey();
        var reloaded = new FileInstallKeyStore(path).LoadOrCreateInstallKey();

        Assert.Equal(32, created.Length);
        Assert.Equal(created, reloaded);
        Assert.Equal(created, File.ReadAllBytes(path));
        // On Unix the key file is limited to owner read and write.
        if (!OperatingSystem.IsWindows())
            Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(path));
    }

    [Fact]
    public void AKeyFileOfAnotherSizeOrAnUnwrappableOneIsRefused()
    {
        var path = Path.Combine(_dir, "install.key");
        // A 31-byte key file is refused, and the exception reports its size in ByteCount.
        File.WriteAllBytes(path, new byte[31]);
        Assert.Equal(31, Assert.Throws<InstallKeyException>(() => new FileInstallKeyStore(path).LoadOrCreateInstallKey()).ByteCount);

        // This content fails with InvalidOperationException rather than InstallKeyException.
        File.WriteAllBytes(path, Encoding.ASCII.GetBytes("MNK1wrapped-by-dpapi"));
        Assert.Throws<InvalidOperationException>(() => new FileInstallKeyStore(path).LoadOrCreateInstallKey());
    }

    [Fact]
    public void DerivedKeysDifferPerLabelAndFeedTheVault()
    {
        var store = new FileInstallKeyStore(Path.Combine(_dir, "install.key"));

        // Live derives one key from the install key for each StoreKeyInfo label.
        var environment = VaultEnvironment.Live(store);

        Assert.Equal(store.DeriveStoreKey(StoreKeyInfo.Vault), environment.VaultKey);
        Assert.Equal(store.DeriveStoreKey(StoreKeyInfo.PageWitness), environment.PageWitnessKey);
        Assert.Equal(store.DeriveStoreKey(StoreKeyInfo.ApplyAssist), environment.ApplyAssistKey);
        // Hex strings compare the three arrays by value, so three distinct strings mean three
        // different keys.
        Assert.Equal(3, new[] { environment.VaultKey, environment.PageWitnessKey, environment.ApplyAssistKey }
            .Select(Convert.ToHexString).Distinct().Count());
        // No derived key equals the raw install key.
        Assert.NotEqual(store.LoadOrCreateInstallKey(), environment.VaultKey);
    }
}

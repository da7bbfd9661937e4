using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;

namespace Jallevan.LoginBilling.Desktop;

/// <summary>
/// A named, persisted ECDSA key in the software key storage provider.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class CngKeys : ICngKeys
{
    private readonly string name;

    public CngKeys(string name) => this.name = name;

    private static CngProvider Provider => CngProvider.MicrosoftSoftwareKeyStorageProvider;

    public ECDsa? Open()
    {
        if (!CngKey.Exists(name, Provider)) return null;
        using var key = CngKey.Open(name, Provider);
        return new ECDsaCng(key);
    }

    public ECDsa Create()
    {
        // CngKey.Create fails when the name is already taken, so any old key goes first.
        Delete();
        using var key = CngKey.Create(CngAlgorithm.ECDsaP256, name, new CngKeyCreationParameters
        {
            Provider = Provider,
            ExportPolicy = CngExportPolicies.None,
            KeyUsage = CngKeyUsages.Signing,
        });
        return new ECDsaCng(key);
    }

    public void Delete()
    {
        if (!CngKey.Exists(name, Provider)) return;
        using var key = CngKey.Open(name, Provider);
        key.Delete();
    }
}

/// <summary>
/// Keeps the device key as a CNG key on Windows, with the account it is for in a
/// file beside the app's data.
/// </summary>
public sealed class CngDeviceKeyStore : IDeviceKeyStore
{
    private readonly ICngKeys keys;
    private readonly string accountPath;
    private readonly Action<string>? log;

    [SupportedOSPlatform("windows")]
    public CngDeviceKeyStore(string app, Action<string>? log = null)
        : this(new CngKeys("Jallevan.LoginBilling/" + app),
            // The key cannot say which account it is for, so the account is kept
            // in a file beside the app's data.
            Path.Combine(Path.GetDirectoryName(FilePassStore.ForApp(app).FullPath)!, "account"), log) { }

    internal CngDeviceKeyStore(ICngKeys keys, string accountPath, Action<string>? log = null)
    {
        this.keys = keys;
        this.accountPath = accountPath;
        this.log = log;
    }

    public StoredKey? Read()
    {
        ECDsa? key = null;
        try
        {
            key = keys.Open();
            // A missing account file counts as an empty account.
            var account = File.Exists(accountPath) ? File.ReadAllText(accountPath).Trim() : "";
            // A key and a non-empty account are both needed.
            if (key != null && account.Length > 0) return new StoredKey(account, key);
            key?.Dispose();
            // A name with no key, or a key with nothing to say whose it is, is noise.
            if (key != null || File.Exists(accountPath)) Remove();
            return null;
        }
        catch (Exception e)
        {
            // The caller gets no key on failure, so an opened one is released here.
            key?.Dispose();
            throw Failed(e);
        }
    }

    public StoredKey Create(string account)
    {
        ECDsa? key = null;
        try
        {
            // Whatever key and account this name holds are replaced.
            Remove();
            key = keys.Create();
            Directory.CreateDirectory(Path.GetDirectoryName(accountPath)!);
            // Staged and moved, so the account file is never half-written.
            var staged = accountPath + ".tmp";
            File.WriteAllText(staged, account);
            File.Move(staged, accountPath, overwrite: true);
            return new StoredKey(account, key);
        }
        catch (Exception e)
        {
            key?.Dispose();
            // A key without its account file is not left behind.
            try { Remove(); } catch (Exception) { }
            throw Failed(e);
        }
    }

    public void Delete()
    {
        try { Remove(); } catch (Exception e) { throw Failed(e); }
    }

    /// <summary>The key first, then the account file.</summary>
    private void Remove()
    {
        // If deleting the key throws, the account file stays and the call fails.
        keys.Delete();
        if (File.Exists(accountPath)) File.Delete(accountPath);
    }

    private LoginBillingException Failed(Exception e)
    {
        // For example, HResult -2147024891 is written as 0x80070005.
        var code = "0x" + e.HResult.ToString("X8");
        // Only the HRESULT is logged, not the store's own message.
        try { log?.Invoke("login-billing key store: key_store_unavailable " + code); } catch (Exception) { }
        return new LoginBillingException("key_store_unavailable", detail: code);
    }
}

/// <summary>
/// The device key, shared by every sign-in on the device.
/// </summary>
public sealed class DeviceKeys
{
    private IDeviceKeyStore store;
    private readonly object gate = new();
    /// <summary>
    /// An async lock: ForAccountAsync awaits leave while switching, and a lock statement cannot
    /// span an await.
    /// </summary>
    private readonly SemaphoreSlim switching = new(1, 1);
    private StoredKey? current;
    /// <summary>
    /// Tells "store not read yet" from "read, and it holds no key", so an empty store is not read
    /// again.
    /// </summary>
    private bool loaded;

    public DeviceKeys(IDeviceKeyStore store) => this.store = store;

    /// <summary>The platform key store: the file one off Windows, CNG on it.</summary>
    public static DeviceKeys ForApp(string app, Action<string>? log = null)
    {
        IDeviceKeyStore store =
            OperatingSystem.IsWindows() ? new CngDeviceKeyStore(app, log) : FileDeviceKeyStore.ForApp(app);
        return new DeviceKeys(store);
    }

    /// <summary>The account fingerprint: SHA-256 of provider and subject, in lower-case hex.</summary>
    public static string AccountHash(string provider, string subject) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(provider + ":" + subject))).ToLowerInvariant();

    /// <summary>The public key, or null when there is no device key.</summary>
    public string? Pub => With((_, pub) => pub);

    /// <summary>The public key for this account, creating a key when there is none.</summary>
    /// <param name="leave">called before another account's key is deleted; its errors are ignored.</param>
    public async Task<string> ForAccountAsync(string provider, string subject,
        Func<Task>? leave = null, CancellationToken ct = default)
    {
        var account = AccountHash(provider, subject);
        await switching.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var stored = Load();
            if (stored != null && stored.Account == account) return Keyholes.PublicKey(stored.Key);
            if (stored != null)
            {
                // The old key is still held while leave runs, so it can still sign. Only
                // LoginBillingException is ignored; anything else stops the switch with the old
                // key kept.
                if (leave != null) { try { await leave().ConfigureAwait(false); } catch (LoginBillingException) { } }
                DeleteKey();
            }
            lock (gate)
            {
                current = store.Create(account);
                loaded = true;
                return Keyholes.PublicKey(current.Key);
            }
        }
        finally { switching.Release(); }
    }

    /// <summary>Drops the device key, in memory and in the store.</summary>
    public void DeleteKey()
    {
        lock (gate)
        {
            current?.Key.Dispose();
            current = null;
            loaded = false;
            // After the in-memory reference is dropped: this machine never signs with
            // a key the store is being asked to delete.
            store.Delete();
        }
    }

    /// <summary>Runs once while the device key is held, for the account given when one is.</summary>
    internal T? With<T>(Func<ECDsa, string, T> use, string? account = null) where T : class
    {
        // The key is used under the lock, so DeleteKey cannot dispose it mid-signature.
        lock (gate)
        {
            var stored = Load();
            if (stored == null || (account != null && account != stored.Account)) return null;
            return use(stored.Key, Keyholes.PublicKey(stored.Key));
        }
    }

    private StoredKey? Load()
    {
        lock (gate)
        {
            // The store is read at most once until DeleteKey resets this.
            if (!loaded) { current = store.Read(); loaded = true; }
            return current;
        }
    }
}

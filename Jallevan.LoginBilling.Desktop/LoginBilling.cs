using System.Buffers.Binary;
using System.Buffers.Text;
using System.Net.Http.Headers;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Jallevan.LoginBilling.Desktop;

/// <summary>A stored device key and the account it is for.</summary>
public sealed record StoredKey(string Account, ECDsa Key)
{
    /// <summary>
    /// The generated record text would print the account and key; this keeps both out of logs.
    /// </summary>
    public override string ToString() => "StoredKey";
}

/// <summary>Keeps the device key in process memory.</summary>
public sealed class MemoryDeviceKeyStore : IDeviceKeyStore
{
    private StoredKey? stored;

    public StoredKey? Read() => stored;

    public StoredKey Create(string account)
    {
        // Only one key is held; the one it replaces is disposed first.
        stored?.Key.Dispose();
        return stored = new StoredKey(account, ECDsa.Create(ECCurve.NamedCurves.nistP256));
    }

    public void Delete()
    {
        stored?.Key.Dispose();
        stored = null;
    }
}

/// <summary>
/// Keeps the device key as a file: not encrypted, readable only by its owner.
/// It is the store used off Windows.
/// </summary>
[UnsupportedOSPlatform("windows")]
public sealed class FileDeviceKeyStore : IDeviceKeyStore
{
    private readonly string path;

    public FileDeviceKeyStore(string path) => this.path = path;

    /// <summary>The app's private data folder, XDG data home when set.</summary>
    public static FileDeviceKeyStore ForApp(string app)
    {
        var data = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        return new FileDeviceKeyStore(Path.Combine(
            data is { Length: > 0 } ? data : Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share"),
            app, "login-billing", "key"));
    }

    public StoredKey? Read()
    {
        // No file means no key yet. Any other read, parse or import failure is
        // key_store_unavailable.
        if (!File.Exists(path)) return null;

        ECDsa? key = null;
        try
        {
            var text = JsonNode.Parse(File.ReadAllBytes(path))!.AsObject();
            // No curve is given here: the imported PKCS#8 sets it.
            key = ECDsa.Create();
            key.ImportPkcs8PrivateKey(
                Base64Url.DecodeFromChars(text["key"]!.GetValue<string>()), out _);
            return new StoredKey(text["account"]!.GetValue<string>(), key);
        }
        catch (Exception)
        {
            // The caller gets no key on failure, so it is released here.
            key?.Dispose();
            throw new LoginBillingException("key_store_unavailable");
        }
    }

    public StoredKey Create(string account)
    {
        var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var pkcs8 = key.ExportPkcs8PrivateKey();
        var document = Encoding.UTF8.GetBytes(new JsonObject
        {
            ["account"] = account,
            ["key"] = Base64Url.EncodeToString(pkcs8),
        }.ToJsonString());

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!,
                UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            // The key is written beside the target and moved over it, so the key file is never
            // seen half-written.
            var staged = path + ".tmp";
            using (var stream = new FileStream(staged, new FileStreamOptions
            {
                Mode = FileMode.Create,
                Access = FileAccess.Write,
                UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite,
            }))
            {
                stream.Write(document);
                stream.Flush(flushToDisk: true);
            }
            // The create mode only applies to a new file; a leftover staged file keeps its own.
            File.SetUnixFileMode(staged, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            File.Move(staged, path, overwrite: true);

            return new StoredKey(account, key);
        }
        catch (Exception)
        {
            // The caller gets no key on failure, so it is released here.
            key.Dispose();
            throw new LoginBillingException("key_store_unavailable");
        }
        finally
        {
            // Both plain copies of the private key are wiped, whether the write worked or not.
            CryptographicOperations.ZeroMemory(document);
            CryptographicOperations.ZeroMemory(pkcs8);
        }
    }

    public void Delete()
    {
        // A missing folder means there is no key to delete.
        try { File.Delete(path); }
        catch (DirectoryNotFoundException) { }
        catch (Exception) { throw new LoginBillingException("key_store_unavailable"); }
    }
}

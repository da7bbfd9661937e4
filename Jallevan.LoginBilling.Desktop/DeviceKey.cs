/*
 * Declares the storage seams the desktop flow uses: a device signing-key store, a pass store, an
 * internal ECDsa key source, and a sign-out delivery outcome.
 */
using System.Security.Cryptography;

namespace Jallevan.LoginBilling.Desktop;

public interface IDeviceKeyStore
{
    StoredKey? Read();
    StoredKey Create(string account);
    void Delete();
}

public interface IPassStore
{
    StoredPass? Read();
    void Write(StoredPass pass);
    void Delete();
}

internal interface ICngKeys
{
    ECDsa? Open();
    ECDsa Create();
    void Delete();
}

public enum SignOutResult
{
    Delivered,
    NotDelivered,
}

/*
 * Immutable records carry the data of a local exchange: a QR payload, the code data built on it,
 * and a sealed reply tagged with an id.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;

namespace Jallevan.LoginBilling.Desktop
{
    internal sealed record QrData(string Id, byte[] Key, IReadOnlyList<IPAddress> Addresses, int Port, string Hash);

    internal sealed record CodeData(QrData Qr, string? Token, string? DeviceKey, string? Role, string? WantingAppId)
    {
        /// <summary>
        /// The nonce is built from the QR id, device key and role only when both of the latter are
        /// non-null; otherwise it falls back to a fixed-label nonce over the QR id alone.
        /// </summary>
        internal string IdentityNonce => DeviceKey is { } deviceKey && Role is { } role
            ? LocalWire.CodeIdentityNonce(Qr.Id, deviceKey, role)
            : LocalProofs.Nonce("lbl2", Qr.Id);
    }

    internal sealed record ReturnData(string Id, byte[] Sealed);
}

/*
 * Fixed catalogue of notification faults, each with a code, a user-facing message, an optional
 * HTTP status and a Stopped flag. Stopped is true where notifications stop and false for network,
 * timeout and busy, where they are retried. Faults without a status are shared static instances;
 * those with a status are built per call.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LorbeNo;

internal sealed record NotificationFault(
    string Code,
    string Message,
    int? Status,
    bool Stopped)
{
    internal static NotificationFault InvalidServer { get; } =
        new("NOTIFICATION_INVALID_SERVER", "通知サーバーのURLが不正です。通知を停止しました。接続の受付は続けています。", null, true);

    internal static NotificationFault SecretUnavailable { get; } =
        new("NOTIFICATION_SECRET_UNAVAILABLE", "通知用の鍵を読み出せないか、壊れています。通知を停止しました。接続の受付は続けています。", null, true);

    internal static NotificationFault Internal { get; } =
        new("NOTIFICATION_INTERNAL", "通知の送信中に内部エラーが発生しました。通知を停止しました。接続の受付は続けています。", null, true);

    internal static NotificationFault Network { get; } =
        new("NOTIFICATION_NETWORK", "通知サーバーへ接続できません。接続できるまで通知を再試行します。", null, false);

    internal static NotificationFault Timeout { get; } =
        new("NOTIFICATION_TIMEOUT", "通知サーバーの応答が遅れています。応答があるまで通知を再試行します。", null, false);

    /// <summary>
    /// Busy is the only status-carrying fault with Stopped false.
    /// </summary>
    internal static NotificationFault Busy(int status) =>
        new("NOTIFICATION_BUSY", "通知サーバーが混み合っています。通知を再試行します。", status, false);

    internal static NotificationFault Auth(int status) =>
        new("NOTIFICATION_AUTH", "通知サーバーがこのPCの認証を受け付けませんでした。通知を停止しました。接続の受付は続けています。", status, true);

    internal static NotificationFault Rejected(int status) =>
        new("NOTIFICATION_REJECTED", "通知サーバーが通知の要求を受け付けませんでした。通知を停止しました。接続の受付は続けています。", status, true);

    internal static NotificationFault Redirect(int status) =>
        new("NOTIFICATION_REDIRECT", "通知サーバーが別の場所への転送を返したため通知を停止しました。接続の受付は続けています。", status, true);
}

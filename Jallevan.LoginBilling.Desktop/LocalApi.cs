/*
 * Declares immutable records for the desktop side of login and billing: configuration, per-app
 * device keys, a sign-in result, and an outcome with an optional payment.
 */
namespace Jallevan.LoginBilling.Desktop;

using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Jallevan.LoginBilling;

public sealed record LocalConfig(
    IReadOnlyList<string> Audiences,
    string GoogleClientId,
    AppleRules? Apple = null,
    PlayRules? Play = null,
    int GoogleDays = 31,
    string? GoogleClientSecret = null,
    IReadOnlyList<string>? FreeAccounts = null,
    string? AppleServicesId = null,
    string? AppleReturnUrl = null,
    string? AppId = null)
{
    /// <summary>
    /// Replaces the generated ToString so only GoogleClientId is printed, leaving the client secret
    /// and other members out of the text.
    /// </summary>
    public override string ToString() => "LocalConfig(" + GoogleClientId + ")";
}

public sealed record LocalKeyholes(
    string AppId,
    DeviceKeys Keys,
    Func<Task>? Leave = null);

public sealed record LocalSignIn(string Provider, string Account);

public sealed record LocalOutcome(Add? Add, LocalPaid? Paid = null, string? Refused = null)
{
    /// <summary>
    /// True exactly when Add is non-null; Paid and Refused play no part.
    /// </summary>
    public bool Joined => Add is not null;
}

public sealed record LocalPaid(string ProductId, DateTimeOffset? Until, string Store);

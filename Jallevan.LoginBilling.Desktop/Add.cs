/*
 * Carries an add's five fields to and from the JSON of the accept route, using the same lower-case
 * names both ways.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Jallevan.LoginBilling.Desktop;

/// <summary>The fields of an add, as sent to the accept route.</summary>
public sealed record Add(string Key, string Role, long Issued, string Signer, string S)
{
    public JsonObject ToJson() => new()
    {
        ["key"] = Key, ["role"] = Role, ["issued"] = Issued, ["signer"] = Signer, ["s"] = S,
    };

    public static Add FromJson(JsonNode n)
    {
        try
        {
            // A missing field fails at its ! access and a wrongly typed one at GetValue; the catch
            // turns either into bad_response.
            return new Add(n["key"]!.GetValue<string>(), n["role"]!.GetValue<string>(),
                n["issued"]!.GetValue<long>(), n["signer"]!.GetValue<string>(), n["s"]!.GetValue<string>());
        }
        catch (Exception) { throw new LoginBillingException("bad_response"); }
    }
}

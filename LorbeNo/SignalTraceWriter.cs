using System.Text.Json;
using System.Text.Json.Serialization;

namespace LorbeNo;

/// <summary>
/// The file of --signal-diagnostics: one JSON line per event of HostController's diagnostic
/// callback, written through at once so a run that dies still leaves every event before it.
/// The host calls back on its one context only, so writes never overlap.
/// </summary>
internal sealed class SignalTraceWriter(string path) : IDisposable
{
    private static readonly JsonSerializerOptions Options = new() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };
    private readonly StreamWriter file = new(path, false) { AutoFlush = true };

    internal void Write(SignalTraceKind kind, long owner, int child, SignalTraceValue value, int? exit, double? delay)
    {
        var line = JsonSerializer.Serialize(new
        {
            kind = kind.ToString(),
            owner,
            child,
            value = value.ToString(),
            exit,
            delay
        }, Options);
        file.WriteLine(line);
    }

    public void Dispose() => file.Dispose();
}

/*
 * Checks each JSON line passed between the service and its worker against a fixed allow-list of
 * message types, field names and value ranges, and runs a startup self-test. Validate parses one
 * line and picks the allowed field set from the type and the direction. It rejects unknown or
 * duplicate fields, checks each value and returns the type string. SelfTest runs Validate on
 * accepted and rejected samples, checks JsonLines' length limit and line splitting, and checks
 * marshaled struct sizes. It also runs other components' self-tests and a pipe exchange, returning
 * 0 on success and 1 or an exception on failure.
 */
using System.IO;
using System.IO.Pipes;
using System.Buffers;
#pragma warning disable CA1416
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.Json;
using LorbeNo.Shared;

namespace LorbeNo.Service;

internal static class Protocol
{
    /// <summary>
    /// Malformed JSON fails inside JsonDocument.Parse with its own JsonException, while well-formed
    /// lines that break a rule throw InvalidDataException. fromWorker selects which set of types is
    /// accepted, so a worker event sent as a command, or the reverse, is rejected as an unknown
    /// type.
    /// </summary>
    internal static string Validate(ReadOnlyMemory<byte> line, bool fromWorker)
    {
        using var document = JsonDocument.Parse(line);
        var root = document.RootElement;
        // Duplicate keys are caught by comparing the count of distinct property names with the
        // total count, so {"type":"stop","type":"start"} has 1 distinct name against 2 and is
        // rejected.
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("type", out var typeElement) || typeElement.ValueKind != JsonValueKind.String) throw Invalid(); var type=typeElement.GetString()!; if(root.EnumerateObject().Select(x=>x.Name).Distinct().Count()!=root.EnumerateObject().Count())throw Invalid();
        // The arrays list permitted names, not required ones; presence is enforced per type below.
        // "stats" maps to null, so it skips the extra-field check and has no value checks either.
        var fields = fromWorker ? type switch { "worker_ready"=>new[]{"type","processId","sessionId","isSystem","uiAccess","desktopThreadId"}, "confirmation_changed"=>new[]{"type","eventId","active"}, "confirmation_monitor_status"=>new[]{"type","available","code","message"}, "stats"=>null, "send" => new[]{"type","message"}, "status"=>new[]{"type","state","message","stopId"}, "fault"=>new[]{"type","code","message"}, _=>throw Invalid() } : type switch { "select" => new[]{"type","window","processId"}, "start" => new[]{"type","videoPort","audioPort","quality","encoder"}, "control" => new[]{"type","message"}, "stop" => new[]{"type","stopId"}, "repaint" => new[]{"type","videoSsrc"}, "shutdown"=>new[]{"type"}, _=>throw Invalid() };
        // For confirmation_monitor_status, available=true needs both code and message empty, while
        // false needs one of the two listed codes and a message that is not all whitespace. For
        // status, stopId is required only when state is "stopped" and forbidden otherwise.
        if (fields is not null && root.EnumerateObject().Any(p => !fields.Contains(p.Name))) throw Invalid(); switch(type){case"stop":if(!Integer(root,"stopId",1,long.MaxValue))throw Invalid();break;case"repaint":if(!Integer(root,"videoSsrc",1,uint.MaxValue))throw Invalid();break;case"confirmation_monitor_status":if(!root.TryGetProperty("available",out var monitorAvailable)||monitorAvailable.ValueKind is not(JsonValueKind.True or JsonValueKind.False)||!root.TryGetProperty("code",out var monitorCode)||monitorCode.ValueKind!=JsonValueKind.String||!root.TryGetProperty("message",out var monitorMessage)||monitorMessage.ValueKind!=JsonValueKind.String||(monitorAvailable.GetBoolean()?monitorCode.GetString()!.Length!=0||monitorMessage.GetString()!.Length!=0:(!(monitorCode.GetString()is"DESKTOP_UNAVAILABLE"or"DESKTOP_ATTACH_FAILED")||string.IsNullOrWhiteSpace(monitorMessage.GetString()))))throw Invalid();break;case"confirmation_changed":if(!root.TryGetProperty("eventId",out var eventId)||eventId.ValueKind!=JsonValueKind.String||!Guid.TryParseExact(eventId.GetString(),"N",out _)||!root.TryGetProperty("active",out var active)||active.ValueKind is not(JsonValueKind.True or JsonValueKind.False))throw Invalid();break;case"select":if(!Integer(root,"window",1,long.MaxValue)||!Integer(root,"processId",1,int.MaxValue))throw Invalid();break;case"start":if(!Integer(root,"videoPort",1,65535)||!Integer(root,"audioPort",1,65535)||!Text(root,"quality")||!Text(root,"encoder"))throw Invalid();break;case"worker_ready":if(!Integer(root,"processId",1,int.MaxValue)||!Integer(root,"sessionId",1,int.MaxValue)||!Integer(root,"desktopThreadId",1,uint.MaxValue)||!root.TryGetProperty("isSystem",out var isSystem)||isSystem.ValueKind is not(JsonValueKind.True or JsonValueKind.False)||!root.TryGetProperty("uiAccess",out var uiAccess)||uiAccess.ValueKind is not(JsonValueKind.True or JsonValueKind.False))throw Invalid();break;case"send":case"control":if(!root.TryGetProperty("message",out var nested)||nested.ValueKind!=JsonValueKind.Object)throw Invalid();break;case"status":if(!Text(root,"state"))throw Invalid();if(root.GetProperty("state").GetString()=="stopped"){if(!Integer(root,"stopId",1,long.MaxValue))throw Invalid();}else if(root.TryGetProperty("stopId",out _))throw Invalid();break;case"fault":if(!Text(root,"code")||!Text(root,"message"))throw Invalid();break;} return type;
    }
    /// <summary>
    /// Bounds are inclusive and the number must fit in a long, so videoSsrc 4294967295 passes and
    /// 4294967296 fails; quoted numbers such as "3" fail the kind check.
    /// </summary>
    private static bool Integer(JsonElement root,string key,long min,long max)=>root.TryGetProperty(key,out var v)&&v.ValueKind==JsonValueKind.Number&&v.TryGetInt64(out var n)&&n>=min&&n<=max;
    /// <summary>
    /// Only empty strings fail here, so a whitespace-only value passes.
    /// </summary>
    private static bool Text(JsonElement root,string key)=>root.TryGetProperty(key,out var v)&&v.ValueKind==JsonValueKind.String&&v.GetString()!.Length>0;
    private static InvalidDataException Invalid(){return new("許可されていないサービス命令またはイベントです。");}
    /// <summary>
    /// Failures in the sample loops surface as a plain Exception that escapes the catch, while the
    /// later checks return 1 instead.
    /// </summary>
    internal static int SelfTest()
    {
        Native.SelfTestDiagnostics();
        Installation.SelfTest();
        ServiceManager.SelfTest();
        GuardProcess.SelfTest();
        string[] valid=["{\"type\":\"stop\",\"stopId\":1}","{\"type\":\"shutdown\"}","{\"type\":\"select\",\"window\":3,\"processId\":7}","{\"type\":\"start\",\"videoPort\":1234,\"audioPort\":1236,\"quality\":\"smooth\",\"encoder\":\"nvidia\"}","{\"type\":\"control\",\"message\":{\"type\":\"hold\"}}","{\"type\":\"repaint\",\"videoSsrc\":4294967295}"],hostile=["{\"type\":\"execute\",\"path\":\"cmd\"}","{\"type\":\"stop\",\"args\":[]}","{\"type\":\"stop\",\"type\":\"start\"}","{\"type\":\"select\",\"window\":0,\"processId\":1}","{\"type\":\"control\",\"message\":\"command\"}","{\"type\":\"start\",\"videoPort\":65536}","{\"type\":\"select\",\"window\":\"3\",\"processId\":7}","{\"type\":\"repaint\",\"videoSsrc\":0}","{\"type\":\"repaint\",\"videoSsrc\":4294967296}","{\"type\":\"repaint\",\"videoSsrc\":1,\"window\":3}"];
        foreach(var v in valid) Validate(Encoding.UTF8.GetBytes(v),false);
        // Each hostile sample must throw InvalidDataException; acceptance throws a non-matching
        // exception that propagates out of SelfTest.
        foreach(var v in hostile) { try{Validate(Encoding.UTF8.GetBytes(v),false);throw new Exception("不正命令を受理しました。");}catch(InvalidDataException){} }
        Validate("{\"type\":\"worker_ready\",\"processId\":123,\"sessionId\":1,\"isSystem\":true,\"uiAccess\":true,\"desktopThreadId\":456}"u8.ToArray(),true);
        Validate("{\"type\":\"confirmation_changed\",\"eventId\":\"0123456789abcdef0123456789abcdef\",\"active\":true}"u8.ToArray(),true);
        string[] badConfirmations=["{\"type\":\"confirmation_changed\",\"eventId\":\"bad\",\"active\":true}","{\"type\":\"confirmation_changed\",\"eventId\":\"0123456789abcdef0123456789abcdef\",\"active\":\"true\"}","{\"type\":\"confirmation_changed\",\"eventId\":\"0123456789abcdef0123456789abcdef\",\"active\":true,\"title\":\"本文\"}"];
        foreach(var v in badConfirmations) { try{Validate(Encoding.UTF8.GetBytes(v),true);throw new Exception("不正な確認通知を受理しました。");}catch(InvalidDataException){} }
        // An unknown worker event type must also be rejected.
        try{Validate("{\"type\":\"execute\"}"u8.ToArray(),true);return 1;}catch(InvalidDataException){}
        // A buffer one byte over JsonLines.MaxLine with no newline must make ReadAsync throw
        // InvalidDataException.
        using(var oversized=new MemoryStream(new byte[JsonLines.MaxLine+1])){try{new JsonLines(oversized).ReadAsync().GetAwaiter().GetResult();return 1;}catch(InvalidDataException){}}
        // Exactly MaxLine spaces plus a newline must come back as a line of MaxLine bytes, so the
        // newline is not counted against the limit.
        using(var exact=new MemoryStream(Enumerable.Repeat((byte)' ',JsonLines.MaxLine).Append((byte)'\n').ToArray())){if(new JsonLines(exact).ReadAsync().GetAwaiter().GetResult()?.Length!=JsonLines.MaxLine)return 1;}
        using var multiple=new MemoryStream("{\"type\":\"stop\",\"stopId\":1}\n{\"type\":\"shutdown\"}\n"u8.ToArray());var lines=new JsonLines(multiple);
        // Two lines must be read in order, and the third read at end of stream must give null.
        if(Validate(lines.ReadAsync().GetAwaiter().GetResult(),false)!="stop"||Validate(lines.ReadAsync().GetAwaiter().GetResult(),false)!="shutdown"||lines.ReadAsync().GetAwaiter().GetResult()!=null)return 1;
        // A change to the layout of any of these structs alters its marshaled size and makes the
        // test return 1.
        checked{ if(Marshal.SizeOf<Native.StartupInfo>()!=104||Marshal.SizeOf<Native.ExtendedLimits>()!=144||Marshal.SizeOf<Native.JobAccounting>()!=48||Marshal.SizeOf<Native.ServiceStatus>()!=28)return 1; }
        Broker.SelfTestPipeAsync().GetAwaiter().GetResult(); InputGuardian.SelfTest();
        Console.WriteLine("IPCの許可命令・不正命令・長さ境界・Win32構造体と限定権限パイプの実通信に成功しました。"); return 0;
    }
}

/*
 * Defines the serialized body of a v1 incident, with short JSON names fixed by JsonPropertyName,
 * plus a positional record that carries run-wide context values. Incident's defaults give a new
 * body an "open" outcome, an "unknown" network, "local" mode, empty strings and empty collections,
 * so its non-nullable members never serialize as null.
 */
using System.Text.Json.Serialization;

namespace NorriTo.Telemetry
{
    /// <summary>v1 incident body.</summary>
    public sealed class Incident
    {
        /// <summary>
        /// Set from IncidentFormat.SchemaVersion at construction; a deserialized body keeps
        /// whatever v it carried.
        /// </summary>
        [JsonPropertyName("v")] public int V { get; set; } = IncidentFormat.SchemaVersion;
        [JsonPropertyName("cls")] public string Cls { get; set; } = "";
        [JsonPropertyName("t")] public DateTime T { get; set; }
        /// <summary>
        /// End, SkewMs and Cons are the only nullable members, and they stay null until set.
        /// </summary>
        [JsonPropertyName("end")] public DateTime? End { get; set; }
        [JsonPropertyName("att")] public int Att { get; set; }
        [JsonPropertyName("tries")] public int Tries { get; set; }
        [JsonPropertyName("reqN")] public int ReqN { get; set; }
        [JsonPropertyName("reqP50Ms")] public long ReqP50Ms { get; set; }
        [JsonPropertyName("reqMaxMs")] public long ReqMaxMs { get; set; }
        [JsonPropertyName("out")] public string Out { get; set; } = "open";
        [JsonPropertyName("status")] public Dictionary<string, int> Status { get; set; } = new();
        [JsonPropertyName("err")] public List<string> Err { get; set; } = new();
        [JsonPropertyName("net")] public string Net { get; set; } = "unknown";
        [JsonPropertyName("app")] public string App { get; set; } = "";
        [JsonPropertyName("os")] public string Os { get; set; } = "";
        [JsonPropertyName("wv2")] public string Wv2 { get; set; } = "";
        [JsonPropertyName("mode")] public string Mode { get; set; } = "local";
        [JsonPropertyName("svc")] public string Svc { get; set; } = "";
        [JsonPropertyName("run")] public string Run { get; set; } = "";
        [JsonPropertyName("sessAge")] public int SessAge { get; set; }
        [JsonPropertyName("skewMs")] public long? SkewMs { get; set; }
        [JsonPropertyName("cons")] public string? Cons { get; set; }
        [JsonPropertyName("log")] public List<string> Log { get; set; } = new();
    }

    /// <summary>
    /// Several members match Incident's by name and type: App, Os, Wv2, Mode, Run, Net and SkewMs.
    /// As a record, it compares by value.
    /// </summary>
    public sealed record IncidentContext(
        string App, string Os, string Wv2, string Mode, string ServiceId, string? Consulate,
        string Run, string Net, int SessionAgeMinutes, long? SkewMs, IReadOnlyList<string> LogLines);
}

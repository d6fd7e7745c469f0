using NorriTo.Telemetry;

namespace NorriTo.Monitoring;

/// <summary>Per-incident telemetry tracker plus its repeated-signal attention gate.</summary>
public sealed class IncidentScope
{
    /// <summary>
    /// The incident class is fixed once, at construction, for the tracker's lifetime.
    /// </summary>
    public IncidentScope(IncidentClass cls) => Tracker = new IncidentTracker(cls);
    public IncidentTracker Tracker { get; }
    public AttentionTracker Attention { get; } = new();
}

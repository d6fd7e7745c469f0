using System;
using System.IO;
using System.Text.Json;
using NorriTo.Storage;

namespace NorriTo.Portal
{
    // Persists one follow-up consent request (language and timestamp) for a
    // later drain. Best-effort: any file failure means nothing is queued.
    public sealed class FollowupConsentOutbox
    {
        // A queued request outlives the confirmation, so a stale one must not ride a
        // LATER booking: the drain surfaces it only within this window of its timestamp.
        public static readonly TimeSpan MaxAge = TimeSpan.FromDays(14);

        private readonly string _path;

        public FollowupConsentOutbox(string path) => _path = path;

        public void Queue(string lang, DateTimeOffset now)
        {
            // Each call replaces the whole file, so only the latest request is kept.
            try { AtomicFile.WriteAllText(_path, JsonSerializer.Serialize(new Stored(lang, now))); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* best-effort */ }
        }

        // The queued language for a request that is still fresh, or null (absent,
        // corrupt, implausible, or expired, treated as nothing to do).
        public string? PendingLanguage(DateTimeOffset now) => Pending(now)?.Lang;

        public PendingFollowupConsent? Pending(DateTimeOffset now)
        {
            try
            {
                if (!File.Exists(_path)) return null;
                var stored = JsonSerializer.Deserialize<Stored>(File.ReadAllText(_path));
                // A missing Lang in the JSON deserializes as null and is rejected here.
                if (stored is null || string.IsNullOrWhiteSpace(stored.Lang)) return null;
                // A future stamp is corrupt/foreign, not "pending"; the window is [0, 14 d].
                return now >= stored.At && now - stored.At <= MaxAge
                    ? new PendingFollowupConsent(stored.Lang, stored.At) : null;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return null; }
        }

        public void Clear()
        {
            // File.Delete does not throw when the file is already missing, so clearing twice is
            // harmless.
            try { File.Delete(_path); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* best-effort */ }
        }

        private sealed record Stored(string Lang, DateTimeOffset At);
    }

    // A queued follow-up consent request.
    public sealed record PendingFollowupConsent(string Lang, DateTimeOffset At);
}

using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using NorriTo.Storage;

namespace NorriTo.Portal
{
    // Remembers which confirmed reservation was last celebrated, so reopening
    // the booking URL does not re-fire the celebration. Only the hash of the
    // id is stored, never the id itself. Persisted so the dedup carries
    // across restarts.
    public sealed class CelebrationLedger
    {
        private readonly string _path;
        private string? _lastHash;

        public CelebrationLedger(string path)
        {
            _path = path;
            // The hash is read once here; later changes to the file by another process are not
            // seen.
            _lastHash = Load();
        }

        // Was this confirmation already celebrated? Compared as a hash, so the
        // ledger never holds a readable appointment reference.
        public bool WasCelebrated(string reservationId) =>
            _lastHash is not null && string.Equals(_lastHash, Hash(reservationId), StringComparison.Ordinal);

        public void MarkCelebrated(string reservationId)
        {
            // Memory is updated before the write, so a failed write still suppresses repeats for
            // this run.
            _lastHash = Hash(reservationId);
            try { AtomicFile.WriteAllText(_path, JsonSerializer.Serialize(new Stored(_lastHash))); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* best-effort */ }
        }

        // Stable, one-way, namespaced so the value cannot be confused with any
        // other hash. 64 hex chars.
        public static string Hash(string reservationId) =>
            Convert.ToHexString(SHA256.HashData(
                Encoding.UTF8.GetBytes("norrito-celebration:" + reservationId))).ToLowerInvariant();

        private string? Load()
        {
            try
            {
                if (!File.Exists(_path)) return null;
                var h = JsonSerializer.Deserialize<Stored>(File.ReadAllText(_path))?.LastHash;
                // A blank or missing hash is treated as no celebration.
                return string.IsNullOrWhiteSpace(h) ? null : h;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return null; }
        }

        private sealed record Stored(string LastHash);
    }
}

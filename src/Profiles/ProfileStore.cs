using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using NorriTo.Licensing;
using NorriTo.Storage;

namespace NorriTo.Profiles
{
    // Typed form profiles, one JSON file per service, under one shared root.
    public sealed class ProfileStore
    {
        /// <summary>
        /// Every profile file, its backup and the Attachments tree are spelled under this root; it
        /// is not checked or created until a write needs it.
        /// </summary>
        private readonly string root;

        public ProfileStore(string profilesRoot)
        {
            root = profilesRoot;
        }

        // The one canonical digits-only service-id gate: every file name is
        // spelled from it. Strips non-digits and rejects empty or over-long
        // ids (more than 10 digits). Shared by save, load, enumerate.
        public static string DigitsOnly(string serviceId)
        {
            // A null id becomes empty and fails below. "svc-0042" becomes "0042": leading zeros
            // are kept, so "42" and "0042" name different files.
            var digits = new string((serviceId ?? string.Empty).Where(char.IsDigit).ToArray());
            if (digits.Length > 10 || digits.Length == 0)
                throw new ArgumentException("invalid service id", nameof(serviceId));
            return digits;
        }

        /// <summary>
        /// Re-running DigitsOnly here means a caller's raw id can never reach the file system
        /// unchecked.
        /// </summary>
        public string ProfilePath(string serviceId) =>
            Path.Combine(root, "service-" + DigitsOnly(serviceId) + ".json");

        // Managed attachments live under a separate per-service dir.
        public string AttachmentsDirectory(string serviceId) =>
            Path.Combine(root, "Attachments", "service-" + DigitsOnly(serviceId));

        public string AttachmentPath(string serviceId, string storedName)
        {
            // The stored name goes under the service directory unchanged, so it must pass this
            // gate before any path is built from it.
            if (!AttachmentReferences.IsSafeStoredName(storedName))
                throw new ArgumentException("invalid stored name", nameof(storedName));
            return Path.Combine(AttachmentsDirectory(serviceId), storedName);
        }

        public IReadOnlyList<StoredProfile> LoadAll()
        {
            var result = new List<StoredProfile>();
            if (!Directory.Exists(root)) return result;
            // The pattern also matches names like "service-abc.json"; the digit checks below drop
            // those.
            foreach (var file in Directory.EnumerateFiles(root, "service-*.json"))
            {
                var name = Path.GetFileNameWithoutExtension(file);   // service-<digits>
                // The prefix is always present because the enumeration pattern requires it, so
                // this Substring cannot go out of range.
                var digits = name.Substring("service-".Length);
                // Same canonical gate as save/load: digits-only, at most 10
                // long. Anything else is a stray file and is skipped.
                if (digits.Length == 0 || digits.Length > 10) continue;
                if (!digits.All(char.IsDigit)) continue;
                var touched = File.GetLastWriteTimeUtc(file);
                FormProfile? parsed = null;
                // A file that cannot be parsed still yields an entry with a null Profile, so it
                // can be listed and erased.
                try { parsed = JsonSerializer.Deserialize<FormProfile>(File.ReadAllText(file), JsonOptions); }
                catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException) { }
                // Stored keeps the file-owning id in every case and falls back
                // to file times (creation, then last write) so corrupt JSON
                // still shows up.
                var saved = parsed?.FirstSavedUtc;
                var firstSaved = ProfileFirstSaved.Resolve(saved, File.GetCreationTimeUtc(file), touched);
                // A default SavedAtUtc (year 1) means the field was missing, so the file's last
                // write time stands in.
                var savedAt = parsed is { SavedAtUtc.Year: > 1 } p ? p.SavedAtUtc : touched;
                result.Add(new StoredProfile(
                    digits,  // file-derived canonical id
                    file,
                    // Independent copy with Fields null-guarded.
                    parsed is null ? null
                        : parsed with { ServiceId = digits, Fields = parsed.Fields ?? new() },
                    firstSaved,
                    savedAt));
            }
            return result;
        }

        // Missing, unreadable or invalid files narrow to null.
        public FormProfile? TryLoad(string serviceId)
        {
            try
            {
                var path = ProfilePath(serviceId);
                if (!File.Exists(path)) return null;
                var parsed = JsonSerializer.Deserialize<FormProfile>(File.ReadAllText(path), JsonOptions);
                // Deserialize can return null for a JSON "null" document, and the Fields guard
                // keeps callers from handling a missing list.
                return parsed is null ? null
                    : parsed with { ServiceId = DigitsOnly(serviceId), Fields = parsed.Fields ?? new() };
            }
            catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException
                or ArgumentException) { return null; }
        }

        // Atomic via the shared writer.
        public void Save(FormProfile profile)
        {
            // Profiles written under an id that fails DigitsOnly throw ArgumentException from
            // ProfilePath; Save does not catch it.
            Directory.CreateDirectory(root);
            AtomicFile.WriteAllText(ProfilePath(profile.ServiceId), JsonSerializer.Serialize(profile, JsonOptions));
        }

        // Human labels from the service's latest snapshot; every failure
        // narrows to empty.
        public IReadOnlyDictionary<string, string> LoadLabels(string snapshotsRoot, string serviceId)
        {
            try
            {
                var file = Path.Combine(snapshotsRoot, "service-" + DigitsOnly(serviceId), "latest.json");
                return File.Exists(file) ? FieldLabels.ParseSnapshot(File.ReadAllText(file))
                    : new Dictionary<string, string>();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                or ArgumentException) { return new Dictionary<string, string>(); }
        }

        // Every loaded profile except the given service's.
        private IEnumerable<FormProfile> OtherProfiles(string serviceId) =>
            LoadAll().Where(p => p.Profile is not null && p.ServiceId != serviceId)
                     .Select(p => p.Profile!);

        // Validates the source's name and size before opening it, reads it
        // once, checks the content's leading bytes, then stores it under a
        // content-addressed name, saves the profile and only then removes the
        // previous blob (best-effort). If the save fails, a blob written here
        // is removed again and the profile stays as it was.
        public AttachmentOperationResult ReplaceAttachment(
            string serviceId, string fieldKey, string sourcePath, DateTime nowUtc)
        {
            // A missing or corrupt profile returns ProfileNotFound before the source file is
            // touched.
            var profile = TryLoad(serviceId);
            if (profile is null) return new(AttachmentStatus.ProfileNotFound, null);
            if (!profile.Fields.Any(f => f.Key == fieldKey
                && string.Equals(f.Type, "file", StringComparison.OrdinalIgnoreCase)))
                return new(AttachmentStatus.FieldNotFound, null);

            // Read the source exactly once; everything downstream (detection,
            // hash, write) uses this one buffer.
            byte[] viewBytes;
            try
            {
                // The size is taken before opening so the cap check can reject the file without
                // reading it.
                var size = new FileInfo(sourcePath).Length;
                var sizeCheck = AttachmentRules.Validate(Path.GetFileName(sourcePath), size,
                    ReadOnlySpan<byte>.Empty);
                // No stream ever opens until the extension/size caps pass.
                if (sizeCheck != AttachmentCheck.Ok) return new(MapCheck(sizeCheck), null);

                using var view = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                // The buffer is sized from the earlier length. A file that shrank leaves readTotal
                // short, and one that grew leaves a byte for ReadByte; both end as ReadFailed.
                var buffer = new byte[size];
                var readTotal = 0;
                while (readTotal < buffer.Length)
                {
                    var n = view.Read(buffer, readTotal, buffer.Length - readTotal);
                    if (n == 0) break;
                    readTotal += n;
                }
                if (readTotal != buffer.Length || view.ReadByte() != -1)
                    return new(AttachmentStatus.ReadFailed, null);
                viewBytes = buffer;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                or ArgumentException or NotSupportedException)
            { return new(AttachmentStatus.ReadFailed, null); }

            // Content check on the just-read bytes (first 1024).
            var contentCheck = AttachmentRules.Validate(Path.GetFileName(sourcePath), viewBytes.Length,
                viewBytes.AsSpan(0, Math.Min(viewBytes.Length, 1024)));
            // The second Validate repeats the name and size checks and adds the leading-byte check
            // on at most 1024 bytes.
            if (contentCheck != AttachmentCheck.Ok) return new(MapCheck(contentCheck), null);

            // Content-addressed stored name from the SHA-256 of the bytes; the
            // original name is metadata only (its last 200 characters).
            var sha = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(viewBytes)).ToLowerInvariant();
            // Every blob is stored as .pdf, whatever extension the source had.
            var extension = ".pdf";
            var originalName = Path.GetFileName(sourcePath);
            // For example, a 250-character name keeps its last 200 characters, so the extension
            // survives the cut.
            if (originalName.Length > 200)
                originalName = originalName[^200..];
            var destPath = AttachmentPath(profile.ServiceId, sha + extension);

            // Content-addressed: identical bytes already on disk for this
            // service are not written again.
            var wroteBlob = false;
            try
            {
                Directory.CreateDirectory(AttachmentsDirectory(profile.ServiceId));
                // The same bytes give the same name, so an existing blob is reused and wroteBlob
                // stays false. That blob may be shared and must not be deleted on failure.
                if (!File.Exists(destPath))
                {
                    AtomicFile.WriteAllBytes(destPath, viewBytes);
                    wroteBlob = true;
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            { return new(AttachmentStatus.WriteFailed, null); }

            // The other profiles are passed so the mutation can keep a previous blob that another
            // service still references.
            var mutation = AttachmentReferences.Replace(
                profile, fieldKey, sha + extension, originalName, OtherProfiles(profile.ServiceId), nowUtc);
            if (mutation is null) return new(AttachmentStatus.FieldNotFound, null);

            try { Save(mutation.Profile); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // The fresh blob would only be an orphan now; the profile's
                // previous reference is untouched.
                if (wroteBlob) TryDelete(destPath);
                return new(AttachmentStatus.WriteFailed, null);
            }
            // Old blob cleanup is post-save and best-effort.
            if (mutation.FileToDelete is { } orphan)
                TryDelete(AttachmentPath(profile.ServiceId, orphan));
            return new(AttachmentStatus.Ok, mutation.Profile);
        }

        public AttachmentOperationResult RemoveAttachment(string serviceId, string fieldKey, DateTime nowUtc)
        {
            var profile = TryLoad(serviceId);
            if (profile is null) return new(AttachmentStatus.ProfileNotFound, null);
            // A null mutation means no field by that key.
            var mutation = AttachmentReferences.Remove(profile, fieldKey, OtherProfiles(profile.ServiceId), nowUtc);
            if (mutation is null) return new(AttachmentStatus.FieldNotFound, null);
            try { Save(mutation.Profile); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            { return new(AttachmentStatus.WriteFailed, null); }
            if (mutation.FileToDelete is { } orphan)
                TryDelete(AttachmentPath(profile.ServiceId, orphan));
            return new(AttachmentStatus.Ok, mutation.Profile);
        }

        // Full erasure of one service: the profile file (under its canonical
        // digits-only id), its backup, the planned attachment blobs, then every
        // remaining file in that service's attachment dir and the dir itself.
        public DeleteResult DeleteProfile(string serviceId)
        {
            // This throws for an invalid id before anything is deleted.
            var id = DigitsOnly(serviceId);
            // One directory snapshot shared by the profile lookup and the
            // deletion plan.
            var all = LoadAll();
            // A corrupt or unreadable profile yields an empty plan, and the directory sweep below
            // still removes its blobs.
            var profileFile = all.FirstOrDefault(p => p.ServiceId == id)?.Profile;
            var plan = profileFile is null
                ? new ProfileDeletionPlan(Array.Empty<AttachmentRef>(), 0)
                : AttachmentReferences.PlanDeletion(profileFile,
                    all.Where(p => p.Profile is not null).Select(p => p.Profile!));

            int deleted = 0, failed = 0;
            var profilePath = ProfilePath(id);
            // An already-missing profile counts as gone, so erasing twice succeeds.
            bool profileGone = !File.Exists(profilePath) || TryDelete(profilePath);
            // A profile that could not be deleted leaves profileGone false, which also skips the
            // directory sweep below.
            if (!profileGone) failed++;
            foreach (var backup in new[] { profilePath + ".bak" })
            {
                if (File.Exists(backup) && !TryDelete(backup)) failed++;
            }

            // Delete exactly the candidates the plan enumerated.
            foreach (var candidate in plan.FilesToDelete)
            {
                var path = AttachmentPath(id, candidate.StoredName);
                if (!File.Exists(path)) continue;
                if (TryDelete(path)) deleted++; else failed++;
            }

            // Once the profile is gone, the rest of its attachment dir goes
            // too; the dir stays where a file could not be removed.
            if (profileGone)
            {
                var dir = AttachmentsDirectory(id);
                if (Directory.Exists(dir))
                {
                    foreach (var file in Directory.EnumerateFiles(dir))
                    {
                        if (TryDelete(file)) deleted++; else failed++;
                    }
                    // A non-recursive delete fails while files remain, which leaves the directory
                    // in place.
                    try { Directory.Delete(dir, false); }
                    catch (IOException) { /* remaining files keep the dir */ }
                    catch (UnauthorizedAccessException) { }
                }
            }

            // Failures counts every file that could not be removed, including the profile and its
            // backup.
            return new(profileGone, deleted, plan.SharedKept, failed);
        }

        public DeleteResult DeleteAll()
        {
            var total = new DeleteResult(true, 0, 0, 0);
            // The snapshot is taken once; each DeleteProfile call below takes its own snapshot as
            // earlier services are removed.
            foreach (var item in LoadAll())
            {
                var partial = DeleteProfile(item.ServiceId);
                // ProfileDeleted stays true only if every service's profile went; with no profiles
                // at all it is true and every count is zero.
                total = new(
                    total.ProfileDeleted && partial.ProfileDeleted,
                    total.FilesDeleted + partial.FilesDeleted,
                    total.FilesKeptShared + partial.FilesKeptShared,
                    total.Failures + partial.Failures);
            }
            return total;
        }

        private static AttachmentStatus MapCheck(AttachmentCheck check) => check switch
        {
            AttachmentCheck.Empty => AttachmentStatus.Empty,
            AttachmentCheck.TooLarge => AttachmentStatus.TooLarge,
            _ => AttachmentStatus.TypeNotAllowed
        };

        private static bool TryDelete(string path)
        {
            try { File.Delete(path); return true; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
        }

        public static readonly JsonSerializerOptions JsonOptions = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true,
            WriteIndented = true
        };
    }
}

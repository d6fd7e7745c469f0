using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace NorriTo.Profiles;

/// <summary>
/// The fields of a profile that carry files. A file field holds, ONLY ever,
/// <c>attachment:&lt;stored-name&gt;</c> in its Value — this prefix is the single
/// discriminator the whole rule rests on: a literal value that merely looks like a
/// path is an ordinary text value, never a reference, never deleted.
/// </summary>
public static class AttachmentReferences
{
    public const string Prefix = "attachment:";

    /// <summary>
    /// The stored attachment a field points at, or <c>null</c> if it is not an
    /// attachment (a text field, or a file field holding an ordinary value).
    /// </summary>
    public static string StoredName(FormFieldValue field)
    {
        // Only a field typed "file" can reference a stored attachment. A text field holding
        // "attachment:x" is an ordinary value and is never counted or deleted.
        if (!string.Equals(field.Type, "file", StringComparison.OrdinalIgnoreCase)) return null;
        var value = field.Value ?? string.Empty;
        // The prefix comparison is ordinal and case-sensitive, so "Attachment:x" stays a literal
        // value and its file is never orphaned through it.
        if (!value.StartsWith(Prefix, StringComparison.Ordinal)) return null;
        var name = value[Prefix.Length..];
        // A name that fails the safety check is reported as "no attachment" rather than an error.
        // The file it names is then never counted, orphaned or deleted through this profile.
        return IsSafeStoredName(name) ? name : null;
    }

    /// <summary>
    /// Only the name the store itself produced may be read back off a profile: a flat
    /// name, nothing that could climb out of the store directory once it is combined
    /// with it. A crafted or damaged value is refused rather than followed.
    /// </summary>
    public static bool IsSafeStoredName(string name)
        => !string.IsNullOrWhiteSpace(name)
           && name.IndexOfAny(['/', '\\', ':', '\0']) < 0
           && !name.Contains("..", StringComparison.Ordinal)
           && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;

    /// <summary>
    /// Every attachment referenced by one profile. A stored name is meaningful only
    /// within its own target consulate, so references are always paired with it.
    /// </summary>
    public static IEnumerable<AttachmentRef> References(FormProfile profile)
        => (profile.Fields ?? [])
            .Select(StoredName)
            .Where(n => n is not null)
            .Select(n => new AttachmentRef(profile.ServiceId, n));

    /// <summary>How many profiles reference each attachment, across the whole store.</summary>
    public static Dictionary<AttachmentRef, int> Count(IEnumerable<FormProfile> profiles)
    {
        var counts = new Dictionary<AttachmentRef, int>();
        foreach (var reference in profiles.SelectMany(References))
        {
            // A profile referencing the same file from two fields counts twice, so a count is
            // field references, not distinct profiles.
            counts[reference] = counts.TryGetValue(reference, out var n) ? n + 1 : 1;
        }
        return counts;
    }

    /// <summary>
    /// Detaches the attachment a field points at and returns the profile to persist,
    /// together with the name of the file that may now be orphaned on disk (the caller
    /// — the store — deletes it AFTER the profile has been written, so a crash cannot
    /// leave a profile pointing at a file that is already gone).
    ///
    /// The field keeps its TYPE: only its value is detached. A file field never becomes
    /// a text field, so the form keeps offering an upload on which to reattach.
    /// </summary>
    public static ProfileMutation Remove(
        FormProfile profile,
        string fieldKey,
        IEnumerable<FormProfile> otherProfiles,
        DateTime nowUtc)
    {
        // The key alone is not enough: a text field sharing the key is skipped, so Remove returns
        // null rather than blanking a non-file field.
        var index = profile.Fields.FindIndex(f => f.Key == fieldKey
            && string.Equals(f.Type, "file", StringComparison.OrdinalIgnoreCase));
        if (index < 0) return null;

        var stored = StoredName(profile.Fields[index]);
        var fields = profile.Fields.ToList();
        // SelectedText is cleared along with Value so that no display name outlives the file it
        // described.
        fields[index] = fields[index] with { Value = string.Empty, SelectedText = null };
        var updated = profile with { Fields = fields, SavedAtUtc = nowUtc };

        // The orphan check runs against the updated profile, so another file field in this same
        // profile still using the name keeps the file.
        return new ProfileMutation(updated, OrphanOf(stored, updated, otherProfiles));
    }

    /// <summary>
    /// Swaps a file field's attachment for a freshly uploaded one. The old file is
    /// orphaned only if nothing still references it.
    /// </summary>
    public static ProfileMutation Replace(
        FormProfile profile,
        string fieldKey,
        string newStoredName,
        string displayName,
        IEnumerable<FormProfile> otherProfiles,
        DateTime nowUtc)
    {
        var index = profile.Fields.FindIndex(f => f.Key == fieldKey
            && string.Equals(f.Type, "file", StringComparison.OrdinalIgnoreCase));
        // An unsafe new name is refused before anything changes, so the old attachment is never
        // detached in favour of an unreadable reference.
        if (index < 0 || !IsSafeStoredName(newStoredName)) return null;

        var stored = StoredName(profile.Fields[index]);
        var fields = profile.Fields.ToList();
        fields[index] = fields[index] with { Value = Prefix + newStoredName, SelectedText = displayName };
        var updated = profile with { Fields = fields, SavedAtUtc = nowUtc };
        // Re-uploading under the same stored name must not report it as orphaned, or the caller
        // would delete the file just attached.
        var orphan = string.Equals(stored, newStoredName, StringComparison.Ordinal)
            ? null
            : OrphanOf(stored, updated, otherProfiles);
        return new ProfileMutation(updated, orphan);
    }

    private static string OrphanOf(string oldName, FormProfile updated, IEnumerable<FormProfile> others)
    {
        if (oldName is null) return null;
        var oldRef = new AttachmentRef(updated.ServiceId, oldName);
        // A reference can only match under the updated profile's ServiceId, so another profile of
        // that service still using the name keeps the file.
        return References(updated).Contains(oldRef)
               || others.SelectMany(References).Contains(oldRef)
            ? null
            : oldName;
    }

    /// <summary>
    /// What deleting <paramref name="target"/> would sweep up: the attachments it
    /// references that are not found among the references collected from the other
    /// profiles, and how many would survive.
    /// </summary>
    public static ProfileDeletionPlan PlanDeletion(FormProfile target, IEnumerable<FormProfile> allProfiles)
    {
        // The target itself is left out, so its own references never keep its files alive.
        var elsewhere = allProfiles
            .Where(p => !ReferenceEquals(p, target))
            .SelectMany(References)
            .ToHashSet();

        var delete = new List<AttachmentRef>();
        var kept = 0;
        // Distinct stops two fields sharing one file from producing a duplicate delete entry, or
        // counting twice in KeptCount.
        foreach (var reference in References(target).Distinct())
        {
            if (elsewhere.Contains(reference)) kept++;
            else delete.Add(reference);
        }
        return new ProfileDeletionPlan(delete, kept);
    }
}

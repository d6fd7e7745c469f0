namespace NorriTo.Profiles;

/// <summary>One profile file in the store: its canonical id, its path, the profile (null when it cannot be read) and its times.</summary>
public sealed record StoredProfile(
    string ServiceId,
    string FilePath,
    FormProfile? Profile,
    DateTime FirstSavedUtc,
    DateTime SavedAtUtc);

/// <summary>The outcome of attaching or detaching a file, with the profile as saved on success.</summary>
public sealed record AttachmentOperationResult(AttachmentStatus Status, FormProfile? Profile);

/// <summary>Why an attachment operation succeeded or not.</summary>
public enum AttachmentStatus
{
    Ok,
    ProfileNotFound,
    FieldNotFound,
    ReadFailed,
    WriteFailed,
    Empty,
    TooLarge,
    TypeNotAllowed,
}

/// <summary>The verdict of <see cref="AttachmentRules.Validate"/>.</summary>
public enum AttachmentCheck
{
    Ok,
    TypeNotAllowed,
    Empty,
    TooLarge,
}

/// <summary>What a profile deletion removed, kept and failed to remove.</summary>
public sealed record DeleteResult(bool ProfileDeleted, int FilesDeleted, int FilesKeptShared, int Failures);

using System.Security.Cryptography;
using System.Text.Json;
using NorriTo.Profiles;
using NorriTo.Storage;

namespace NorriTo.Services;

/// <summary>
/// Files the form-capture bridge hands over: the captured form, and the payload and
/// every contact document attached to it — as received, encoding intact.
/// </summary>
public sealed record FileCaptureMessage(
    string ServiceId,
    string ConsulateId,
    string Key,
    string Name,
    string FileName,
    string DataBase64);

/// <summary>A stored file with its size and hash.</summary>
public sealed record CapturedAttachment(string StoredFileName, int Length, string Hash);

/// <summary>The saved portal login.</summary>
public sealed record SavedLogin(string Email, string Password);

/// <summary>
/// The companion's saved login, one file containing Email+Password as a JSON
/// object, protected with DPAPI for the current user. The file's <i>presence</i> is the
/// feature's on/off state.
/// </summary>
public sealed class CredentialVault
{
    /// <summary>
    /// The path is neither checked nor created here. The file may be absent until Save runs.
    /// </summary>
    public CredentialVault(string path) => Path = path;

    public string Path { get; }

    /// <summary>A login is saved (even when either half of it happens to be empty).</summary>
    public bool Exists => File.Exists(Path);

    /// <summary>Throws on a file that is unreadable or not a login.</summary>
    public SavedLogin? Read() =>
        JsonSerializer.Deserialize<SavedLogin>(
            ProtectedData.Unprotect(File.ReadAllBytes(Path), null, DataProtectionScope.CurrentUser));

    /// <summary>
    /// Reads the login, or <c>null</c> when none is saved, reporting — out of band, so the
    /// caller's status line is not overwritten — when a login is saved but unreadable.
    /// </summary>
    public SavedLogin? TryRead(Action<string>? failure = null)
    {
        try
        {
            // Read can itself return null when the decrypted JSON is the literal null. That case
            // is not reported through the callback.
            return Read();
        }
        catch (Exception exception)
        {
            // Any failure, including a malformed or undecryptable file, returns null here, so
            // callers see the same result as no login. Only the exception's type name reaches the
            // callback.
            failure?.Invoke(exception.GetType().Name);
            return null;
        }
    }

    /// <summary>
    /// The Protect output can be unprotected only by the same Windows user. Because the file's
    /// presence alone turns the feature on, the write goes through AtomicFile.
    /// </summary>
    public void Save(SavedLogin login) =>
        AtomicFile.WriteAllBytes(Path, ProtectedData.Protect(
            JsonSerializer.SerializeToUtf8Bytes(login), null, DataProtectionScope.CurrentUser));

    /// <summary>Removes the file; missing is not an error.</summary>
    public void Delete() => File.Delete(Path);
}

/// <summary>
/// Record equality compares Fields by list reference, not by its contents.
/// </summary>
public sealed record FormCaptureMessage(
    string Type,
    string ServiceId,
    string ConsulateId,
    List<FormFieldValue> Fields);

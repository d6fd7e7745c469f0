/*
 * Keeps the license record either in memory or in an encrypted per-user file, and both stores hand
 * out and take in copies, so a caller holding a returned object can't change what is stored. The
 * file store turns the record into JSON, encrypts it with DPAPI for the current Windows user plus
 * a fixed entropy, and swallows every exception: Load returns null and Save or Clear raise nothing
 * when disk or decryption fails.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using NorriTo.Storage;

namespace NorriTo.Licensing;

public sealed class StoredLicense
{
    public int Version { get; set; } = 1;
    public string Token { get; set; } = "";

    public DateTimeOffset LastVerifiedAt { get; set; }

    public DateTimeOffset ServerTime { get; set; }

    public DateTimeOffset HighWaterAt { get; set; }

    public bool Revoked { get; set; }

    /// <summary>
    /// A shallow copy is enough, because every property is a value type or an immutable string.
    /// </summary>
    public StoredLicense Clone() => (StoredLicense)MemberwiseClone();
}

public sealed class MemoryLicenseStore : ILicenseStore
{
    public StoredLicense? Value { get; set; }
    public StoredLicense? Load() => Value?.Clone();
    public void Save(StoredLicense value) => Value = value.Clone();
    public void Clear() => Value = null;
}

public sealed class DpapiLicenseStore : ILicenseStore
{
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("NorriTo.license.v1");
    private readonly string _path;
    public DpapiLicenseStore(string path) { _path = path; }
    public static string DefaultPath() => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NorriTo", "license.dat");

    public StoredLicense? Load()
    {
        try
        {
            if (!File.Exists(_path)) return null;
            var dto = JsonSerializer.Deserialize<StoredLicense>(ProtectedData.Unprotect(File.ReadAllBytes(_path), Entropy, DataProtectionScope.CurrentUser));
            // A JSON null, or a Token that is null or empty, is read as no license at all.
            return dto is { Token.Length: > 0 } ? dto : null;
        }
        catch { return null; }
    }

    public void Save(StoredLicense value)
    {
        try
        {
            var bytes = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(value), Entropy, DataProtectionScope.CurrentUser);
            AtomicFile.WriteAllBytes(_path, bytes);
        }
        catch { }
    }

    public void Clear()
    {
        try { if (File.Exists(_path)) File.Delete(_path); } catch { }
    }
}

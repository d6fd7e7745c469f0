// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), compiled only off
// Windows, where the real package throws PlatformNotSupportedException. It really protects the
// bytes for the current user: AES-GCM under a random per-user key kept in the user's profile
// (readable by that user only), with the optional entropy bound in as associated data.
// Unprotect throws CryptographicException for bytes it did not protect or for other entropy.
namespace System.Security.Cryptography;

/// <summary>Whose key protects the data; the stand-in keeps one key per user for both scopes.</summary>
internal enum DataProtectionScope
{
    CurrentUser,
    LocalMachine,
}

/// <summary>Protects bytes so that only the same user can read them back.</summary>
internal static class ProtectedData
{
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private static readonly object KeyLock = new();

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var output = new byte[NonceSize + TagSize + userData.Length];
        using var aes = new AesGcm(UserKey(), TagSize);
        aes.Encrypt(nonce, userData, output.AsSpan(NonceSize + TagSize), output.AsSpan(NonceSize, TagSize), optionalEntropy);
        nonce.CopyTo(output, 0);
        return output;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < NonceSize + TagSize)
            throw new CryptographicException("The data was not protected by this user.");
        var plain = new byte[encryptedData.Length - NonceSize - TagSize];
        using var aes = new AesGcm(UserKey(), TagSize);
        // A wrong key, changed bytes or other entropy fail the tag check (a CryptographicException).
        aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize),
            encryptedData.AsSpan(NonceSize, TagSize), plain, optionalEntropy);
        return plain;
    }

    /// <summary>The user's key, made on first use in the user's profile.</summary>
    private static byte[] UserKey()
    {
        var path = IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            ".norrito-dataprotection", "user.key");
        lock (KeyLock)
        {
            if (IO.File.Exists(path)) return IO.File.ReadAllBytes(path);
            IO.Directory.CreateDirectory(IO.Path.GetDirectoryName(path)!);
            var key = RandomNumberGenerator.GetBytes(32);
            var options = new IO.FileStreamOptions { Mode = IO.FileMode.CreateNew, Access = IO.FileAccess.Write };
            if (!OperatingSystem.IsWindows()) options.UnixCreateMode = IO.UnixFileMode.UserRead | IO.UnixFileMode.UserWrite;
            using (var stream = new IO.FileStream(path, options))
            {
                stream.Write(key);
            }
            return key;
        }
    }
}

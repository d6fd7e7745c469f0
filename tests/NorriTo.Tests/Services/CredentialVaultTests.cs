using NorriTo.Services;

namespace NorriTo.Tests.Services;

public class CredentialVaultTests
{
    [Fact]
    public void SavedLoginReadsBackAndDeleteTurnsTheFeatureOff()
    {
        using var dir = new TempDir();
        var vault = new CredentialVault(dir.File("login.bin"));

        vault.Save(new SavedLogin("ana@example.com", "s3cret"));

        Assert.True(vault.Exists);
        // A second vault on the same path reads the file itself, so the login outlives the
        // instance that wrote it.
        Assert.Equal(new SavedLogin("ana@example.com", "s3cret"), new CredentialVault(vault.Path).Read());
        vault.Delete();
        Assert.False(vault.Exists);
        Assert.Null(vault.TryRead());
    }

    [Fact]
    public void TryReadOfADamagedFileGivesNullAndReportsTheExceptionType()
    {
        using var dir = new TempDir();
        var vault = new CredentialVault(dir.File("login.bin"));
        vault.Save(new SavedLogin("ana@example.com", "s3cret"));
        var bytes = File.ReadAllBytes(vault.Path);
        // Flipping the last byte damages the file. TryRead must then give null and report the same
        // exception type that Read throws.
        bytes[^1] ^= 0xFF;
        File.WriteAllBytes(vault.Path, bytes);

        string? reported = null;
        var login = vault.TryRead(name => reported = name);

        Assert.Null(login);
        Assert.Equal(Assert.ThrowsAny<Exception>(() => vault.Read()).GetType().Name, reported);
    }
}

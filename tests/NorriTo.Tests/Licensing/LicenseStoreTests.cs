using NorriTo.Licensing;

namespace NorriTo.Tests.Licensing;

public class LicenseStoreTests
{
    [Fact]
    public void DpapiStoreKeepsTheLicenceAcrossInstances()
    {
        using var dir = new TempDir();
        var path = dir.File("license.dat");
        // The revoked flag and verification time must survive the round trip too.
        var saved = new StoredLicense { Token = "a.b.c", LastVerifiedAt = DateTimeOffset.UnixEpoch.AddDays(1), Revoked = true };

        ILicenseStore store = new DpapiLicenseStore(path);
        store.Save(saved);
        // A fresh instance reads the file, so nothing rides on memory.
        var loaded = new DpapiLicenseStore(path).Load();

        Assert.NotNull(loaded);
        Assert.Equal("a.b.c", loaded.Token);
        Assert.Equal(saved.LastVerifiedAt, loaded.LastVerifiedAt);
        Assert.True(loaded.Revoked);
        // The file holds protected bytes, not the token in clear.
        Assert.DoesNotContain("a.b.c", File.ReadAllText(path));

        store.Clear();
        Assert.Null(store.Load());
    }

    [Fact]
    public void DpapiStoreLoadsCorruptFilesAndEmptyTokensAsNothing()
    {
        using var dir = new TempDir();
        var path = dir.File("license.dat");
        var store = new DpapiLicenseStore(path);

        // A saved empty token loads as no licence.
        store.Save(new StoredLicense { Token = "" });
        Assert.Null(store.Load());

        // Five bytes that were never protected load as null rather than throwing.
        File.WriteAllBytes(path, [1, 2, 3, 4, 5]);
        Assert.Null(store.Load());
    }

    [Fact]
    public void MemoryStoreHandsOutCopies()
    {
        ILicenseStore store = new MemoryLicenseStore();
        var saved = new StoredLicense { Token = "t" };
        store.Save(saved);
        // Save and Load both copy, so changes on either side do not reach the store.
        saved.Token = "changed";

        var loaded = store.Load()!;
        loaded.Token = "changed too";

        Assert.Equal("t", store.Load()!.Token);
        store.Clear();
        Assert.Null(store.Load());
    }
}

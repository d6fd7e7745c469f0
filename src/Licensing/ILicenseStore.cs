namespace NorriTo.Licensing;

/// <summary>Where the licence is kept between runs.</summary>
public interface ILicenseStore
{
    /// <summary>The stored licence, or null when there is none (or it cannot be read).</summary>
    StoredLicense? Load();

    void Save(StoredLicense value);

    void Clear();
}

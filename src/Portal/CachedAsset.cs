namespace NorriTo.Portal;

/// <summary>A stored copy of a site file and the content type it was served with.</summary>
public sealed record CachedAsset(byte[] Body, string ContentType);

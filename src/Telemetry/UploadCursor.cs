namespace NorriTo.Telemetry;

/// <summary>
/// How far the upload reader has got: <see cref="File"/> ("" before the first file) and <see cref="Offset"/>, where
/// the next pass starts.
/// </summary>
public sealed record UploadCursor(string File, long Offset);

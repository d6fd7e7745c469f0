using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace NorriTo.Profiles;

/// <summary>
/// Admission rules for a recordal attachment, enforced by the host before anything is
/// persisted or forwarded. Pure and total: no I/O, no clock, so the table below is
/// testable without a form, a disk, or a native message.
///
/// What is asserted here, and what it is NOT asserted against:
/// - A consular service's supporting document is a PDF of at most 1 MiB.
/// - A file cannot be judged from its bytes in general, so the extension is the test
///   that may reject on its own; the signature is checked only where a caller has the
///   bytes, and only ever against a claim that is already visible.
/// </summary>
public static class AttachmentRules
{
    /// <summary>Largest attachment a recordal attribution will hold.</summary>
    public const long MaxBytes = 1 * 1024 * 1024;

    /// <summary>
    /// The bound on how far into the header the PDF tag is searched, keeping the scan cheap when
    /// the whole file is passed.
    /// </summary>
    private const int ScanWindow = 1024;

    /// <summary>The only types a recordal attribution carries.</summary>
    public static readonly IReadOnlyList<string> AllowedExtensions =
        [
            ".pdf",
        ];

    /// <summary>
    /// The comparison is case-insensitive: "CV.PDF" passes. A null or extensionless name yields ""
    /// and is rejected.
    /// </summary>
    public static bool IsAllowedExtension(string fileName)
        => AllowedExtensions.Contains(Path.GetExtension(fileName ?? string.Empty).ToLowerInvariant());

    /// <summary>
    /// Judges a candidate file. Order is deliberate: the type check comes first, so a
    /// disallowed type is reported as such even when its contents are unreadable.
    ///
    /// <paramref name="header"/> is the leading bytes of the file, and is optional:
    /// omitted, the extension alone substantiates the claim; present, the bytes must
    /// substantiate it too.
    /// </summary>
    public static AttachmentCheck Validate(string fileName, long length, ReadOnlySpan<byte> header = default)
    {
        if (!IsAllowedExtension(fileName)) return AttachmentCheck.TypeNotAllowed;
        // Zero or a negative length is rejected as empty, so a PDF-named empty file never reaches
        // the size or signature checks.
        if (length <= 0) return AttachmentCheck.Empty;
        // The limit is inclusive: exactly 1,048,576 bytes passes, and 1,048,577 is too large.
        if (length > MaxBytes) return AttachmentCheck.TooLarge;
        // An empty header skips the signature test entirely, so a caller that passes no bytes is
        // judged on extension and size alone.
        if (!header.IsEmpty && !LooksLikePdf(header)) return AttachmentCheck.TypeNotAllowed;
        return AttachmentCheck.Ok;
    }

    /// <summary>
    /// True when the leading bytes open a genuine PDF.
    ///
    /// Some producers prepend a few bytes before the tag, so it is searched for near
    /// the start rather than demanded at byte 0. <paramref name="header"/> may be the
    /// whole file, so the search is bounded to the first 1 KiB.
    /// </summary>
    public static bool LooksLikePdf(ReadOnlySpan<byte> header)
    {
        var window = header[..Math.Min(header.Length, ScanWindow)];
        // The tag may start anywhere inside the window, but must fit entirely within it. A tag
        // beginning at byte 1020 is not found.
        return window.IndexOf("%PDF-"u8) >= 0;
    }
}

using System;
using System.Collections.Generic;

namespace NorriTo.Licensing;

/// <summary>
/// The public license-signing keys by kid.
/// </summary>
public static class LicenseKeys
{
    /// <summary>The production signing kid.</summary>
    public const string ProductionKid = "k1";

    /// <summary>Public Ed25519 key (X.509 SubjectPublicKeyInfo / SPKI, base64).</summary>
    public const string ProductionPublicKeySpkiBase64 = "MCowBQYDK2VwAyEArmXu3qL1ZE3+l6ZfxW2r3iYMT5/gIrr/p5Qbn7iK/2w=";

    /// <summary>
    /// The kid lookup is ordinal and case-sensitive, so "K1" finds no key.
    /// </summary>
    private static Dictionary<string, string> Build() =>
        new(StringComparer.Ordinal) { [ProductionKid] = ProductionPublicKeySpkiBase64 };

    /// <summary>
    /// Built once at type initialisation; adding a key means adding an entry in Build.
    /// </summary>
    public static IReadOnlyDictionary<string, string> All { get; } = Build();
}

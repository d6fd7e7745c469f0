using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace NorriTo.Licensing;

/// <summary>Why a token (and the store that carried it) failed. Ok / !Ok is just success here.</summary>
public enum TokenFailure
{
    None,
    Malformed,
    BadAlg,
    UnknownKid,
    BadSignature,
    /// <summary>Signature checks out but the token names a different device.</summary>
    DeviceMismatch,
    /// <summary>Past the pass expiry.</summary>
    Expired,

    Revoked,
    TamperSuspected,
    StoreCorrupt,
    UnknownStoreVersion,
    DeviceMismatchStore,
    FreeUsed,
    ReplayedCounter,
    InstallTimeSkew,
}

public sealed record TokenClaims(
    string LicenseId,
    string Plan,
    DateTimeOffset? ExpiresAt,
    string Device,
    DateTimeOffset IssuedAt,
    DateTimeOffset ExpAt);

public sealed record TokenVerification(TokenFailure Failure, TokenClaims? Claims)
{
    public bool Ok => Failure == TokenFailure.None;
}

/// <summary>
/// Ed25519 token verification (BouncyCastle). Each segment is base64url without padding, and the
/// signature covers the exact header segment, ".", payload segment. Rejects an alg other than EdDSA.
/// UnknownKid rather than BadSignature for a kid that is not in the map at all, so a host can tell
/// deploy skew from forgery.
/// </summary>
public static class TokenVerifier
{
    /// <summary>
    /// Verify a license token. No exception escapes; any malformed input is Failure = Malformed.
    /// device is compared to the token's dev claim; expiry is only checked when now is given.
    /// </summary>
    public static TokenVerification Verify(
        string token, IReadOnlyDictionary<string, string> publicKeys, string? device, DateTimeOffset? now)
    {
        // The catch-all turns bad base64, bad JSON and a null token into Malformed, so callers
        // never see an exception.
        try
        {
            string[] segs = token.Split('.');
            if (segs.Length != 3) return Fail(TokenFailure.Malformed);

            using JsonDocument hdoc = JsonDocument.Parse(Base64Url(segs[0]));
            // The signature is decoded before the kid is looked up, so a token whose signature
            // segment is not base64 is reported as Malformed, not UnknownKid.
            byte[] sig = Base64Url(segs[2]);
            if (hdoc.RootElement.ValueKind != JsonValueKind.Object) return Fail(TokenFailure.Malformed);
            if (Str(hdoc.RootElement, "alg") != "EdDSA") return Fail(TokenFailure.BadAlg);
            string? kid = Str(hdoc.RootElement, "kid");
            // A missing or non-string kid is treated the same as a kid absent from the map.
            if (kid is null || !publicKeys.TryGetValue(kid, out string? spki)) return Fail(TokenFailure.UnknownKid);

            // The signed bytes are the two segments exactly as received, not re-encoded JSON, so
            // any change to their text breaks the signature.
            byte[] signingInput = System.Text.Encoding.ASCII.GetBytes(segs[0] + "." + segs[1]);
            // The signature is checked before the payload is parsed, so no claim from an unsigned
            // payload is ever read.
            if (!VerifySignature(spki, signingInput, sig)) return Fail(TokenFailure.BadSignature);

            using JsonDocument pdoc = JsonDocument.Parse(Base64Url(segs[1]));
            var p = pdoc.RootElement;
            string? license = Str(p, "lic");
            string? plan = Str(p, "plan");
            string? dev = Str(p, "dev");
            // lic, plan and dev must be JSON strings and exp and iat must be integers; anything
            // else is Malformed, even after a valid signature.
            if (license is null || plan is null || dev is null
                || !p.TryGetProperty("exp", out var expEl) || !expEl.TryGetInt64(out long exp)
                || !p.TryGetProperty("iat", out var iatEl) || !iatEl.TryGetInt64(out long iat))
                return Fail(TokenFailure.Malformed);

            DateTimeOffset? expPass = null;
            // exp_pass is optional; when it is present but not a string, it is ignored rather than
            // rejected.
            if (p.TryGetProperty("exp_pass", out var expPassEl) && expPassEl.ValueKind == JsonValueKind.String)
            {
                if (!DateTimeOffset.TryParse(expPassEl.GetString(), CultureInfo.InvariantCulture,
                        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsed))
                    return Fail(TokenFailure.Malformed);
                expPass = parsed;
            }

            var claims = new TokenClaims(
                license, plan, expPass, dev, DateTimeOffset.FromUnixTimeSeconds(iat), DateTimeOffset.FromUnixTimeSeconds(exp));

            // Expiry uses exp_pass, not exp, and only when now is given; a token without exp_pass
            // never expires here.
            if (now is DateTimeOffset n && claims.ExpiresAt is DateTimeOffset e && e <= n)
                return new TokenVerification(TokenFailure.Expired, claims);
            // This is an ordinal, case-sensitive comparison. dev is never null at this point, so a
            // null device always gives DeviceMismatch.
            if (!string.Equals(dev, device, StringComparison.Ordinal))
                return new TokenVerification(TokenFailure.DeviceMismatch, claims);

            return new TokenVerification(TokenFailure.None, claims);
        }
        catch
        {
            return Fail(TokenFailure.Malformed);
        }
    }

    private static TokenVerification Fail(TokenFailure f) => new(f, null);

    private static string? Str(JsonElement el, string name) =>
        el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>Ed25519 verify against an SPKI-DER base64 key. Null/blank key fails closed.</summary>
    internal static bool VerifySignature(string spkiBase64, byte[] message, byte[] signature)
    {
        try
        {
            // Ed25519 signatures are always 64 bytes; any other length is rejected before key
            // parsing.
            if (signature.Length != 64) return false;
            // A key that parses as SPKI but is not Ed25519 fails rather than throwing.
            if (PublicKeyFactory.CreateKey(Convert.FromBase64String(spkiBase64))
                    is not Ed25519PublicKeyParameters ed) return false;
            var verifier = new Ed25519Signer();
            verifier.Init(false, ed);
            verifier.BlockUpdate(message, 0, message.Length);
            return verifier.VerifySignature(signature);
        }
        catch
        {
            return false;
        }
    }

    internal static byte[] Base64Url(string s)
    {
        string b = s.Replace('-', '+').Replace('_', '/');
        // Restores the stripped padding. For example, 6 characters get 2 '=' to make 8, and 8
        // characters get none. A length of 1 mod 4 still fails in FromBase64String.
        b = b.PadRight(b.Length + (4 - b.Length % 4) % 4, '=');
        return Convert.FromBase64String(b);
    }
}

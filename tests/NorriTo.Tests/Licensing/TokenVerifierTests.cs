using NorriTo.Licensing;

namespace NorriTo.Tests.Licensing;

public class TokenVerifierTests
{
    /// <summary>
    /// One key signs every token here, and its Keys set is the only set Verify trusts, except in
    /// the production-key test.
    /// </summary>
    private static readonly TestSigningKey Key = new();
    /// <summary>
    /// The default exp, 1700000000, lies years before Now and the default exp_pass a month after
    /// it, so a token only passes if expiry comes from exp_pass.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 12, 13, 10, 0, 0, TimeSpan.Zero);
    private const string Header = """{"alg":"EdDSA","kid":"t1"}""";

    /// <summary>
    /// passExpiry and exp are spliced in as raw JSON, so passing "null" gives a JSON null rather
    /// than a string.
    /// </summary>
    private static string Payload(string passExpiry = "\"2027-01-13T00:00:00Z\"", string exp = "1700000000") =>
        $$"""{"lic":"L-1","plan":"complete","dev":"dev-1","iat":1600000000,"exp":{{exp}},"exp_pass":{{passExpiry}}}""";

    [Fact]
    public void ASignedTokenVerifiesWithItsClaims()
    {
        var result = TokenVerifier.Verify(Key.Token(Header, Payload()), Key.Keys, "dev-1", Now);

        Assert.True(result.Ok);
        Assert.Equal(new TokenClaims("L-1", "complete", new DateTimeOffset(2027, 1, 13, 0, 0, 0, TimeSpan.Zero), "dev-1",
            DateTimeOffset.FromUnixTimeSeconds(1600000000), DateTimeOffset.FromUnixTimeSeconds(1700000000)), result.Claims);
    }

    [Fact]
    public void MalformedTokensNeverThrow()
    {
        var token = Key.Token(Header, Payload());
        // Token segments: header, payload, signature.
        var parts = token.Split('.');

        Assert.Equal(TokenFailure.Malformed, Verify(parts[0] + "." + parts[1]));
        Assert.Equal(TokenFailure.Malformed, Verify(parts[0] + "." + parts[1] + ".%%%"));
        Assert.Equal(TokenFailure.Malformed, Verify("%%%." + parts[1] + "." + parts[2]));
        // The header is valid JSON but not an object, which counts as Malformed rather than
        // BadAlg.
        Assert.Equal(TokenFailure.Malformed, Verify(Key.Token("[1]", Payload())));
        // The payload lacks iat and exp_pass, so it is Malformed even though the signature is
        // good.
        Assert.Equal(TokenFailure.Malformed, Verify(Key.Token(Header, """{"lic":"L-1","plan":"complete","dev":"dev-1","exp":1}""")));
        // A null token yields a Malformed result instead of throwing.
        Assert.Equal(TokenFailure.Malformed, Verify(null!));
    }

    [Fact]
    public void EachCheckHasItsFailure()
    {
        Assert.Equal(TokenFailure.BadAlg, Verify(Key.Token("""{"alg":"RS256","kid":"t1"}""", Payload())));
        // Kid lookup is case-sensitive: "T1" does not match "t1".
        Assert.Equal(TokenFailure.UnknownKid, Verify(Key.Token("""{"alg":"EdDSA","kid":"T1"}""", Payload())));

        var parts = Key.Token(Header, Payload()).Split('.');
        // The altered payload keeps the original signature, so only the signature check can catch
        // it.
        var changed = TestSigningKey.Base64Url(Payload().Replace("L-1", "L-2"));
        Assert.Equal(TokenFailure.BadSignature, Verify(parts[0] + "." + changed + "." + parts[2]));

        var mismatch = TokenVerifier.Verify(Key.Token(Header, Payload()), Key.Keys, "dev-2", Now);
        Assert.Equal(TokenFailure.DeviceMismatch, mismatch.Failure);
        // On a device mismatch the claims are still returned.
        Assert.NotNull(mismatch.Claims);
    }

    [Fact]
    public void ExpiryComesFromThePassAndOnlyWhenNowIsGiven()
    {
        var lapsed = Key.Token(Header, Payload(passExpiry: "\"2026-12-01T00:00:00Z\""));

        Assert.Equal(TokenFailure.Expired, TokenVerifier.Verify(lapsed, Key.Keys, "dev-1", Now).Failure);
        // A null now skips the expiry check entirely.
        Assert.Equal(TokenFailure.None, TokenVerifier.Verify(lapsed, Key.Keys, "dev-1", null).Failure);
        // exp is long past, but without exp_pass the token does not expire here.
        Assert.Equal(TokenFailure.None, TokenVerifier.Verify(Key.Token(Header, Payload(passExpiry: "null", exp: "1")), Key.Keys, "dev-1", Now).Failure);
    }

    [Fact]
    public void TheProductionKeysRefuseATokenSignedWithAnotherKey()
    {
        // A fresh test key claims the production kid, so only the signature check can reject the
        // token.
        var forged = new TestSigningKey(LicenseKeys.ProductionKid).Token("""{"alg":"EdDSA","kid":"k1"}""", Payload());

        Assert.Equal(TokenFailure.BadSignature, TokenVerifier.Verify(forged, LicenseKeys.All, "dev-1", Now).Failure);
    }

    private static TokenFailure Verify(string token) => TokenVerifier.Verify(token, Key.Keys, "dev-1", Now).Failure;
}

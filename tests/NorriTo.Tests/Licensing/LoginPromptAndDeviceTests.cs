using NorriTo.Licensing;

namespace NorriTo.Tests.Licensing;

public class LoginPromptAndDeviceTests
{
    [Fact]
    public void AManualLoginIsOfferedForSavingAndRecognisedLater()
    {
        var declined = PrenotamiEmailHasher.Hash(" New@Example.com");

        // Nothing saved plus an email and a password asks to save; an empty password asks nothing.
        Assert.Equal(CredentialsPromptCase.Save, CredentialsPrompt.Decide(false, null, null, "ana@example.com", "pw"));
        Assert.Equal("dialog.saveCredentials", CredentialsPrompt.DialogKey(CredentialsPromptCase.Save));
        Assert.Equal(CredentialsPromptCase.None, CredentialsPrompt.Decide(true, "new@example.com", "pw", "new@example.com", "pw", declined));
        // The hint keeps the first character and the domain, trimmed and lower-cased.
        Assert.Equal("a***@example.com", PrenotamiEmailHasher.MaskHint(" Ana@Example.com"));
        Assert.True(PreviousPassNotice.ShouldNotify(LicenseStatus.Anonymous, "ANA@example.com ", "ana@example.com", false, false));
        Assert.True(MarketingConsentText.ShouldAsk("unset"));
        // The consent value is compared with case.
        Assert.False(MarketingConsentText.ShouldAsk("Unset"));
    }

    [Fact]
    public void ThePromptCases()
    {
        Assert.Equal(CredentialsPromptCase.None, CredentialsPrompt.Decide(false, null, null, "ana@example.com", ""));
        // A blank saved email asks nothing.
        Assert.Equal(CredentialsPromptCase.None, CredentialsPrompt.Decide(true, " ", "pw", "ana@example.com", "pw"));
        // Emails match ignoring case and spaces, but passwords are compared with case.
        Assert.Equal(CredentialsPromptCase.UpdatePassword, CredentialsPrompt.Decide(true, "ANA@example.com", "pw", "ana@example.com ", "PW"));
        Assert.Equal(CredentialsPromptCase.ReplaceAccount, CredentialsPrompt.Decide(true, "ana@example.com", "pw", "bob@example.com", "pw"));
        // A declined replace for this very address is not asked again; for another address it is.
        var declined = PrenotamiEmailHasher.Hash("bob@example.com");
        Assert.Equal(CredentialsPromptCase.None, CredentialsPrompt.Decide(true, "ana@example.com", "pw", "BOB@example.com", "pw", declined));
        Assert.Equal(CredentialsPromptCase.ReplaceAccount, CredentialsPrompt.Decide(true, "ana@example.com", "pw", "eve@example.com", "pw", declined));
    }

    [Fact]
    public void MaskHintsAndPreviousPassNotice()
    {
        // No local part, two "@" or an empty domain give no hint.
        Assert.Null(PrenotamiEmailHasher.MaskHint("@example.com"));
        Assert.Null(PrenotamiEmailHasher.MaskHint("a@b@c"));
        Assert.Null(PrenotamiEmailHasher.MaskHint("ana@"));
        // The emoji is two UTF-16 units and is kept whole.
        Assert.Equal("😀***@x.io", PrenotamiEmailHasher.MaskHint("😀abc@x.io"));
        // The notice is only for an anonymous status, and either flag suppresses it.
        Assert.False(PreviousPassNotice.ShouldNotify(LicenseStatus.Clear, "a@b.co", "a@b.co", false, false));
        Assert.False(PreviousPassNotice.ShouldNotify(LicenseStatus.Anonymous, "a@b.co", "a@b.co", true, false));
        Assert.False(PreviousPassNotice.ShouldNotify(LicenseStatus.Anonymous, "a@b.co", "a@b.co", false, true));
        // A blank email does not match null.
        Assert.False(PreviousPassNotice.SameEmail(" ", null));
    }

    [Fact]
    public void TheDeviceIdIsAStableHashOfTheMachine()
    {
        var id = DeviceId.Get();

        Assert.Equal(id, DeviceId.Get());
        // 64 lowercase hex digits, 32 bytes.
        Assert.Matches("^[0-9a-f]{64}$", id);
        // The machine value is trimmed and case-folded before hashing.
        Assert.Equal(DeviceId.FromMachineGuid("ABC-123 "), DeviceId.FromMachineGuid("abc-123"));
        // Off Windows the id hashes "fallback:" and the machine name.
        if (!OperatingSystem.IsWindows())
            Assert.Equal(DeviceId.FromMachineGuid("fallback:" + Environment.MachineName), id);
    }
}

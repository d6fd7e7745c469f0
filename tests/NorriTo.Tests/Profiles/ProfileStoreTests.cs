using System.Text;
using NorriTo.Profiles;

namespace NorriTo.Tests.Profiles;

public class ProfileStoreTests
{
    private static readonly DateTime T0 = new(2026, 12, 13, 10, 0, 0, DateTimeKind.Utc);

    private static FormProfile Profile(string serviceId, params FormFieldValue[] fields) => new(serviceId, "madrid", T0, [.. fields]);

    private static FormFieldValue FileField(string key, string value = "") => new(key, key, "file", value);

    private static string Pdf(TempDir dir, string name, string text = "one", int size = 0)
    {
        var path = dir.File(name);
        var body = Encoding.ASCII.GetBytes("%PDF-1.4\n" + text);
        // The header is padded with zero bytes up to size, so size must exceed the header length.
        File.WriteAllBytes(path, size > 0 ? body.Concat(new byte[size - body.Length]).ToArray() : body);
        return path;
    }

    [Fact]
    public void ProfilesAreSavedListedLabelledAndDeleted()
    {
        using var dir = new TempDir();
        var store = new ProfileStore(dir.File("profiles"));
        store.Save(Profile("svc-0042", new FormFieldValue("name", "Nome", "text", "Ana")));
        store.Save(Profile("7"));
        File.WriteAllText(dir.File("profiles/service-8.json"), "{broken");
        File.WriteAllText(dir.File("profiles/service-abc.json"), "{}");
        Directory.CreateDirectory(dir.File("snapshots/service-42"));
        File.WriteAllText(dir.File("snapshots/service-42/latest.json"), """{"fields":[{"key":"name","label":" Nome *"}]}""");

        // The prefix is stripped but leading zeros are kept, so "0042" and "42" are different
        // services.
        Assert.Equal("0042", store.TryLoad("0042")!.ServiceId);
        Assert.Null(store.TryLoad("42"));
        Assert.Null(store.TryLoad("x"));
        // A file that does not parse is still listed, with a null profile; a non-numeric service
        // file name is skipped.
        Assert.Equal(["0042", "7", "8"], store.LoadAll().Select(p => p.ServiceId).Order());
        Assert.Null(store.LoadAll().Single(p => p.ServiceId == "8").Profile);
        // The service key is reduced to its digits before the snapshot folder is found; the label
        // is only trimmed, so the asterisk stays.
        Assert.Equal("Nome *", store.LoadLabels(dir.File("snapshots"), "svc 42")["name"]);
        // An 11-digit service id is refused.
        Assert.Throws<ArgumentException>(() => store.Save(Profile("12345678901")));

        var deleted = store.DeleteAll();
        Assert.Equal((true, 0), (deleted.ProfileDeleted, deleted.Failures));
        Assert.Empty(store.LoadAll());
    }

    [Fact]
    public void AFileIsAttachedReplacedAndRemoved()
    {
        using var dir = new TempDir();
        var store = new ProfileStore(dir.File("profiles"));
        store.Save(Profile("4996", FileField("cv"), FileField("photo")));

        var first = store.ReplaceAttachment("4996", "cv", Pdf(dir, "cv.PDF"), T0);
        var firstBlob = AttachmentReferences.StoredName(first.Profile!.Fields[0])!;
        // The file name is kept in its original case.
        Assert.Equal((AttachmentStatus.Ok, "cv.PDF"), (first.Status, first.Profile.Fields[0].SelectedText));
        Assert.True(File.Exists(store.AttachmentPath("4996", firstBlob)));

        // The same file in a second field: replacing the first keeps the blob the second still uses.
        store.ReplaceAttachment("4996", "photo", Pdf(dir, "cv.PDF"), T0);
        var second = store.ReplaceAttachment("4996", "cv", Pdf(dir, "cv2.pdf", "two"), T0);
        Assert.Equal(AttachmentStatus.Ok, second.Status);
        Assert.True(File.Exists(store.AttachmentPath("4996", firstBlob)));

        var removed = store.RemoveAttachment("4996", "photo", T0);
        Assert.Equal(("", null), (removed.Profile!.Fields[1].Value, removed.Profile.Fields[1].SelectedText));
        // Removing the last field that used the blob deletes the file.
        Assert.False(File.Exists(store.AttachmentPath("4996", firstBlob)));
        // The field keeps its file type after removal.
        Assert.Equal("file", store.TryLoad("4996")!.Fields[1].Type);
    }

    [Fact]
    public void AttachmentsAreRefusedForEachReason()
    {
        using var dir = new TempDir();
        var store = new ProfileStore(dir.File("profiles"));
        store.Save(Profile("4996", FileField("cv"), new FormFieldValue("name", "Nome", "text", "")));
        var text = dir.File("cv.txt");
        File.WriteAllText(text, "%PDF-1.4");
        File.WriteAllBytes(dir.File("fake.pdf"), Encoding.ASCII.GetBytes("<html>"));
        File.WriteAllBytes(dir.File("empty.pdf"), []);

        // A .txt name is refused even with a PDF header, and a .pdf name without one is refused
        // too.
        Assert.Equal(AttachmentStatus.TypeNotAllowed, store.ReplaceAttachment("4996", "cv", text, T0).Status);
        Assert.Equal(AttachmentStatus.TypeNotAllowed, store.ReplaceAttachment("4996", "cv", dir.File("fake.pdf"), T0).Status);
        Assert.Equal(AttachmentStatus.Empty, store.ReplaceAttachment("4996", "cv", dir.File("empty.pdf"), T0).Status);
        // One byte over 1 MiB is too large.
        Assert.Equal(AttachmentStatus.TooLarge, store.ReplaceAttachment("4996", "cv", Pdf(dir, "big.pdf", size: 1024 * 1024 + 1), T0).Status);
        Assert.Equal(AttachmentStatus.ReadFailed, store.ReplaceAttachment("4996", "cv", dir.File("missing.pdf"), T0).Status);
        Assert.Equal(AttachmentStatus.FieldNotFound, store.ReplaceAttachment("4996", "name", Pdf(dir, "a.pdf"), T0).Status);
        Assert.Equal(AttachmentStatus.FieldNotFound, store.RemoveAttachment("4996", "nope", T0).Status);
        Assert.Equal(AttachmentStatus.ProfileNotFound, store.ReplaceAttachment("5000", "cv", Pdf(dir, "a.pdf"), T0).Status);
        // No refused attempt creates the attachments folder.
        Assert.False(Directory.Exists(store.AttachmentsDirectory("4996")));
    }

    [Fact]
    public void DeletingAProfileKeepsTheBlobAnotherServiceReferences()
    {
        using var dir = new TempDir();
        var store = new ProfileStore(dir.File("profiles"));
        store.Save(Profile("1", FileField("cv")));
        store.Save(Profile("2", FileField("cv")));
        var shared = AttachmentReferences.StoredName(store.ReplaceAttachment("1", "cv", Pdf(dir, "cv.pdf"), T0).Profile!.Fields[0])!;
        store.ReplaceAttachment("2", "cv", Pdf(dir, "cv.pdf"), T0);
        File.WriteAllText(Path.Combine(store.AttachmentsDirectory("1"), "stray.pdf"), "x");

        // The whole attachments folder goes, including a file no field refers to.
        var result = store.DeleteProfile("svc-1");

        Assert.Equal(new DeleteResult(true, 2, 0, 0), result);
        Assert.False(Directory.Exists(store.AttachmentsDirectory("1")));
        Assert.True(File.Exists(store.AttachmentPath("2", shared)));
        Assert.Equal(shared, AttachmentReferences.StoredName(store.TryLoad("2")!.Fields[0]));
        // Deleting the same service again still reports the profile as deleted.
        Assert.True(store.DeleteProfile("1").ProfileDeleted);
    }

    [Fact]
    public void AttachmentRulesAndReferences()
    {
        // The PDF header may start after a few leading bytes, and a size of exactly MaxBytes is
        // allowed.
        Assert.Equal(AttachmentCheck.Ok, AttachmentRules.Validate("CV.PDF", AttachmentRules.MaxBytes, "xx%PDF-1.7"u8));
        Assert.Equal(AttachmentCheck.TypeNotAllowed, AttachmentRules.Validate("cv", 10));
        // A header starting at byte 1020 runs past the first 1024 bytes and is not found.
        Assert.False(AttachmentRules.LooksLikePdf([.. new byte[1020], .. "%PDF-"u8]));

        var target = Profile("1", FileField("a", "attachment:x.pdf"), FileField("b", "attachment:x.pdf"),
            FileField("c", "Attachment:y.pdf"), new FormFieldValue("d", "d", "text", "attachment:z.pdf"),
            FileField("e", "attachment:../up.pdf"), FileField("f", "attachment:w.pdf"));
        var other = Profile("2", FileField("a", "attachment:w.pdf"));

        var plan = AttachmentReferences.PlanDeletion(target, [target, other]);

        // Duplicates count once; the capitalized prefix, a text field and a path with ".." are
        // ignored, and a file of another service is not shared.
        Assert.Equal([new AttachmentRef("1", "x.pdf"), new AttachmentRef("1", "w.pdf")], plan.FilesToDelete);
        Assert.Equal(0, plan.SharedKept);
        // Another profile of the same service still using a file keeps it.
        var sibling = Profile("1", FileField("a", "attachment:w.pdf"));
        var kept = AttachmentReferences.PlanDeletion(target, [target, sibling]);
        Assert.Equal([new AttachmentRef("1", "x.pdf")], kept.FilesToDelete);
        Assert.Equal(1, kept.SharedKept);
        // Removing a field whose file a sibling still uses deletes nothing.
        Assert.Null(AttachmentReferences.Remove(target, "f", [sibling], T0)!.FileToDelete);
        Assert.Equal(2, AttachmentReferences.Count([target])[new AttachmentRef("1", "x.pdf")]);
        // A text field cannot be removed as an attachment.
        Assert.Null(AttachmentReferences.Remove(target, "d", [], T0));
        // A stored name containing a path is refused.
        Assert.Null(AttachmentReferences.Replace(target, "a", "../x.pdf", "x", [], T0));
    }
}

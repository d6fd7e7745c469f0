using System.Text;
using System.Text.Json;
using NorriTo.Profiles;
using NorriTo.Services;

namespace NorriTo.Tests.Services;

public class FormProfileServiceTests
{
    /// <summary>
    /// The translator prefixes each key with "t:", so a user-facing message can be checked by its
    /// key. Log lines go to the optional list.
    /// </summary>
    private static FormProfileService Service(TempDir dir, List<string>? log = null) =>
        new(dir.File("profiles"), dir.File("snapshots"), key => "t:" + key, line => log?.Add(line));

    private static FormFieldValue Select(string key, string value, string? text) => new(key, key, "select-one", value, text);

    private static PageContext Context(string hidden, string consulate) =>
        PageContext.Resolve(hidden, [new HeaderCandidate(consulate)], "Listed name");

    [Fact]
    public void ACaptureIsMergedAndSavedWhenTheFormIsSubmitted()
    {
        using var dir = new TempDir();
        var service = Service(dir);
        service.ListedNames["4996"] = new ServiceNames("Listed name", "Listed consulate");

        service.MergeCapture("4996", "madrid", [new FormFieldValue("name", "Nome", "text", "Ana"), Select("city", "1", "Roma")]);
        // The later capture's city, "0" with no text, leaves "1" in place, while the name takes
        // the later value.
        service.MergeCapture("4996", "madrid", [Select("city", "0", null), new FormFieldValue("name", "Nome", "text", "Ana Maria")]);
        // The file name carries an unusual extension, yet the stored name still ends in ".pdf".
        var attached = service.CaptureAttachment(new FileCaptureMessage("4996", "madrid", "cv", "CV", "cv.P-D F",
            Convert.ToBase64String(Encoding.ASCII.GetBytes("%PDF-1.4"))))!;
        service.ApplyCapturedNames("4996", Context("Passaporto", "Consolato Generale di Madrid"));

        // Of these two URLs only the second counts as submitting. It saves the pending capture and
        // returns the service id.
        Assert.Null(service.SaveIfSubmitting(new Uri("https://prenotami.esteri.it/Services/Booking/4996/")));
        Assert.Equal("4996", service.SaveIfSubmitting(new Uri("https://prenotami.esteri.it/services/booking/4996")));

        var saved = service.Load("4996");
        Assert.Null(service.Pending);
        // Field order follows the first capture. An attachment field holds "attachment:" plus the
        // stored file name.
        Assert.Equal(["Ana Maria", "1", "attachment:" + attached.StoredFileName], saved.Fields.Select(f => f.Value));
        // The names resolved from the page replace the listed names set on ListedNames.
        Assert.Equal(("Passaporto", "Consolato Generale di Madrid"), (saved.ServiceName, saved.ConsulateName));
        Assert.EndsWith(".pdf", attached.StoredFileName);
        Assert.True(File.Exists(Path.Combine(service.AttachmentsDirectory("4996"), attached.StoredFileName)));
    }

    [Fact]
    public void MergingStartsFromTheSavedProfileOfTheSameConsulateOnly()
    {
        using var dir = new TempDir();
        var service = Service(dir);
        service.Save(new FormProfile("4996", "madrid", DateTime.UtcNow, [Select("city", "2", "Toledo")]));

        // A blank select keeps the saved "2" because merging starts from the saved profile of the
        // same consulate.
        service.MergeCapture("4996", "madrid", [Select("city", "", " ")]);
        Assert.Equal("2", service.Pending!.Fields.Single().Value);
        // Forgetting another service leaves this pending capture alone.
        service.Forget("5000");
        Assert.NotNull(service.Pending);
        service.Forget("4996");
        Assert.Null(service.Pending);

        // A different consulate starts from nothing, so the blank value stays "".
        service.MergeCapture("4996", "roma", [Select("city", "", null)]);
        Assert.Equal("", service.Pending!.Fields.Single().Value);
        service.SavePending();
        Assert.Equal("roma", service.Load("4996").ConsulateId);
        Assert.NotNull(service.Load("4996").FirstSavedUtc);

        // A code that is not numeric throws with the translated key as its message.
        Assert.Equal("t:error.invalidServiceCode", Assert.Throws<UserFacingException>(() => service.Has("abc")).Message);
        // A blank field key means no attachment is stored.
        Assert.Null(service.CaptureAttachment(new FileCaptureMessage("4996", "roma", " ", "n", "f.pdf", "AA==")));
    }

    [Fact]
    public void NamesFromThePageWinAndReachTheSavedProfile()
    {
        using var dir = new TempDir();
        var service = Service(dir);
        service.Save(new FormProfile("4996", "madrid", DateTime.UtcNow, []) { ServiceName = "Old", ConsulateName = "Old consulate" });

        // With no hidden service name the old one stays, and the header's consulate replaces the
        // old consulate.
        service.ApplyCapturedNames("4996", PageContext.Resolve(null, [new HeaderCandidate("Consolato Generale di Madrid")], "List"));

        var saved = service.Store.TryLoad("4996")!;
        Assert.Equal(("Old", "Consolato Generale di Madrid"), (saved.ServiceName, saved.ConsulateName));
    }

    [Fact]
    public void ASnapshotIsWrittenOncePerSignature()
    {
        using var dir = new TempDir();
        var log = new List<string>();
        var service = Service(dir, log);
        string Snapshot(string sig) => JsonSerializer.Serialize(new
        {
            serviceId = "svc-4996", sig, consulateId = "madrid", path = "/Services/Booking/4996", html = "<form/>",
            fields = new[] { new { key = "name", label = "Nome *" } },
        });

        // The folder name keeps only the digits of "svc-4996".
        var latest = Path.Combine(service.SnapshotsRoot, "service-4996", "latest.json");
        service.SaveSnapshot(Snapshot("a"), null);
        // The same signature with no context is written once, giving one log line.
        service.SaveSnapshot(Snapshot("a"), null);
        Assert.Single(log);
        // A context arriving later rewrites the snapshot once.
        service.SaveSnapshot(Snapshot("a"), Context("Passaporto", "Consolato di Madrid"));
        service.SaveSnapshot(Snapshot("a"), Context("Passaporto", "Consolato di Madrid"));
        Assert.Equal(2, log.Count);
        Assert.Contains("Consolato di Madrid", File.ReadAllText(latest));
        service.SaveSnapshot(Snapshot("b"), null);
        // This snapshot is not written, so the log stays at three lines.
        service.SaveSnapshot(JsonSerializer.Serialize(new { serviceId = "x", sig = "c", fields = Array.Empty<int>() }), null);

        Assert.Equal(3, log.Count);
        // History names end in the signature's hash: one per signature.
        Assert.Equal(2, Directory.GetFiles(Path.Combine(service.SnapshotsRoot, "service-4996", "history"), "*.json")
            .Select(f => f[^13..^5]).Distinct().Count());
        // Labels come back from the stored snapshot by field key.
        Assert.Equal("Nome *", service.Store.LoadLabels(service.SnapshotsRoot, "4996")["name"]);
        Assert.True(File.Exists(Path.Combine(service.SnapshotsRoot, "service-4996", "latest.html")));
    }
}

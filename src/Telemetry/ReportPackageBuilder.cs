using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace NorriTo.Telemetry;

// Junta o que o utilizador preencheu + o que a app recolheu num pacote {zip, sha}. Sem
// rede nenhuma. Cada texto passa pelo ReportSanitizer uma vez, à entrada.
//
// Format: ZIP (System.IO.Compression).
public static class ReportPackageBuilder
{
    /// <summary>
    /// Halving never takes a log below this many lines. Once a log is down to it, TrimOnce moves on
    /// to dropping whole entries.
    /// </summary>
    const int MinLogLines = 200;
    const string TrimmedMarker = "[... linhas anteriores removidas para caber no tamanho máximo ...]";

    /// <summary>
    /// 3 * 1024 * 1024 = 3,145,728 bytes. The limit is checked against the compressed ZIP, not the
    /// raw text.
    /// </summary>
    public const int DefaultMaxZipBytes = 3 * 1024 * 1024;
    /// <summary>
    /// 900 * 1024 = 921,600 bytes.
    /// </summary>
    public const int SmallMaxZipBytes = 900 * 1024;

    public const int MaxWhat = 4000;
    public const int MaxExpected = 2000;
    public const int MaxWhen = 200;

    sealed class Entry
    {
        public required string Section { get; init; }
        public required string Name { get; init; }
        /// <summary>For text entries. Always sanitized and kept in memory so the entry can be
        /// trimmed without re-reading the source file.</summary>
        public string? Text { get; set; }
        /// <summary>For binary entries (the screenshot).</summary>
        public byte[]? Bytes { get; set; }
        public int Masked { get; init; }
        public bool Truncated { get; set; }
    }

    public static ReportPackage Build(ReportDraft draft, ReportInputs inputs,
                                      ReportSanitizer sanitizer, DateTimeOffset now,
                                      int maxZipBytes = DefaultMaxZipBytes)
    {
        // Running count of masks across every entry, captured and updated by San. It becomes
        // TotalMasked, so it still includes masks from entries that trimming later drops.
        var total = 0;
        var entries = new List<Entry>();

        string San(string text, out int masked)
        {
            var r = sanitizer.Sanitize(text);
            masked = r.Masked;
            total += r.Masked;
            return r.Text;
        }

        // The narrative is sanitized once, here, and added first. TrimOnce never removes or
        // shortens the Report section.
        var body = San(BuildStatement(draft), out var bodyMasked);
        entries.Add(new Entry { Section = ReportSections.Report, Name = "relato.txt", Text = body, Masked = bodyMasked });

        foreach (var f in inputs.Files)
        {
            // Collected files are packed only for sections the user ticked in the draft.
            if (draft.Sections.Contains(f.Section))
            {
                entries.Add(new Entry
                {
                    Section = f.Section, Name = f.Name,
                    Text = San(f.Content, out var m), Masked = m,
                });
            }
        }

        // A missing or zero-length screenshot adds no entry, so the Screenshot section is not
        // listed as included.
        if (draft.Sections.Contains(ReportSections.Screenshot) && inputs.Screenshot is { Length: > 0 } png)
            // Not sanitized as text.
            entries.Add(new Entry { Section = ReportSections.Screenshot, Name = "captura.png", Bytes = png });

        var trimmed = false;
        var zip = Compose(entries, draft, inputs, now, trimmed);

        // Each round rebuilds the whole archive so the size is measured on real compressed bytes.
        // The guard caps the loop at 64 rebuilds, even if TrimOnce keeps reporting progress.
        for (var guard = 0; zip.Length > maxZipBytes && guard < 64; guard++)
        {
            if (!TrimOnce(entries)) break;  // nothing left to remove: ship it anyway
            trimmed = true;
            zip = Compose(entries, draft, inputs, now, trimmed);
        }

        // Size is the UTF-8 byte count of the text as packed, after any trimming, not its
        // compressed size.
        var items = entries.Select(e => new ReportItem(
            e.Section, e.Name, e.Bytes is null ? Encoding.UTF8.GetByteCount(e.Text ?? string.Empty) : e.Bytes.Length,
            e.Masked, e.Truncated, e.Text)).ToList();

        // "Incluído" = relato + any section actually packed. Sections that produced no entry
        // are NOT claimed as included.
        var included = ReportSections.All
            .Where(s => entries.Any(e => e.Section == s)).ToList();

        // The hash is taken over the exact bytes returned in Zip, written as lowercase hex.
        return new ReportPackage(
            Zip: zip,
            Sha256: Convert.ToHexString(SHA256.HashData(zip)).ToLowerInvariant(),
            Items: items,
            TotalMasked: total,
            Trimmed: trimmed,
            Sections: included);
    }

    // ------------------------------------------------------------------ narrative

    public static string BuildStatement(ReportDraft draft)
    {
        // Only refunds use the short form. Every other category gets the when, what and expected
        // layout.
        if (draft.Category != ReportCategories.Refund)
            return BuildGenericStatement(draft);

        var statement = string.Join("\n",
            "Categoria: refund",
            "",
            "Motivo do pedido:",
            Limit(draft.What, MaxWhat));
        // The usage summary is appended after a blank line only when refund data is present.
        return statement + (draft.Refund is { } refund ? "\n\n" + RefundStatement(refund) : string.Empty);
    }

    static string BuildGenericStatement(ReportDraft draft) => string.Join("\n",
        $"Categoria: {draft.Category}",
        $"Quando: {Limit(draft.When, MaxWhen)}",
        "",
        "O que aconteceu:",
        Limit(draft.What, MaxWhat),
        "",
        "O que esperava:",
        Limit(draft.Expected, MaxExpected));

    // Resumo de uso anexado a um pedido de reembolso; as datas vão em UTC.
    public static string RefundStatement(RefundRequestInfo refund)
    {
        var u = refund.Usage;
        var lines = new List<string>
        {
            "Resumo de uso (pedido de cancelamento e reembolso):",
            $"Fim do passe (UTC): {Utc(refund.PassExpiresAt)}",
            $"Vezes em que o app foi aberto: {u.Sessions}",
            $"Formulários abertos: {u.Forms}; enviados ao portal: {u.Submits}",
            $"Primeiro uso: {Utc(u.FirstUseAt)}; último: {Utc(u.LastUseAt)}",
            $"Agendamentos confirmados pelo portal: {u.Bookings.Count}",
        };
        // One indented line per confirmed booking, after the count line.
        lines.AddRange(u.Bookings.Select(b => $"  {Utc(b.At)} (ref {b.Ref})"));
        return string.Join("\n", lines);
    }

    /// <summary>
    /// A null value prints "-". Any other value is converted to UTC first, so the offset never
    /// appears in the text.
    /// </summary>
    internal static string Utc(DateTimeOffset? t) =>
        t is { } value ? value.UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture) : "-";

    public static string Limit(string text, int max)
    {
        // Null becomes empty. Whitespace is trimmed before the cut, so max counts only visible
        // content.
        var v = (text ?? string.Empty).Trim();
        return v.Length > max ? v[..max] : v;
    }

    // ------------------------------------------------------------------ size control

    // Escalation changes WHAT gets cut, not HOW: the package ships at any size. Never the
    // narrative. Returns false only when nothing is left to remove.
    static bool TrimOnce(List<Entry> entries)
    {
        // The screenshot is dropped first because it is the single largest piece and is never cut
        // partially.
        var shot = entries.FindIndex(e => e.Section == ReportSections.Screenshot);
        if (shot >= 0) { entries.RemoveAt(shot); return true; }

        // Only the longest log that still has more than MinLogLines lines is shortened, once per
        // call.
        foreach (var log in entries.Where(e => e.Section == ReportSections.Logs && e.Text is not null)
                                   .OrderByDescending(e => e.Text!.Length).ToList())
        {
            // A marker left by an earlier trim is not a log line, or a log already cut to
            // MinLogLines would be "shortened" to the same text on every call.
            var lines = log.Text!.Split('\n')[(log.Truncated ? 1 : 0)..];
            if (lines.Length > MinLogLines)
            {
                // Keeps the newest lines. With 1000 lines, 500 are kept. With 300 lines, 200 are
                // kept, because MinLogLines wins over half.
                var keep = Math.Max(MinLogLines, lines.Length / 2);
                // The marker goes on top so a reader knows older lines are missing.
                log.Text = $"{TrimmedMarker}\n" + string.Join('\n', lines[^keep..]);
                log.Truncated = true;
                return true;
            }
        }

        // Portal data is dropped whole, and only after no log can be halved any further.
        var portal = entries.FindIndex(e => e.Section == ReportSections.Portal);
        if (portal >= 0) { entries.RemoveAt(portal); return true; }

        // As a last resort, whole logs are removed, starting from the end of the list.
        var other = entries.FindLastIndex(e => e.Section == ReportSections.Logs);
        if (other >= 0) { entries.RemoveAt(other); return true; }

        return false;
    }

    // ------------------------------------------------------------------ packing

    static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    static byte[] Compose(IReadOnlyList<Entry> entries, ReportDraft draft, ReportInputs inputs,
                          DateTimeOffset now, bool trimmed)
    {
        // leaveOpen keeps ms usable after the archive is disposed. Disposing the archive writes
        // the central directory, so ToArray must run after this block.
        using var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (var e in entries)
                WriteEntry(zip, e.Name, e.Bytes ?? new UTF8Encoding(false).GetBytes(e.Text ?? string.Empty), now);

            // The manifest is built on every pass, so it describes only the entries actually
            // packed in this pass.
            var manifest = Manifest(entries, draft, inputs, now, trimmed);
            WriteEntry(zip, "manifest.json", new UTF8Encoding(false).GetBytes(manifest), now);
        }
        return ms.ToArray();
    }

    // LastWriteTime = now so the same inputs always produce the same bytes (same sha); the
    // central directory is written in insertion order, so the packer is deterministic.
    static void WriteEntry(ZipArchive archive, string name, byte[] data, DateTimeOffset now)
    {
        var entry = archive.CreateEntry(name, CompressionLevel.Optimal);
        entry.LastWriteTime = now;
        using var s = entry.Open();
        s.Write(data, 0, data.Length);
    }

    static string Manifest(IReadOnlyList<Entry> entries, ReportDraft draft, ReportInputs inputs,
                           DateTimeOffset now, bool trimmed) =>
        JsonSerializer.Serialize(new
        {
            format = 1,
            sanitizerVersion = ReportSanitizer.Version,
            quent = now.UtcDateTime.ToString("o"),
            appVersion = inputs.AppVersion,
            category = draft.Category,
            trimmed,
            entries = entries.Select(e => new
            {
                file = e.Name, section = e.Section,
                size = e.Bytes is null ? Encoding.UTF8.GetByteCount(e.Text ?? string.Empty) : e.Bytes.Length,
                masked = e.Masked, truncated = e.Truncated,
            }),
        }, JsonOptions);
}

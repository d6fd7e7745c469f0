using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace NorriTo.Telemetry;

/// <summary>Faz upload dos eventos de vaga locais para o servidor global. Erro de rede ou
/// resposta não-2xx mantém o cursor, e os eventos continuam disponíveis no arquivo local.</summary>
public sealed class VacancyEventUploader
{
    private const string CursorFileName = "upload-cursor.json";
    /// <summary>
    /// The cursor is reloaded on every pass, so a pass that only moves to the next month file also
    /// counts toward this limit.
    /// </summary>
    private const int MaxBatchesPerRun = 5; // 500 linhas por ciclo, no máximo

    private readonly string directory;
    private readonly HttpClient http;
    private readonly string endpoint;
    private readonly SemaphoreSlim gate = new(1, 1);

    public VacancyEventUploader(string directory, HttpClient http, string baseUrl)
    {
        this.directory = directory;
        this.http = http;
        endpoint = baseUrl.TrimEnd('/') + "/events";
    }

    public async Task<int> UploadPendingAsync(CancellationToken ct = default)
    {
        // Waiting zero ms means an overlapping call returns 0 at once instead of queueing behind
        // the running one.
        if (!await gate.WaitAsync(0, ct)) return 0; // ciclo anterior ainda rodando
        try
        {
            if (!Directory.Exists(directory)) return 0;
            var sent = 0;
            for (var batchNumber = 0; batchNumber < MaxBatchesPerRun; batchNumber++)
            {
                var cursor = LoadCursor();
                // Nome do arquivo de mês é yyyy-MM: ordem ordinal é ordem cronológica.
                var files = Directory.GetFiles(directory, "vagas-*.jsonl")
                    .Select(Path.GetFileName)
                    .OfType<string>()
                    .OrderBy(name => name, StringComparer.Ordinal)
                    .ToList();

                // Cursor num arquivo já apagado pela retenção: recomeça do mais antigo que
                // ainda existe (perde-se só o que a retenção já apagaria de qualquer jeito).
                var current = files.FirstOrDefault(name => string.CompareOrdinal(name, cursor.File) >= 0);
                if (current is null) return sent;
                // Moving to a later file always starts at offset 0, since the old offset belongs
                // to a different file.
                if (current != cursor.File) cursor = new UploadCursor(current, 0);

                var path = Path.Combine(directory, current);
                var batch = VacancyUploadBatch.Read(path, cursor.Offset, VacancyUploadBatch.MaxLines);

                // Zero lines also happens when the file has only a partial last line; the cursor
                // then moves on only if a later month file exists.
                if (batch.LinesConsumed == 0)
                {
                    // Arquivo acabou: passa para o próximo mês, se houver.
                    var next = files.FirstOrDefault(name => string.CompareOrdinal(name, current) > 0);
                    if (next is null) return sent;
                    SaveCursor(new UploadCursor(next, 0));
                    continue;
                }

                // A batch made only of invalid lines skips the POST but still moves the cursor
                // past them.
                if (batch.Items.Count > 0 && !await PostAsync(batch.Items, ct)) return sent;

                sent += batch.Items.Count;
                // The cursor is saved only after a successful POST, so a failure resends the same
                // batch next time.
                SaveCursor(new UploadCursor(current, batch.NextOffset));
            }
            return sent;
        }
        catch (Exception ex) when (ex is not OperationCanceledException) // falha de arquivo não derruba o ciclo
        {
            // File errors give 0 even if earlier batches were already sent this run; cancellation
            // still propagates.
            return 0;
        }
        finally
        {
            gate.Release();
        }
    }

    private async Task<bool> PostAsync(IReadOnlyList<VacancyUploadItem> items, CancellationToken ct)
    {
        try
        {
            using var content = new StringContent(VacancyUploadBatch.ToJson(items), Encoding.UTF8, "application/json");
            using var response = await http.PostAsync(endpoint, content, ct);
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return false;
        }
    }

    private UploadCursor LoadCursor()
    {
        try
        {
            var path = Path.Combine(directory, CursorFileName);
            if (File.Exists(path))
            {
                var cursor = JsonSerializer.Deserialize<UploadCursor>(File.ReadAllText(path));
                // A negative offset or empty file name is treated as unreadable and falls back to
                // the oldest file.
                if (cursor is not null && cursor.Offset >= 0 && !string.IsNullOrEmpty(cursor.File)) return cursor;
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // Cursor ilegível: recomeça do arquivo mais antigo.
        }
        return new UploadCursor("", 0);
    }

    private void SaveCursor(UploadCursor cursor)
    {
        Storage.AtomicFile.WriteAllText(Path.Combine(directory, CursorFileName), JsonSerializer.Serialize(cursor));
    }
}

using System.Text;

namespace NorriTo.Storage;

/// <summary>
/// Grava num arquivo temporário ao lado do destino e o move por cima, para que apenas arquivos completos sejam publicados
/// </summary>
public static class AtomicFile
{
    public static void WriteAllBytes(string path, byte[] bytes)
    {
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);

        // A unique temp name in the same folder keeps concurrent writers apart and lets the move
        // stay on one volume.
        var temp = $"{path}.{Guid.NewGuid():N}.tmp";
        try
        {
            File.WriteAllBytes(temp, bytes);
            // Overwriting the target by a move means readers see either the old content or the
            // new, never a partial write.
            File.Move(temp, path, overwrite: true);
        }
        finally
        {
            // The temp file remains only if the write or the move failed; cleanup errors are
            // ignored so the first exception surfaces.
            if (File.Exists(temp))
            {
                try { File.Delete(temp); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
    }

    public static void WriteAllText(string path, string content) =>
        WriteAllBytes(path, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false).GetBytes(content));
}

using System.Text;

namespace NorriTo.Storage;

/// <summary>
/// Grava linhas JSON em arquivos mensais dentro de uma pasta informada
/// </summary>
public sealed class MonthlyJsonl
{
    private static readonly UTF8Encoding Utf8 = new(encoderShouldEmitUTF8Identifier: false);
    private readonly Func<DateTime, string> fileNameForMonth;
    /// <summary>
    /// The lock orders appends only within this instance; another instance on the same folder is
    /// not covered.
    /// </summary>
    private readonly object sync = new();

    public MonthlyJsonl(string directory, Func<DateTime, string> fileNameForMonth)
    {
        Folder = directory;
        this.fileNameForMonth = fileNameForMonth;
    }

    /// <summary>
    /// Pasta onde os arquivos mensais são criados
    /// </summary>
    public string Folder { get; }

    /// <summary>
    /// Retorna o caminho do arquivo que deve receber uma marcação de horário UTC
    /// </summary>
    public string PathFor(DateTime utc) => Path.Combine(Folder, fileNameForMonth(utc.ToUniversalTime()));

    /// <summary>
    /// Acrescenta uma linha JSON no arquivo do mês correspondente
    /// </summary>
    public void Append(DateTime utc, string jsonLine)
    {
        lock (sync)
        {
            Directory.CreateDirectory(Folder);
            // A single '\n' ends every line; the upload reader splits on exactly this byte.
            File.AppendAllText(PathFor(utc), jsonLine + '\n', Utf8);
        }
    }
}

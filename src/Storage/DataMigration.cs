namespace NorriTo.Storage;

/// <summary>
/// Migra os dados do app do nome anterior para o atual na primeira execução em cada perfil Windows.
/// </summary>
internal static class DataMigration
{
    public const string Marker = ".migrated-from-previous-name";

    private static readonly string[] Files = ["login.bin", "preferences.json", "window-state.json"];
    private static readonly string[] Folders =
    [
        "FormProfiles",
        "FormSnapshots",
    ];

    public static void Migrate(string localAppData, string currentName, string previousName)
    {
        try
        {
            var source = Path.Combine(localAppData, previousName);
            var target = Path.Combine(localAppData, currentName);
            var marker = Path.Combine(target, Marker);
            // The marker makes this run once per profile; it is written even when nothing was
            // copied.
            if (File.Exists(marker) || !Directory.Exists(source)) return;

            // Anything already in the target folder blocks the whole copy, so existing data is
            // never mixed with old data.
            var targetWasEmpty = !Directory.Exists(target) || !Directory.EnumerateFileSystemEntries(target).Any();
            Directory.CreateDirectory(target);
            if (targetWasEmpty)
            {
                foreach (var file in Files)
                {
                    var from = Path.Combine(source, file);
                    var to = Path.Combine(target, file);
                    // Files are copied, not moved; the previous folder remains until
                    // DeleteLegacyLogin removes its login.
                    if (File.Exists(from) && !File.Exists(to)) File.Copy(from, to);
                }

                foreach (var folder in Folders)
                {
                    var from = Path.Combine(source, folder);
                    var to = Path.Combine(target, folder);
                    if (Directory.Exists(from) && !Directory.Exists(to)) CopyDirectory(from, to);
                }
            }

            File.WriteAllText(marker, "migrated");
        }
        catch
        {
            // Migração best-effort: não deve impedir a inicialização da aplicação.
        }
    }

    public static void DeleteLegacyLogin(string localAppData, string previousName)
    {
        try
        {
            var login = Path.Combine(localAppData, previousName, "login.bin");
            if (File.Exists(login)) File.Delete(login);
        }
        catch
        {
            // A limpeza de dados legados não deve impedir a inicialização.
        }
    }

    private static void CopyDirectory(string source, string target)
    {
        Directory.CreateDirectory(target);
        foreach (var file in Directory.GetFiles(source))
            File.Copy(file, Path.Combine(target, Path.GetFileName(file)), overwrite: false);
        foreach (var dir in Directory.GetDirectories(source))
            CopyDirectory(dir, Path.Combine(target, Path.GetFileName(dir)));
    }
}

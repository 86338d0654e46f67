namespace XDecoration.Core;

/// <summary>Foutenlogboek in de map van het programma onder de gebruikersgegevens.</summary>
public static class CoreLog
{
    /// <summary>De map van X-Decoration onder de toepassingsgegevens; ook de instellingen staan hier.</summary>
    public static string Folder { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "X-Decoration");

    /// <summary>Naam van het logbestand in <see cref="Folder"/>.</summary>
    public static string FileName { get; set; } = "fouten.log";

    /// <summary>Schrijft een regel met datum bij; gooit nooit.</summary>
    public static void Error(string message, Exception? exception)
    {
        try
        {
            Directory.CreateDirectory(Folder);
            File.AppendAllText(Path.Combine(Folder, FileName),
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}: {exception}{Environment.NewLine}");
        }
        catch { /* een logboek mag het programma nooit laten vallen */ }
    }
}

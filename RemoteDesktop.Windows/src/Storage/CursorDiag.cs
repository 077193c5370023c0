namespace RemoteDesktop.Windows.Storage;

/// <summary>
/// Geçici teşhis günlüğü — yalnızca UZAERA_DIAG=1 ile açılır.
/// </summary>
public static class CursorDiag
{
    /// <summary>
    /// The file is opened for each line. The stamp has no date, and any failure drops the line.
    /// </summary>
    public static void Log(string message)
    {
        if (!DiagnosticsFolder.Enabled)
        {
            return;
        }

        try
        {
            File.AppendAllText(DiagnosticsFolder.File("cursor.log"), $"{DateTime.Now:HH:mm:ss} {message}{Environment.NewLine}");
        }
        catch (Exception)
        {
            // Teşhis günlüğü uygulamayı düşürmemeli.
        }
    }
}

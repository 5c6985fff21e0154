namespace SlideBeam.App.Services;

/// <summary>The data folder of the time when the program was called PeldevioShow.</summary>
public static class LegacyData
{
    /// <summary>
    /// When only the old folder exists it is renamed to the new one, so settings, recent files
    /// and backups carry over. Returns the folder to use: the old one while it cannot be moved.
    /// </summary>
    public static string Adopt(string legacyFolder, string folder)
    {
        // An existing new folder always wins; the old one is then left alone.
        if (Directory.Exists(folder) || !Directory.Exists(legacyFolder)) return folder;
        try
        {
            Directory.Move(legacyFolder, folder);
            return folder;
        }
        catch
        {
            return legacyFolder;
        }
    }
}

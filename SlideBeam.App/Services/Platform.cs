using Avalonia.Platform.Storage;

namespace SlideBeam.App.Services;

/// <summary>
/// What the editor needs from the system it runs on. The program sets Current before the app
/// starts; settings, backups and the company theme read their folders from it.
/// </summary>
public abstract class Platform
{
    public static Platform Current { get; set; } = null!;

    /// <summary>Shown in the About dialog next to the version.</summary>
    public abstract string Name { get; }
    /// <summary>Settings, recent files, the crash backup and the company theme cache.</summary>
    public abstract string DataDirectory { get; }
    /// <summary>Temp files for saving, exporting and sharing.</summary>
    public abstract string CacheDirectory { get; }
    /// <summary>The manifest entry and the file key this program updates from.</summary>
    public abstract string UpdateEntry { get; }
    public abstract string UpdateFileKey { get; }
    /// <summary>Phone layout: touch sizes, the compact layout, no second window.</summary>
    public abstract bool IsMobile { get; }
    public abstract bool RequiresLicense { get; }
    /// <summary>Updates come from the store app instead of the download (OpenStore).</summary>
    public abstract bool UpdatesViaStore { get; }

    public abstract void OpenUrl(string url);
    public abstract void OpenStore();
    /// <summary>Keeps the display awake during the slide show.</summary>
    public abstract void KeepScreenOn(bool on);
    /// <summary>Installs a downloaded update; null on success, otherwise the message for the user.</summary>
    public abstract Task<string?> InstallUpdateAsync(string file);
    /// <summary>Copies a finished temp file into the file the user picked.</summary>
    public abstract Task WriteStorageFileAsync(IStorageFile target, string file);
    /// <summary>Hands a file to the system's share sheet; false where there is none.</summary>
    public abstract bool ShareFile(string file, string mime, string title);
}

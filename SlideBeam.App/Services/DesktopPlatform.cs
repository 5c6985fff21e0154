using Avalonia.Platform.Storage;

namespace SlideBeam.App.Services;

/// <summary>
/// The desktop answers: windows and a mouse, no licence (that belongs to the phone edition), no
/// store and no share sheet. The program supplies its folders, links and update install.
/// </summary>
public abstract class DesktopPlatform : Platform
{
    public override bool IsMobile => false;
    public override bool RequiresLicense => false;
    public override bool UpdatesViaStore => false;

    // Without a store, updates are installed by InstallUpdateAsync, so there is nothing to open.
    public override void OpenStore() { }

    // Only the phone edition holds the screen on; the desktop program leaves it to the system.
    public override void KeepScreenOn(bool on) { }

    public override async Task WriteStorageFileAsync(IStorageFile target, string file)
    {
        await using var source = File.OpenRead(file);
        await using var stream = await target.OpenWriteAsync();
        // A longer old file must not leave its tail behind the new content.
        if (stream.CanSeek) stream.SetLength(0);
        await source.CopyToAsync(stream);
    }

    public override bool ShareFile(string file, string mime, string title) => false;
}

/*
 * Wraps an open presentation with its file details, a dirty flag and an undo/redo history built
 * from snapshots. Callers take a Snapshot before each edit and call MarkChanged afterwards. Undo
 * and Redo swap whole presentation objects and return the slide to select.
 */
using SlideBeam.Core.Formats;
using SlideBeam.Core.Model;

namespace SlideBeam.App.Services;

public sealed class Document
{
    public Document(Presentation p, string name) { P = p; Name = name; }
    public Presentation P { get; private set; }
    public string Name { get; set; }
    public string? Path { get; set; }
    public Avalonia.Platform.Storage.IStorageFile? StorageFile { get; set; }
    public Func<string, Task<bool>>? WriteBack { get; set; }
    public FileFormat Format { get; set; }
    public bool Dirty { get; set; }

    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;

    private readonly List<(Presentation Snapshot, int SelectedSlide)> _undo = new();
    private readonly List<(Presentation Snapshot, int SelectedSlide)> _redo = new();

    public void Snapshot(int currentSlide)
    {
        // Clones the current presentation, so later in-place edits do not alter the stored state.
        _undo.Add((P.Clone(), currentSlide));
        // Keeps at most 80 undo steps by dropping the oldest, and any new snapshot discards the
        // redo history.
        if (_undo.Count > 80) _undo.RemoveAt(0);
        _redo.Clear();
    }

    public void MarkChanged()
    {
        Dirty = true;
        Changed?.Invoke();
    }

    /// <summary>
    /// Letzten Snapshot wiederherstellen. Gibt die Folie zurück, die danach
    /// ausgewählt sein soll — die, auf der die Änderung stattfand.
    /// </summary>
    public int Undo(int currentSlide)
    {
        // -1 means there is nothing to undo.
        if (_undo.Count == 0) return -1;
        var (snap, sel) = _undo[^1];
        _undo.RemoveAt(_undo.Count - 1);
        // The live presentation moves to the redo list without a clone, which is enough because P
        // is replaced by the snapshot right after.
        _redo.Add((P, currentSlide));
        P = snap;
        MarkChanged();
        return sel;
    }

    public int Redo(int currentSlide)
    {
        if (_redo.Count == 0) return -1;
        var (snap, sel) = _redo[^1];
        _redo.RemoveAt(_redo.Count - 1);
        _undo.Add((P, currentSlide));
        P = snap;
        MarkChanged();
        return sel;
    }

    public event Action? Changed;
}

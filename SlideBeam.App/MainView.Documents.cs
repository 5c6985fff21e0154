/*
 * Handles the main view's document lifecycle: opening from an external stream, from a recent entry
 * or from a crash-recovery copy, saving, exporting, sharing and the settings dialog. Saving tries
 * the local path, then the storage-provider file, then the caller's write-back callback, and
 * finally a save picker, always writing a temporary file first. ConfirmDiscardAsync runs before
 * the open and quit paths, so unsaved changes are either saved or deliberately dropped. A
 * successful save or an explicit discard deletes the recovery copy that AutoSave keeps in the data
 * directory.
 */
using Avalonia.Platform.Storage;
using Material.Icons;
using Peldevio.Ui;
using SlideBeam.Core.Formats;
using SlideBeam.Core.Model;
using SlideBeam.App.Services;
using SlideBeam.App.Views;

namespace SlideBeam.App;

public sealed partial class MainView
{
    /// <summary>
    /// Polls every 100 ms until _started is set, so a request that arrives during startup waits
    /// instead of touching an uninitialised view. Parsing runs on the thread pool. Storing
    /// writeBack on the document lets a later plain save hand the bytes back to the caller. On a
    /// parse failure the error is shown and the current document stays loaded.
    /// </summary>
    public async Task OpenExternalAsync(Stream content, string name, Func<string, Task<bool>> writeBack)
    {
        while (!_started) await Task.Delay(100);
        if (!await ConfirmDiscardAsync()) return;
        try
        {
            var p = await Task.Run(() => PresentationFile.Open(content, name));
            SetDocument(new Document(p, name) { Format = PresentationFile.FormatOf(name), WriteBack = writeBack });
        }
        catch (Exception ex) { await ShowError($"„{name}“ konnte nicht geöffnet werden.\n\n{ex.Message}"); }
    }
    async Task OpenRecentAsync(RecentFile r)
    {
        if (!await ConfirmDiscardAsync()) return;
        // A local path takes priority. Otherwise the bookmark is resolved through the storage
        // provider, and confirmed: true is passed because the discard prompt has already run.
        if (r.Path != null) { await OpenPathAsync(r.Path); return; }
        if (r.Bookmark != null && Storage is { } st)
        {
            try { if (await st.OpenFileBookmarkAsync(r.Bookmark) is { } bf) { await OpenStorageFileAsync(bf, confirmed: true); return; } }
            catch { }
            // This is reached when resolving the bookmark throws or returns nothing, so the stale
            // entry is removed from the recent list and persisted.
            _settings.Recent.Remove(r); _settings.Save();
            await ShowError("Die Datei ist nicht mehr verfügbar.");
        }
    }

    // ===================================================================
    // Speichern
    // ===================================================================
    byte[] Serialize(FileFormat format)
    {
        using var ms = new MemoryStream();
        // The writer gets a callback that renders a given chart of P to PNG bytes through
        // Export.ChartPng.
        PresentationFile.Save(ms, P, format, c => Services.Export.ChartPng(P, c));
        return ms.ToArray();
    }

    async Task<bool> SaveAsync(bool saveAs)
    {
        // Ends any text edit in progress so its text is in the model before serialising.
        Canvas.EndEdit();
        try
        {
            string tmp;
            if (!saveAs && _doc.Path != null)
            {
                // The data goes to a sibling ".slidebeam-tmp" file and is then moved over the
                // original. The existing file is replaced only after the whole write has
                // succeeded.
                var data = Serialize(_doc.Format);
                tmp = _doc.Path + ".slidebeam-tmp";
                await File.WriteAllBytesAsync(tmp, data);
                File.Move(tmp, _doc.Path, overwrite: true);
                Saved();
                return true;
            }
            if (!saveAs && _doc.StorageFile != null)
            {
                tmp = TempFile(_doc.Format);
                await File.WriteAllBytesAsync(tmp, Serialize(_doc.Format));
                await Platform.Current.WriteStorageFileAsync(_doc.StorageFile, tmp);
                File.Delete(tmp);
                Saved();
                return true;
            }
            // If the callback reports false, control falls through to the save picker, so the user
            // can still save elsewhere.
            if (!saveAs && _doc.WriteBack != null)
            {
                tmp = TempFile(_doc.Format);
                await File.WriteAllBytesAsync(tmp, Serialize(_doc.Format));
                var done = await _doc.WriteBack(tmp);
                File.Delete(tmp);
                if (done) { Saved(); return true; }
            }
            if (Storage is not { } storage) return false;
            var suggested = Path.GetFileNameWithoutExtension(_doc.Name);
            // When the name is still the default, the first slide title is suggested instead. For
            // example, "Q3: Plan/Ziele" becomes "Q3- Plan-Ziele".
            if (suggested == "Präsentation" && FirstTitle() is { Length: > 0 } t) suggested = SafeFileName(t);
            var target = await storage.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "Präsentation speichern",
                SuggestedFileName = suggested + (_doc.Format == FileFormat.Odp ? ".odp" : ".pptx"),
                DefaultExtension = _doc.Format == FileFormat.Odp ? "odp" : "pptx",
                ShowOverwritePrompt = true,
                FileTypeChoices =
                [
                    new("PowerPoint-Präsentation (.pptx)") { Patterns = ["*.pptx"], MimeTypes = ["application/vnd.openxmlformats-officedocument.presentationml.presentation"] },
                    new("OpenDocument-Präsentation (.odp)") { Patterns = ["*.odp"], MimeTypes = ["application/vnd.oasis.opendocument.presentation"] },
                ],
            });
            if (target == null) return false;
            // The format follows the extension the user picked, so choosing .odp switches the
            // document to ODP for later saves.
            var fmt = PresentationFile.FormatOf(target.Name);
            var file = TempFile(fmt);
            await File.WriteAllBytesAsync(file, Serialize(fmt));
            await Platform.Current.WriteStorageFileAsync(target, file);
            File.Delete(file);
            _doc.Format = fmt;
            _doc.Name = target.Name;
            // From here on the document points at the new target: its local path if it has one,
            // otherwise the storage file. WriteBack is cleared so later saves no longer go to the
            // original caller.
            _doc.Path = target.TryGetLocalPath();
            _doc.StorageFile = _doc.Path == null ? target : null;
            _doc.WriteBack = null;
            string? bookmark = null;
            try { if (target.CanBookmark) bookmark = await target.SaveBookmarkAsync(); } catch { }
            // A bookmark is stored only when there is no local path, because a path alone is
            // enough to reopen the file. Bookmark failures are ignored and leave it null.
            _settings.AddRecent(new RecentFile { Name = target.Name, Path = _doc.Path, Bookmark = _doc.Path == null ? bookmark : null });
            Saved();
            return true;
        }
        catch (Exception ex) { await ShowError($"Speichern fehlgeschlagen.\n\n{ex.Message}"); return false; }
    }
    void Saved()
    {
        // Clears the dirty flag and refreshes dependent UI. The recovery copy is deleted because
        // the saved file now supersedes it.
        _doc.Dirty = false;
        OnDocChanged();
        ClearRecovery();
        Dialogs.Toast("Gespeichert: " + _doc.Name);
    }
    static string TempFile(FileFormat f)
    {
        Directory.CreateDirectory(Platform.Current.CacheDirectory);
        // Eight hex characters from a fresh GUID keep concurrent saves apart, and the extension
        // matches the format being written.
        return Path.Combine(Platform.Current.CacheDirectory, "speichern-" + Guid.NewGuid().ToString("N")[..8] + (f == FileFormat.Odp ? ".odp" : ".pptx"));
    }
    /// <summary>
    /// Searches slides in order for the first shape whose placeholder is "title" and whose text is
    /// not empty, and returns its first line. Returns null when no slide has one.
    /// </summary>
    string? FirstTitle() => P.Slides.SelectMany(s => s.Elements).OfType<ShapeElement>()
        .FirstOrDefault(e => e.Placeholder == "title" && !e.Text.IsEmpty)?.Text.PlainText.Split('\n')[0];
    static string SafeFileName(string name)
    {
        // Replaces characters that are invalid on the current platform, and also '/', ':' and '\\'
        // on every platform, with '-', then trims the result.
        var s = new string([.. name.Select(c => Path.GetInvalidFileNameChars().Contains(c) || c is '/' or ':' or '\\' ? '-' : c)]).Trim();
        // Caps the name at 60 characters; an 80-character title keeps its first 60. An empty
        // result falls back to "Präsentation".
        return s.Length is > 0 and <= 60 ? s : s.Length > 0 ? s[..60] : "Präsentation";
    }

    public async Task<bool> ConfirmDiscardAsync()
    {
        Canvas.EndEdit();
        if (!_doc.Dirty) return true;
        var r = await Dialogs.MessageAsync("Änderungen speichern?",
            $"„{_doc.Name}“ wurde geändert. Änderungen speichern?", DialogKind.Question, "Speichern", "Nicht speichern", "Abbrechen");
        // Button 0 saves, and its result is returned, so a failed or cancelled save-as keeps the
        // document open. Button 1 discards and deletes the recovery copy. Any other result
        // cancels.
        if (r == 0) return await SaveAsync(false);
        if (r == 1) ClearRecovery();
        return r == 1;
    }
    async Task QuitAsync() { if (await ConfirmDiscardAsync()) QuitRequested?.Invoke(this, EventArgs.Empty); }

    static string RecoveryPath => Path.Combine(Platform.Current.DataDirectory, "wiederherstellen.pptx");
    static string RecoveryInfoPath => Path.Combine(Platform.Current.DataDirectory, "wiederherstellen.txt");
    void AutoSave()
    {
        if (!_doc.Dirty) return;
        try
        {
            Directory.CreateDirectory(Platform.Current.DataDirectory);
            File.WriteAllBytes(RecoveryPath + ".tmp", Serialize(FileFormat.Pptx));
            File.Move(RecoveryPath + ".tmp", RecoveryPath, overwrite: true);
            File.WriteAllText(RecoveryInfoPath, _doc.Name + "\n" + _doc.Path);
        }
        catch { }
    }
    static void ClearRecovery()
    {
        try { File.Delete(RecoveryPath); File.Delete(RecoveryInfoPath); } catch { }
    }
    async Task OfferRecoveryAsync()
    {
        // Any answer other than "Wiederherstellen" deletes the copy, so the prompt is not offered
        // again.
        if (!File.Exists(RecoveryPath)) return;
        var info = File.Exists(RecoveryInfoPath) ? File.ReadAllLines(RecoveryInfoPath) : [];
        var name = info.Length > 0 ? info[0] : "Präsentation";
        if (await Dialogs.MessageAsync("Wiederherstellen?",
            $"SlideBeam wurde beendet, bevor „{name}“ gespeichert war. Die automatisch gesicherte Fassung " +
            $"vom {File.GetLastWriteTime(RecoveryPath):dd.MM.yyyy HH:mm} wiederherstellen?",
            DialogKind.Question, "Wiederherstellen", "Verwerfen") != 0)
        { ClearRecovery(); return; }
        try
        {
            await using var fs = File.OpenRead(RecoveryPath);
            // The restored document is marked dirty so it still has to be saved. Its path comes
            // from the second info line when that line is non-empty.
            var d = new Document(PresentationFile.Open(fs, name), name) { Dirty = true, Path = info.Length > 1 && info[1].Length > 0 ? info[1] : null };
            // The format is derived from the original path's extension, so a restored ODP document
            // is saved as ODP again even though the recovery data is PPTX. Without a path it
            // defaults to PPTX.
            d.Format = d.Path != null ? PresentationFile.FormatOf(d.Path) : FileFormat.Pptx;
            SetDocument(d);
        }
        catch (Exception ex) { await ShowError("Die Sicherung konnte nicht gelesen werden.\n\n" + ex.Message); }
    }

    async Task ExportPdfAsync(int perPage)
    {
        Canvas.EndEdit();
        // A perPage of 0 gives notes pages and 1 gives one slide per page without a suffix. Any
        // other value is a handout.
        var suffix = perPage == 0 ? " – Notizen" : perPage == 1 ? "" : " – Handzettel";
        await ExportFileAsync("PDF", "pdf", "application/pdf", SafeFileName(Path.GetFileNameWithoutExtension(_doc.Name)) + suffix,
            async () => await Services.Export.PdfAsync(P, perPage));
    }

    async Task HandoutAsync()
    {
        var choice = await Dialogs.ChooseAsync("Handzettel", new()
        {
            (MaterialIconKind.ViewAgenda, "3 Folien je Seite", "mit Linien für Notizen"),
            (MaterialIconKind.ViewGrid, "6 Folien je Seite", null),
            (MaterialIconKind.ViewSplitHorizontal, "2 Folien je Seite", null),
        });
        // Choice indices 0, 1 and 2 map to 3, 6 and 2 slides per page. A negative choice means the
        // dialog was cancelled.
        if (choice >= 0) await ExportPdfAsync(choice == 0 ? 3 : choice == 1 ? 6 : 2);
    }

    async Task ExportPngAsync()
    {
        if (CurrentSlide is not { } s) return;
        // The image is rendered at twice the slide width, and the slide number shown is the
        // 1-based index.
        await ExportFileAsync("Bild", "png", "image/png", $"{SafeFileName(Path.GetFileNameWithoutExtension(_doc.Name))} – Folie {_slideIndex + 1}",
            () => Task.FromResult(Services.Export.Png(P, s, (int)P.Width * 2)));
    }

    /// <summary>
    /// The picker runs before make(), so cancelling skips rendering entirely. The temporary file
    /// uses the fixed name "export.&lt;ext&gt;" in the cache directory.
    /// </summary>
    async Task ExportFileAsync(string label, string ext, string mime, string name, Func<Task<byte[]>> make)
    {
        if (Storage is not { } storage) return;
        var target = await storage.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Als " + label + " speichern",
            SuggestedFileName = name + "." + ext,
            DefaultExtension = ext,
            ShowOverwritePrompt = true,
            FileTypeChoices = [new(label) { Patterns = ["*." + ext], MimeTypes = [mime] }],
        });
        if (target == null) return;
        try
        {
            var data = await make();
            Directory.CreateDirectory(Platform.Current.CacheDirectory);
            var tmp = Path.Combine(Platform.Current.CacheDirectory, "export." + ext);
            await File.WriteAllBytesAsync(tmp, data);
            await Platform.Current.WriteStorageFileAsync(target, tmp);
            File.Delete(tmp);
            Dialogs.Toast("Gespeichert: " + target.Name);
        }
        catch (Exception ex) { await ShowError("Export fehlgeschlagen.\n\n" + ex.Message); }
    }

    async Task ShareAsync()
    {
        var fmt = await Dialogs.ChooseAsync("Teilen als", new()
        {
            (MaterialIconKind.FilePdfBox, "PDF", "Für alle lesbar"),
            (MaterialIconKind.MicrosoftPowerpoint, "PowerPoint (.pptx)", "Zum Weiterbearbeiten"),
        });
        if (fmt < 0) return;
        try
        {
            var dir = Path.Combine(Platform.Current.CacheDirectory, "teilen");
            Directory.CreateDirectory(dir);
            var name = SafeFileName(Path.GetFileNameWithoutExtension(_doc.Name));
            string file, mime;
            // PDF sharing always uses one slide per page. PPTX sharing always serialises as PPTX,
            // whatever the document's format.
            if (fmt == 0) { file = Path.Combine(dir, name + ".pdf"); await File.WriteAllBytesAsync(file, await Services.Export.PdfAsync(P, 1)); mime = "application/pdf"; }
            else { file = Path.Combine(dir, name + ".pptx"); await File.WriteAllBytesAsync(file, Serialize(FileFormat.Pptx)); mime = "application/vnd.openxmlformats-officedocument.presentationml.presentation"; }
            // A false result from ShareFile means the platform offers no share target.
            if (!Platform.Current.ShareFile(file, mime, _doc.Name)) await ShowError("Teilen ist auf diesem Gerät nicht möglich.");
        }
        catch (Exception ex) { await ShowError("Teilen fehlgeschlagen.\n\n" + ex.Message); }
    }

    async Task ShowSettingsAsync()
    {
        var pnl = new Avalonia.Controls.StackPanel { Spacing = 10 };
        pnl.Children.Add(new Avalonia.Controls.TextBlock { Text = "OBERFLÄCHE", Classes = { "label" } });
        var themes = UiThemes();
        var theme = new Avalonia.Controls.ComboBox
        {
            ItemsSource = themes.Select(t => t.Label).ToList(),
            SelectedIndex = Math.Max(0, themes.FindIndex(t => t.Key == SlideBeamApp.EffectiveTheme)),
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left,
        };
        pnl.Children.Add(theme);
        pnl.Children.Add(new Avalonia.Controls.TextBlock { Text = "NEUE PRÄSENTATIONEN", Classes = { "label" }, Margin = new Avalonia.Thickness(0, 8, 0, 0) });
        var author = new Avalonia.Controls.TextBox { Text = _settings.AuthorName, Watermark = "Autor (wird in Dateien eingetragen)" };
        pnl.Children.Add(author);
        pnl.Children.Add(new Avalonia.Controls.TextBlock { Text = "PRÄSENTATION", Classes = { "label" }, Margin = new Avalonia.Thickness(0, 8, 0, 0) });
        var presenter = new Avalonia.Controls.CheckBox { Content = "Referentenansicht (bei zwei Bildschirmen)", IsChecked = _settings.PresenterView };
        var loop = new Avalonia.Controls.CheckBox { Content = "Endlos wiederholen", IsChecked = _settings.LoopShow };
        pnl.Children.Add(presenter); pnl.Children.Add(loop);
        pnl.Children.Add(new Avalonia.Controls.TextBlock { Text = "UPDATES", Classes = { "label" }, Margin = new Avalonia.Thickness(0, 8, 0, 0) });
        var auto = new Avalonia.Controls.CheckBox { Content = "Beim Start automatisch nach Updates suchen", IsChecked = _settings.CheckUpdatesOnStartup };
        pnl.Children.Add(auto);
        // Settings change only when the first button ("Übernehmen") is chosen. Closing or
        // cancelling keeps every value.
        if (await Dialogs.ShowAsync("Einstellungen", pnl, ["Übernehmen", "Abbrechen"], icon: MaterialIconKind.Cog, width: 520) != 0) return;
        _settings.AuthorName = author.Text ?? "";
        _settings.PresenterView = presenter.IsChecked == true;
        _settings.LoopShow = loop.IsChecked == true;
        _settings.CheckUpdatesOnStartup = auto.IsChecked == true;
        // Math.Max guards against SelectedIndex -1. The theme is applied after saving, and only
        // when it actually changed.
        var newTheme = themes[Math.Max(0, theme.SelectedIndex)].Key;
        _settings.Save();
        if (newTheme != SlideBeamApp.EffectiveTheme) SetUiTheme(newTheme);
    }
}

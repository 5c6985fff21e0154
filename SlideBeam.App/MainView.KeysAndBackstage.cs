/*
 * Routes keyboard shortcuts, the back gesture and dropped files into editor actions, and builds
 * the file backstage page and the flows for creating and opening presentations. OnPreviewKeyDown
 * and OnBackRequested check the overlays in a fixed order: dialogs, slide show, backstage, then
 * text editing and selection on the canvas. The backstage is rebuilt from the current document and
 * settings each time it is shown, and cleared again when it is hidden. New and open flows ask
 * ConfirmDiscardAsync before replacing the document, then pass a Document to SetDocument and
 * record the file in the recent list of _settings. Parsing runs on the thread pool, and errors go
 * to a warning dialog instead of escaping the handler.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Material.Icons;
using Peldevio.Ui;
using SlideBeam.App.Services;
using SlideBeam.App.Views;
using SlideBeam.Core.Formats;
using SlideBeam.Core.Model;

namespace SlideBeam.App;

/// <summary>
/// Die Hauptoberfläche: Backstage (Datei), Bearbeiten, Einfügen, Folie, Entwurf, Ansicht, Präsentieren, Hilfe.
/// Alle Dialoge, die im Hauptfenster liegen, nutzen DialogHost, denn auf Android kann es kein zweites Fenster geben.
/// </summary>
public sealed partial class MainView : UserControl
{
    /// <summary>
    /// Alle Tastenkürzel an einer Stelle.
    /// </summary>
    internal void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // While a dialog or the slide show is up, no shortcut is taken here, so those layers
        // receive the keys themselves; before activation none is taken at all.
        if (!_started || Dialogs.HasOpenDialog || _showLayer.IsVisible)
        {
            return;
        }

        // Control and Meta count alike, so each shortcut works with either modifier key.
        bool cmd = e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Meta);
        bool shift = e.KeyModifiers.HasFlag(KeyModifiers.Shift);

        // While the backstage is open, only Escape is consumed; every other key returns unhandled
        // and reaches the backstage controls.
        if (_backstage.IsVisible)
        {
            if (e.Key == Key.Escape)
            {
                HideBackstage();
                e.Handled = true;
            }
            return;
        }

        // Only the default branch looks at editing, so the outer shortcuts (save, open, F5 and so
        // on) still fire while text is being typed.
        bool editing = Canvas.IsEditingText || e.Source is TextBox;
        switch (e.Key)
        {
            case Key.M when cmd:
                // Ctrl+M adds a slide with the "inhalt" layout.
                AddSlide("inhalt");
                e.Handled = true;
                break;
            case Key.N when cmd:
                // The task is discarded, so the key handler returns at once while the dialog or
                // picker runs.
                _ = NewAsync();
                e.Handled = true;
                break;
            case Key.O when cmd:
                _ = OpenAsync();
                e.Handled = true;
                break;
            case Key.S when cmd:
                // With Shift this is save-as: true matches the "Speichern unter" backstage entry,
                // false the plain save.
                _ = SaveAsync(shift);
                e.Handled = true;
                break;
            case Key.P when cmd:
                // Argument 1 is the one-slide-per-page PDF export, as in the backstage; 0 gives
                // notes pages.
                _ = ExportPdfAsync(1);
                e.Handled = true;
                break;
            // Undo and redo are skipped when a TextBox has the key, so the text box handles its
            // own undo.
            case Key.Z when cmd && !shift && e.Source is not TextBox:
                Undo();
                e.Handled = true;
                break;
            // Ctrl+Shift+Z and Ctrl+Y both fall through to Redo.
            case Key.Z when cmd && shift && e.Source is not TextBox:
            case Key.Y when cmd && e.Source is not TextBox:
                Redo();
                e.Handled = true;
                break;
            case Key.F5:
                // F5 starts at the first slide, Shift+F5 at the current _slideIndex.
                StartShow(shift ? _slideIndex : 0);
                e.Handled = true;
                break;
            default:
                // While editing text, navigation, zoom and delete keys stay with the text caret
                // and are not marked handled.
                if (editing)
                {
                    return;
                }

                switch (e.Key)
                {
                    case Key.PageDown:
                        // PageDown and PageUp step one slide from _slideIndex; with 5 slides the
                        // last index passed by Ctrl+End is 4.
                        GoTo(_slideIndex + 1);
                        e.Handled = true;
                        break;
                    case Key.PageUp:
                        GoTo(_slideIndex - 1);
                        e.Handled = true;
                        break;
                    case Key.Home when cmd:
                        GoTo(0);
                        e.Handled = true;
                        break;
                    case Key.End when cmd:
                        GoTo(P.Slides.Count - 1);
                        e.Handled = true;
                        break;
                    // Ctrl+D duplicates the slide only when no element is selected; with a
                    // selection the key goes on unhandled.
                    case Key.D when cmd && Canvas.Selected.Count == 0:
                        DuplicateSlide();
                        e.Handled = true;
                        break;
                    case Key.OemPlus or Key.Add when cmd:
                        // Zoom steps multiply by 1.2, so one step in from 1 gives 1.2, two give
                        // 1.44, and one step out divides back exactly.
                        Canvas.Zoom *= 1.2;
                        e.Handled = true;
                        break;
                    case Key.OemMinus or Key.Subtract when cmd:
                        Canvas.Zoom /= 1.2;
                        e.Handled = true;
                        break;
                    case Key.D0 when cmd:
                        Canvas.Zoom = 1;
                        e.Handled = true;
                        break;
                    // Delete removes a slide only when focus is inside the thumbnail list, so it
                    // cannot remove a slide while the canvas has the key.
                    case Key.Delete when _thumbs.IsKeyboardFocusWithin:
                        DeleteSlide();
                        // Rebuilding the list drops the focused item, so the new current item takes
                        // the focus for the next Delete.
                        _thumbs.ContainerFromIndex(_slideIndex)?.Focus();
                        e.Handled = true;
                        break;
                }
                break;
        }
    }

    /// <summary>
    /// Each back press undoes one layer, in the order checked below; only when nothing is open,
    /// edited or selected does it lead to quitting.
    /// </summary>
    internal async void OnBackRequested(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        // A true result means a dialog was closed, which is all this press does.
        if (Dialogs.CancelTop())
        {
            return;
        }
        if (_showLayer.IsVisible)
        {
            EndShow();
        }
        else if (_backstage.IsVisible)
        {
            HideBackstage();
        }
        else if (Canvas.IsEditingText)
        {
            Canvas.EndEdit();
        }
        else if (Canvas.Selected.Count > 0)
        {
            Canvas.Select(null);
        }
        else if (await ConfirmDiscardAsync())
        {
            // QuitRequested is raised only after the user agrees to discard unsaved changes.
            QuitRequested?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Ein pptx oder odp wird geöffnet, Bilder landen als neue Foliengrafik.
    /// </summary>
    private async void OnDrop(object sender, DragEventArgs e)
    {
        // TryGetFiles can return null, and OfType drops folders, so only real files remain.
        var files = e.DataTransfer.TryGetFiles()?.OfType<IStorageFile>().ToList();
        // The pattern rejects both a null list and an empty one.
        if (files is not { Count: > 0 })
        {
            return;
        }
        // The first pptx or odp file wins; once a presentation is opened, the other dropped files,
        // images included, are ignored.
        var presentation = files.FirstOrDefault(f => f.Name.EndsWith(".pptx", StringComparison.OrdinalIgnoreCase)
            || f.Name.EndsWith(".odp", StringComparison.OrdinalIgnoreCase));
        if (presentation != null)
        {
            await OpenStorageFileAsync(presentation);
            return;
        }
        // Images are awaited one at a time, so they are inserted in the order they were dropped.
        foreach (var image in files.Where(f => IsImage(f.Name)))
        {
            await InsertImageFileAsync(image);
        }
    }

    private static bool IsImage(string name)
    {
        // Lowercasing the extension lets ".PNG" or ".Jpg" match the list below.
        string extension = Path.GetExtension(name).ToLowerInvariant();
        return extension is ".png" or ".jpg" or ".jpeg" or ".gif" or ".bmp" or ".webp";
    }

    /// <summary>
    /// Shows a warning dialog titled with the app name; callers may await it or discard the task.
    /// </summary>
    private Task ShowError(string message) =>
        Dialogs.MessageAsync("SlideBeam", message, DialogKind.Warning);

    /// <summary>
    /// Alle großen Aktionen laufen ohne den blanken Folgeabsturz.
    /// </summary>
    private bool Try(string what, Action action)
    {
        // Returns true when the action ran through; on any exception the message is prefixed with
        // the action name and false is returned. The dialog task is not awaited, so Try returns
        // before it is closed.
        try
        {
            action();
            return true;
        }
        catch (Exception exception)
        {
            _ = ShowError($"{what} fehlgeschlagen.\n\n{exception.Message}");
            return false;
        }
    }

    /// <summary>
    /// Der Backstage mit allem, was nicht zum Bearbeiten gehört: Datei, Export, Einstellungen, Über, Beenden.
    /// </summary>
    private void ShowBackstage()
    {
        // Ending text edit first commits pending typing before the backstage covers the canvas.
        Canvas.EndEdit();
        // Rebuilding on each show keeps the save subtitle and the recent list current.
        _backstage.Children.Clear();
        _backstage.Children.Add(BuildBackstage());
        _backstage.IsVisible = true;
    }

    private void HideBackstage()
    {
        _backstage.IsVisible = false;
        // Clearing drops the built controls; the next ShowBackstage builds them anew.
        _backstage.Children.Clear();
    }

    private Control BuildBackstage()
    {
        // die Befehlsliste, links, dieselbe auf dem Handy
        var commands = new StackPanel { Spacing = 2 };
        // Local helper adds one command row to the left list.
        void BackItem(MaterialIconKind icon, string title, string subtitle, Action action) =>
            commands.Children.Add(UiKit.Row(icon, title, subtitle, action));

        BackItem(MaterialIconKind.FilePresentationBox, "Neue Präsentation", "Design wählen (Strg+N)", () => _ = NewAsync());
        BackItem(MaterialIconKind.FolderOpenOutline, "Öffnen …", "PowerPoint (.pptx) und LibreOffice (.odp)", () => _ = OpenAsync());
        // The subtitle shows the local path, else the storage file name, else the placeholder for
        // an unsaved document.
        BackItem(MaterialIconKind.ContentSaveOutline, "Speichern", _doc.Path ?? _doc.StorageFile?.Name ?? "noch nicht gespeichert", () => _ = SaveAsync(false));
        BackItem(MaterialIconKind.ContentSaveEditOutline, "Speichern unter …", "Als .pptx oder .odp", () => _ = SaveAsync(true));
        commands.Children.Add(Spacer());
        BackItem(MaterialIconKind.FilePdfBox, "Als PDF exportieren", "Eine Folie je Seite (Strg+P)", () => _ = ExportPdfAsync(1));
        BackItem(MaterialIconKind.NotebookOutline, "Handzettel (PDF)", "3 Folien mit Notizlinien oder 6 Folien je A4-Seite", () => _ = HandoutAsync());
        BackItem(MaterialIconKind.NotePlusOutline, "Notizenseiten (PDF)", "Folie mit Sprechernotizen", () => _ = ExportPdfAsync(0));
        BackItem(MaterialIconKind.FileImageOutline, "Folie als Bild (PNG)", "Aktuelle Folie in hoher Auflösung", () => _ = ExportPngAsync());
        // Sharing appears only on mobile; the shortcut list and quit entry appear only off mobile.
        if (_mobile)
        {
            BackItem(MaterialIconKind.ShareVariantOutline, "Teilen …", "Als PDF oder PowerPoint", () => _ = ShareAsync());
        }
        commands.Children.Add(Spacer());
        BackItem(MaterialIconKind.CogOutline, "Einstellungen", null, () => _ = ShowSettingsAsync());
        BackItem(MaterialIconKind.Update, "Nach Updates suchen", "Version " + UpdateService.DisplayVersion, () => _ = CheckUpdatesAsync(true));
        if (!_mobile)
        {
            BackItem(MaterialIconKind.KeyboardOutline, "Tastenkürzel", null, () => _ = ShowShortcutsAsync());
        }
        BackItem(MaterialIconKind.Information, "Über SlideBeam", null, () => _ = ShowAboutAsync());
        if (!_mobile)
        {
            BackItem(MaterialIconKind.ExitToApp, "Beenden", null, () => _ = QuitAsync());
        }

        // rechts die zuletzt verwendeten Dateien
        var recent = new StackPanel { Spacing = 2 };
        var header = new TextBlock { Text = "ZULETZT VERWENDET" };
        header.Classes.Add("label");
        header.Margin = new Thickness(12, 4, 0, 8);
        recent.Children.Add(header);
        // An entry is shown when it has a bookmark or its path still exists on disk; others are
        // hidden here but stay in the settings.
        var recentFiles = _settings.Recent.Where(r => r.Bookmark != null || (r.Path != null && File.Exists(r.Path))).ToList();
        if (recentFiles.Count == 0)
        {
            var empty = new TextBlock { Text = "Noch keine Präsentationen geöffnet." };
            empty.Classes.Add("mute");
            empty.Margin = new Thickness(12, 0, 0, 0);
            recent.Children.Add(empty);
        }
        foreach (var item in recentFiles)
        {
            recent.Children.Add(Peldevio.Ui.UiKit.Row(
                item.Name.EndsWith(".odp", StringComparison.OrdinalIgnoreCase) ? MaterialIconKind.Presentation : MaterialIconKind.FileOutline,
                item.Name, item.Path ?? item.OpenedAt.ToString("dd.MM.yyyy HH:mm"),
                () => _ = OpenRecentAsync(item)));
        }

        var top = new DockPanel { Margin = new Thickness(0, 0, 0, 14) };
        var back = Peldevio.Ui.UiKit.Tool(MaterialIconKind.ArrowLeftThick, "Zurück (Esc)", HideBackstage);
        DockPanel.SetDock(back, Dock.Left);
        top.Children.Add(back);
        var title = new TextBlock { Text = "Datei" };
        title.Classes.Add("h1");
        title.Margin = new Thickness(10, 0, 0, 0);
        title.VerticalAlignment = VerticalAlignment.Center;
        top.Children.Add(title);

        Control body;
        // Compact layout stacks the two cards; otherwise a grid puts commands in a 340-pixel
        // column and the recent list in the remaining width.
        if (_compact)
        {
            var column = new StackPanel { Spacing = 14 };
            column.Children.Add(Card(commands));
            column.Children.Add(Card(recent));
            body = column;
        }
        else
        {
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("340,*") };
            grid.Children.Add(Card(commands));
            var rightCard = Card(recent);
            rightCard.Margin = new Thickness(16, 0, 0, 0);
            rightCard.VerticalAlignment = VerticalAlignment.Top;
            Grid.SetColumn(rightCard, 1);
            grid.Children.Add(rightCard);
            body = grid;
        }
        var page = new StackPanel
        {
            Margin = new Thickness(_compact ? 12 : 28, _compact ? 10 : 22),
            MaxWidth = 1100
        };
        page.Children.Add(top);
        page.Children.Add(body);
        // Disabling horizontal scrolling makes the page fit the window width, capped at MaxWidth
        // 1100.
        return new ScrollViewer { Content = page, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
    }

    private static Border Card(Control child)
    {
        var card = new Border { Padding = new Thickness(6), Child = child };
        card.Classes.Add("card");
        return card;
    }

    private static Control Spacer()
    {
        var line = new Border { Height = 1, Margin = new Thickness(10, 6) };
        // Binding to the "Line" resource lets the divider colour follow a theme change.
        line.Bind(Border.BackgroundProperty, line.GetResourceObservable("Line"));
        return line;
    }

    private async Task NewAsync()
    {
        if (!await ConfirmDiscardAsync())
        {
            return;
        }
        // A preview presentation is built with the first design, and every gallery thumbnail
        // renders its first slide under its own ThemeOverride.
        var designs = Designs();
        var presentation = Layouts.NewPresentation(designs[0], true);
        // The cast relies on the new presentation's first slide starting with a shape element;
        // otherwise it throws.
        var title = (ShapeElement)presentation.Slides[0].Elements[0];
        title.Text = TextBody.Plain("Titel der Präsentation", 54, HAlign.Center);
        title.Text.Heading = true;
        title.Text.Anchor = VAnchor.Middle;
        title.Text.Paragraphs[0].Runs[0].Bold = true;
        var gallery = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Center };
        DesignTheme chosen = null;
        foreach (var design in designs)
        {
            var sample = new SlideThumb
            {
                Presentation = presentation,
                Slide = presentation.Slides[0],
                ThemeOverride = design,
                Width = _compact ? 140 : 180
            };
            var panel = new StackPanel { Spacing = 4, Margin = new Thickness(6) };
            panel.Children.Add(new Border
            {
                Child = sample,
                CornerRadius = new CornerRadius(6),
                ClipToBounds = true,
                BorderThickness = new Thickness(1),
                BorderBrush = new SolidColorBrush(Color.FromArgb(64, 128, 128, 128))
            });
            panel.Children.Add(new TextBlock { Text = design.Name, FontSize = 12.5, HorizontalAlignment = HorizontalAlignment.Center });
            var button = new Button { Content = panel, Background = Brushes.Transparent, Padding = new Thickness(0) };
            // Clicking a design records it and accepts the dialog, so one click both chooses and
            // confirms.
            button.Click += (_, _) => { chosen = design; Dialogs.AcceptTop(); };
            gallery.Children.Add(button);
        }
        var size = new ComboBox
        {
            ItemsSource = new[] { "Breitbild 16:9", "Standard 4:3" },
            SelectedIndex = _settings.DefaultWide ? 0 : 1,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        var content = new StackPanel { Spacing = 10 };
        content.Children.Add(gallery);
        content.Children.Add(size);
        // The first button names the saved default design, or the first design when the saved name
        // matches none.
        var result = await Dialogs.ShowAsync("Neue Präsentation", content,
            ["Leer im Design „" + (designs.FirstOrDefault(d => d.Name == _settings.DefaultDesign) ?? designs[0]).Name + "“", "Abbrechen"],
            0, 1, null, MaterialIconKind.FilePresentationBox, 860, true);
        // Any result other than the first button cancels without touching settings or the
        // document.
        if (result != 0)
        {
            return;
        }
        _settings.DefaultWide = size.SelectedIndex == 0;
        // With no thumbnail clicked, the saved default design is used.
        chosen ??= DesignByName(_settings.DefaultDesign);
        // The chosen design and slide size become the new defaults and are saved before the
        // document is created.
        _settings.DefaultDesign = chosen.Name;
        _settings.Save();
        // The document gets chosen.Clone() rather than the design instance the gallery used.
        SetDocument(NewDocument(chosen.Clone(), _settings.DefaultWide));
        // Recovery data of the previous document is cleared once the new one is set.
        ClearRecovery();
    }

    private async Task OpenAsync()
    {
        // Without a storage provider the command ends silently after the discard question.
        if (!await ConfirmDiscardAsync() || Storage is not { } storage)
        {
            return;
        }
        var files = await storage.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Präsentation öffnen",
            AllowMultiple = false,
            FileTypeFilter = [PresentationTypes, FilePickerFileTypes.All]
        });
        if (files.Count > 0)
        {
            // Passing true skips a second discard question, since it was already answered above.
            await OpenStorageFileAsync(files[0], true);
        }
    }

    private async Task OpenStorageFileAsync(IStorageFile file, bool confirmed = false)
    {
        if (!confirmed && !await ConfirmDiscardAsync())
        {
            return;
        }
        try
        {
            Presentation presentation;
            // The stream stays open only while parsing; Task.Run keeps parsing off the UI thread,
            // and the stream is closed before SetDocument.
            await using (var stream = await file.OpenReadAsync())
            {
                presentation = await Task.Run(() => PresentationFile.Open(stream, file.Name));
            }
            var document = new Document(presentation, file.Name)
            {
                Format = PresentationFile.FormatOf(file.Name)
            };
            // A local path is preferred; without one the IStorageFile is kept on the document
            // instead.
            var path = file.TryGetLocalPath();
            if (path != null)
            {
                document.Path = path;
            }
            else
            {
                document.StorageFile = file;
            }
            // The document is set before bookmarking, so a bookmark failure cannot stop the file
            // from opening.
            SetDocument(document);
            ClearRecovery();
            string bookmark = null;
            // Bookmark errors are swallowed; the recent entry is then added without one.
            try
            {
                if (file.CanBookmark)
                {
                    bookmark = await file.SaveBookmarkAsync();
                }
            }
            catch
            {
            }
            // A bookmark is stored only when there is no local path; path entries reopen through
            // the path.
            _settings.AddRecent(new RecentFile { Name = file.Name, Path = document.Path, Bookmark = document.Path == null ? bookmark : null });
        }
        catch (Exception exception)
        {
            await ShowError($"„{file.Name}“ konnte nicht geöffnet werden.\n\n{exception.Message}");
        }
    }

    /// <summary>
    /// Opens a file by path directly, without asking about unsaved changes, and records it as a
    /// path-only recent entry.
    /// </summary>
    public async Task OpenPathAsync(string path)
    {
        try
        {
            Presentation presentation;
            await using (var stream = File.OpenRead(path))
            {
                // As in OpenStorageFileAsync, the path also selects the format and the stream
                // closes after parsing.
                presentation = await Task.Run(() => PresentationFile.Open(stream, path));
            }
            var document = new Document(presentation, Path.GetFileName(path))
            {
                Path = path,
                Format = PresentationFile.FormatOf(path)
            };
            SetDocument(document);
            _settings.AddRecent(new RecentFile { Name = document.Name, Path = path });
        }
        catch (Exception exception)
        {
            // Open errors, including a missing file, end in a warning that names the file.
            await ShowError($"„{Path.GetFileName(path)}“ konnte nicht geöffnet werden.\n\n{exception.Message}");
        }
    }
}

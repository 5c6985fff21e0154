/*
 * Builds the help dialogs (about box and shortcut list), runs the update check with its
 * download-and-install flow, and inserts new text boxes, shapes, images and tables into the
 * current slide. Every new element goes through InsertElement, which ends any text edit, takes an
 * undo snapshot, appends the element, marks the document changed, selects it and schedules
 * thumbnail refresh. The image commands share PickImageAsync and ReadImageAsync, which return the
 * file bytes plus a format tag taken from the extension. The update flow is guarded by
 * _updateRunning, which a finally block resets on every exit path.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Input;
using Avalonia.Threading;
using SlideBeam.App.Render;
using SlideBeam.App.Services;
using SlideBeam.App.Views;
using SlideBeam.Core.Formats;
using SlideBeam.Core.Model;
using SlideBeam.Core.Updates;
using Peldevio.Ui;

namespace SlideBeam.App;

public sealed partial class MainView : UserControl
{
    // ---------- Hilfe / Kürzel ------------------------------------------------------------------------
    async Task ShowAboutAsync()
    {
        var panel = new StackPanel { Spacing = 4 };
        var head = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 14 };
        // Logo may be null; the header then holds only the text column.
        var logo = Logo();
        if (logo != null) head.Children.Add(new Image { Source = logo, Width = 68, Height = 68 });
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        // Wortmarke: PELDEVIO halbfett in Akzent, SHOW leicht
        var title = new TextBlock { FontSize = 26, LetterSpacing = 2 };
        title.Inlines!.Add(new Run("PELDEVIO") { FontWeight = Avalonia.Media.FontWeight.SemiBold, Foreground = Palette.Brush("Accent") });
        title.Inlines!.Add(new Run("SHOW") { FontWeight = Avalonia.Media.FontWeight.Light });
        text.Children.Add(title);
        text.Children.Add(new TextBlock { Text = "Version " + UpdateService.DisplayVersion + " · " + Platform.Current.Name, Classes = { "dim" } });
        head.Children.Add(text);
        panel.Children.Add(head);
        // The "for company" line appears only when a company name is configured; an empty name
        // skips it.
        if (CompanyBranding.CompanyName.Length > 0)
            panel.Children.Add(new TextBlock { Text = "Für " + CompanyBranding.CompanyName + " · Gebaut von GalvoVel", Classes = { "accent" }, Margin = new Thickness(0, 8, 0, 0) });
        panel.Children.Add(new TextBlock { Text = "Präsentationen erstellen, bearbeiten und vorführen: PowerPoint (.pptx) und LibreOffice (.odp) öffnen und speichern, Designs, Layouts, Formen, Bilder, Tabellen, Diagramme, QR-Codes, Übergänge und Animationen, Referentenansicht mit Notizen und Zeit, Laserpointer und Stift, Export als PDF, Handzettel und Bilder.", Margin = new Thickness(0, 10, 0, 0), TextWrapping = Avalonia.Media.TextWrapping.Wrap });
        panel.Children.Add(new TextBlock { Text = "Einstellungen: " + Platform.Current.DataDirectory + "\n\nVerwendete Bibliotheken: Avalonia (MIT), Open XML SDK (MIT), QRCoder (MIT), BouncyCastle (MIT), Material Design Icons (Apache 2.0), Schriften Inter, Carlito, Liberation (SIL OFL 1.1).", Margin = new Thickness(0, 6, 0, 0), TextWrapping = Avalonia.Media.TextWrapping.Wrap, FontSize = 12, Classes = { "mute" } });
        // The license line is shown only on platforms that require a license and only for a valid
        // license; the label and expiry parts are left out when null.
        if (Platform.Current.RequiresLicense)
        {
            var lic = License.Current();
            if (lic is { Valid: true })
                panel.Children.Add(new TextBlock { Text = "Lizenz: PeldevioOffice für Android · " + lic.Company + (lic.Label != null ? " (" + lic.Label + ")" : "") + " · Schlüssel " + lic.Key + (lic.Expires != null ? " · gültig bis " + lic.Expires : ""), TextWrapping = Avalonia.Media.TextWrapping.Wrap, FontSize = 12, Classes = { "dim" }, Margin = new Thickness(0, 6, 0, 0) });
        }
        var credit = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
        credit.Children.Add(new TextBlock { Text = "Ein Programm von GalvoVel · ", Classes = { "dim" }, VerticalAlignment = VerticalAlignment.Center });
        Button link = new() { Content = "galvovel.global", Padding = new Thickness(0), Background = Avalonia.Media.Brushes.Transparent, BorderThickness = new Thickness(0), Cursor = new Cursor(StandardCursorType.Hand) };
        // Binding to the resource observable instead of assigning a fixed brush lets the link
        // colour follow changes to the "Accent" resource.
        link.Bind(Button.ForegroundProperty, link.GetResourceObservable("Accent"));
        link.Click += delegate { Platform.Current.OpenUrl("https://galvovel.global"); };
        credit.Children.Add(link);
        panel.Children.Add(credit);
        panel.Children.Add(new TextBlock { Text = "© " + DateTime.Now.Year + " GalvoVel", FontSize = 11, Classes = { "mute" } });
        // Button index 1 starts a manual check, so "up to date" and errors are reported instead of
        // staying silent.
        if (await Dialogs.ShowAsync("Über SlideBeam", panel, new[] { "OK", "Nach Updates suchen" }) == 1)
            await CheckUpdatesAsync(true);
    }

    Task ShowShortcutsAsync()
    {
        return Dialogs.MessageAsync("Tastenkürzel", "F5 – Präsentation von Beginn · Umschalt+F5 – ab aktueller Folie\nStrg+N / O / S – Neu / Öffnen / Speichern · Strg+Umschalt+S – Speichern unter · Strg+P – PDF\nStrg+M – Neue Folie · Bild auf/ab – Folie wechseln · Strg+Z / Y – Rückgängig / Wiederholen\nStrg+C / X / V / D – Kopieren / Ausschneiden / Einfügen / Duplizieren · Entf – Löschen\nPfeiltasten – verschieben (Umschalt = 10) · Tab – nächstes Element · Enter/F2 – Text bearbeiten · Esc – Ende\nUmschalt beim Ziehen – Seitenverhältnis / gerade Richtung / 15°-Schritte · Strg+Mausrad – Zoom\n\nIn der Präsentation: Leertaste/→ – weiter · ← – zurück · Zahl+Enter – zu Folie · B / W – schwarz / weiß\nL – Laserpointer · P – Stift · E – Stift löschen · Esc – beenden");
    }

    /// <summary>Aktualisierungsprüfung: lautlos oder auf Wunsch aus der Hilfe. Wo Updates über den Store laufen, öffnet der Button den App-Store (Vise Yard).</summary>
    async Task CheckUpdatesAsync(bool manual)
    {
        // Re-entry guard: a call while a check or download is already running returns at once, for
        // example a manual check clicked during the silent one.
        if (_updateRunning) return;
        _updateRunning = true;
        try
        {
            UpdateOffer? offer;
            // Failures are reported only for manual checks; a silent check swallows them and
            // returns.
            try { offer = await UpdateService.CheckAsync(manual); }
            catch (Exception e) { if (manual) await ShowError("Die Update-Prüfung ist fehlgeschlagen. Besteht eine Internetverbindung?\n\nDetails: " + e.Message); return; }
            if (offer == null)
            {
                if (manual) await Dialogs.MessageAsync("Updates", "SlideBeam ist auf dem neuesten Stand (Version " + UpdateService.DisplayVersion + ").");
                return;
            }
            // The key combines version and commit, so a skipped "2.1-abc" does not suppress a
            // later "2.1-def" with the same version number.
            var key = offer.Version + "-" + offer.Commit;
            // The skip preference applies only to silent checks; a manual check always shows the
            // offer.
            if (!manual && _settings.SkippedUpdate == key) return;       // diese Version wurde überspringen gewählt

            // Size is in bytes and 1048576 converts it to MB, e.g. 15728640 bytes shows " (15.0
            // MB)"; a size of zero drops the suffix.
            var size = offer.Size > 0 ? $" ({offer.Size / 1048576.0:0.0} MB)" : "";
            var install = Platform.Current.UpdatesViaStore ? "In Vise Yard öffnen" : "Jetzt installieren";
            // Only silent checks get "Überspringen" at index 2, so choice 2 can only come from
            // that list.
            var buttons = manual ? new[] { install, "Später" } : new[] { install, "Später", "Überspringen" };
            var choice = await Dialogs.MessageAsync("Neue Version verfügbar",
                $"SlideBeam {offer.Label} ist verfügbar{size}.\nInstalliert ist {UpdateService.DisplayVersion}.", DialogKind.Info, buttons);
            if (choice == 2) { _settings.SkippedUpdate = key; _settings.Save(); return; }
            // Any choice other than install ends here.
            if (choice != 0) return;
            if (Platform.Current.UpdatesViaStore)        // öffnet die Vise-Yard-App
            {
                Platform.Current.OpenStore();
                return;
            }

            // Download mit Fortschrittsfenster, das nebenher offenbleibt.
            var bar = new ProgressBar { Minimum = 0, Maximum = 1, Height = 6, Margin = new Thickness(0, 8, 0, 0) };
            var label = new TextBlock { Text = "Lade herunter …", Classes = { "dim" } };
            var body = new StackPanel { Spacing = 4 };
            body.Children.Add(label);
            body.Children.Add(bar);
            var cts = new CancellationTokenSource();
            // The dialog task is deliberately not awaited: it stays open during the download and
            // completes when the user cancels or CancelTop closes it.
            var dialog = Dialogs.ShowAsync("Update", body, new[] { "Abbrechen" }, -1, 0);
            // Completion of the dialog, by whatever cause, cancels the download token; the
            // continuation runs on the UI context.
            _ = dialog.ContinueWith(_ => cts.Cancel(), TaskScheduler.FromCurrentSynchronizationContext());
            string file;
            try
            {
                // The Progress callbacks run on the UI context where it was created, so they can
                // touch the bar; v runs from 0 to 1, e.g. 0.427 shows "43 %".
                file = await UpdateService.DownloadAsync(offer, new Progress<double>(v => { bar.Value = v; label.Text = $"Lade herunter … {v * 100:0} %"; }), cts.Token);
            }
            catch (OperationCanceledException) { return; }
            catch (Exception e)
            {
                // Closes the still-open progress dialog before the error dialog opens.
                Dialogs.CancelTop();
                await ShowError("Das Update konnte nicht geladen werden.\n\nDetails: " + e.Message);
                return;
            }
            // CancelTop is called only while the progress dialog is still open.
            if (!dialog.IsCompleted) Dialogs.CancelTop();

            // Declining to discard unsaved work leaves the downloaded file uninstalled.
            if (!await ConfirmDiscardAsync()) return;       // nicht gesicherte Arbeit geht beim Neustart verloren
            string? problem;
            // InstallUpdateAsync returns a problem text or null; exceptions are turned into the
            // same kind of text so one dialog reports both.
            try { problem = await Platform.Current.InstallUpdateAsync(file); }
            catch (Exception e) { problem = "Die Installation konnte nicht gestartet werden.\n\nDetails: " + e.Message; }
            if (problem != null) await Dialogs.MessageAsync("Update", problem);
        }
        finally { _updateRunning = false; }
    }

    // ---------- Einfügen ---------------------------------------------------------------------------------
    void InsertElement(Element e, bool edit = false)
    {
        var slide = CurrentSlide;
        // Without a current slide nothing is inserted and no snapshot is taken.
        if (slide == null) return;
        Canvas.EndEdit();
        // The snapshot precedes the change so undo restores the slide without the new element.
        _doc.Snapshot(_slideIndex);
        slide.Elements.Add(e);
        _doc.MarkChanged();
        Canvas.Select(e);
        // With edit set, text editing opens at once, as text boxes need.
        if (edit) Canvas.BeginEdit(e);
        ScheduleThumbs();
    }

    void InsertTextBox()
    {
        // Centred horizontally, 50 % wide and 14 % tall at 40 % height; on a 1280×720 slide: X
        // 320, Y 288, W 640, H 100.8.
        var tb = new ShapeElement
        {
            X = P.Width * 0.25,
            Y = P.Height * 0.4,
            W = P.Width * 0.5,
            H = P.Height * 0.14,
            Text = TextBody.Plain("", 24, HAlign.Left)     // ShrinkToFit ist voreingestellt
        };
        // Shrink-to-fit is switched off for new text boxes.
        tb.Text.ShrinkToFit = false;
        InsertElement(tb, edit: true);
    }

    void InsertShape(ShapeKind kind)
    {
        // r is 28 % of the shorter slide side, e.g. 201.6 on a 1280×720 slide.
        var r = Math.Min(P.Width, P.Height) * 0.28;
        Element s;
        if (kind is ShapeKind.Line or ShapeKind.Arrow)
        {
            // Linie/Pfeil brauchen keine Höhe; gezeichnet von links nach rechts, nicht abgewinkelt.
            s = new ShapeElement { Shape = kind, X = P.Width / 2 - r, Y = P.Height / 2, W = r * 2, H = 0, LineColor = ColorRef.Theme("accent1"), LineWidth = 4 };
        }
        else
        {
            // Wide kinds get width 1.6r and an offset of 0.8r so they stay centred; others get an
            // r×r box offset by 0.5r. With r 201.6 on width 1280 a right arrow gets X 478.72, W
            // 322.56.
            s = new ShapeElement
            {
                Shape = kind,
                X = P.Width / 2 - r * (kind is ShapeKind.ArrowRight or ShapeKind.ArrowLeft or ShapeKind.Chevron or ShapeKind.Parallelogram ? 0.8 : 0.5),
                Y = P.Height / 2 - r / 2,
                W = r * (kind is ShapeKind.ArrowRight or ShapeKind.ArrowLeft or ShapeKind.Chevron or ShapeKind.Parallelogram ? 1.6 : 1),
                H = r,
                Fill = SlideBeam.Core.Model.Background.Solid(ColorRef.Theme("accent1")),
                Text = new TextBody { Anchor = VAnchor.Middle, Paragraphs = [new Paragraph { Align = HAlign.Center, Runs = [new TextRun { Size = 20 }] }] }
            };
        }
        InsertElement(s);
    }

    /// <summary>
    /// Null while the control is not attached to a top level; PickImageAsync then returns null.
    /// </summary>
    IStorageProvider? Storage => TopLevel.GetTopLevel(this)?.StorageProvider;

    async Task<IStorageFile?> PickImageAsync()
    {
        var provider = Storage;
        if (provider == null) return null;
        var files = await provider.OpenFilePickerAsync(new FilePickerOpenOptions { Title = "Bild einfügen", AllowMultiple = false, FileTypeFilter = [FilePickerFileTypes.ImageAll] });
        // A cancelled picker yields an empty list and therefore null.
        return files.FirstOrDefault();
    }

    static async Task<(byte[] Data, string Format)?> ReadImageAsync(IStorageFile f)
    {
        await using var s = await f.OpenReadAsync();
        using var ms = new MemoryStream();
        await s.CopyToAsync(ms);
        // The format comes from the lower-cased extension only; "Photo.JPG" gives "jpeg", and any
        // unknown or missing extension gives "png" whatever the content.
        return (ms.ToArray(), Path.GetExtension(f.Name).ToLowerInvariant() switch { ".jpg" or ".jpeg" => "jpeg", ".gif" => "gif", ".bmp" => "bmp", ".webp" => "webp", _ => "png" });
    }

    async Task InsertImageAsync()
    {
        var f = await PickImageAsync();
        if (f != null) await InsertImageFileAsync(f);
    }

    /// <summary>Fügt eine Bilddatei mittig ein, eingepasst in 80 % der Folie und nie vergrößert.</summary>
    async Task InsertImageFileAsync(IStorageFile f)
    {
        var img = await ReadImageAsync(f);
        // Bytes that SlideRenderer.Image cannot decode produce an error message and no insertion.
        if (img is not { } d || SlideRenderer.Image(d.Data) is not { } bmp) { await ShowError($"„{f.Name}“ ist kein lesbares Bild."); return; }
        // Fits into 80 % of the slide without enlarging: 4000×3000 on 1280×720 gives min(0.256,
        // 0.192) = 0.192, so 768×576 placed at X 256, Y 72.
        double scale = Math.Min(1, Math.Min(P.Width * 0.8 / bmp.Size.Width, P.Height * 0.8 / bmp.Size.Height));
        double w = bmp.Size.Width * scale, h = bmp.Size.Height * scale;
        InsertElement(new ImageElement { Data = d.Data, Format = d.Format, X = (P.Width - w) / 2, Y = (P.Height - h) / 2, W = w, H = h });
    }

    /// <summary>Füllt einen Bilder-Platzhalter mit einem gewählten Bild, füllend zugeschnitten („Center Crop“) und
    /// bei abgerundeter Form entsprechend abgerundet.</summary>
    async Task FillPicturePlaceholderAsync(ShapeElement ph)
    {
        var f = await PickImageAsync();
        var img = f == null ? null : await ReadImageAsync(f);
        if (img == null) return;
        PlaceIntoPlaceholder(ph, img.Value.Data, img.Value.Format);
    }

    /// <summary>Schneidet das Bild zu und ersetzt den Platzhalter durch das Bild.</summary>
    void PlaceIntoPlaceholder(ShapeElement ph, byte[] data, string format)
    {
        // Undecodable bytes are ignored here without a message, unlike InsertImageFileAsync.
        if (CurrentSlide == null || SlideRenderer.Image(data) is not { } bmp) return;
        _doc.Snapshot(_slideIndex);
        var img = new ImageElement
        {
            Data = data, Format = format,
            X = ph.X, Y = ph.Y, W = ph.W, H = ph.H,
            CornerRadius = ph.Shape == ShapeKind.RoundRect ? Math.Min(ph.W, ph.H) * ph.Corner : 0
        };
        // Cover yields a bitmap region matching the placeholder's aspect; the four crops turn it
        // into fractions trimmed from each edge. A centred 1000×1000 region of a 2000×1000 image
        // gives CropLeft and CropRight 0.25, top and bottom 0.
        var crop = SlideRenderer.Cover(bmp.Size, new Size(ph.W, ph.H));
        img.CropLeft = crop.X / bmp.Size.Width;
        img.CropRight = 1 - (crop.X + crop.Width) / bmp.Size.Width;
        img.CropTop = crop.Y / bmp.Size.Height;
        img.CropBottom = 1 - (crop.Y + crop.Height) / bmp.Size.Height;
        var elements = CurrentSlide.Elements;
        // Replacing in the same list slot keeps the placeholder's stacking position.
        elements[elements.IndexOf(ph)] = img;
        _doc.MarkChanged();
        Canvas.Select(img);
        ScheduleThumbs();
    }

    async Task ReplaceImageAsync(ImageElement target)
    {
        var f = await PickImageAsync();
        var img = f == null ? null : await ReadImageAsync(f);
        if (img == null) return;
        _doc.Snapshot(_slideIndex);
        target.Data = img.Value.Data;
        target.Format = img.Value.Format;
        var bmp = SlideRenderer.Image(img.Value.Data);
        // Height follows the kept width and the new aspect, e.g. W 400 with a 1600×900 image gives
        // H 225; an undecodable image leaves the size unchanged.
        if (bmp != null) target.H = target.W * bmp.Size.Height / bmp.Size.Width;
        // Old crop values belong to the previous image, so all four are reset.
        target.CropLeft = target.CropRight = target.CropTop = target.CropBottom = 0;
        _doc.MarkChanged();
        // The element was changed in place, so the canvas is redrawn explicitly.
        Canvas.InvalidateVisual();
        ScheduleThumbs();
    }

    /// <summary>Fügt eine leere Tabelle mittig ein und öffnet direkt die Zellbearbeitung.</summary>
    void InsertTable(int rows, int cols)
    {
        // 220 per column capped at 84 % of the slide width, 52 per row: 3 columns on width 1280
        // give min(1075.2, 660) = 660 and X 310.
        var width = Math.Min(P.Width * 0.84, cols * 220.0);
        var height = rows * 52.0;
        // Vertically centred but never above 25 % of the height: 4 rows (208) on 720 give Y 256,
        // 12 rows (624) would give 48 and are clamped to 180.
        var t = TableElement.Create(rows, cols, (P.Width - width) / 2, Math.Max(P.Height * 0.25, (P.Height - height) / 2), width, height);
        t.FontSize = 18;
        // Every run in every cell is set to 18 to match the table's FontSize.
        foreach (var run in t.Cells.SelectMany(row => row).SelectMany(body => body.Paragraphs).SelectMany(p => p.Runs))
            run.Size = 18;
        InsertElement(t);
        Canvas.BeginEdit(t);
    }
}

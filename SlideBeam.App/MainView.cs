/*
 * Builds the whole editor view in code around two pieces of shared state: the current Document and
 * the current slide index, which every refresh method reads. The constructor wires the canvas
 * events so that each edit is snapshotted for undo first and marked changed afterwards. It then
 * builds the layout and starts, unless an invalid license puts an activation panel in front and
 * holds back the start until activation. Change, Undo and Redo end any text edit, update the
 * document history and re-navigate through GoTo. The same long-lived controls are moved into a
 * compact or wide layout whenever the width crosses 900 pixels.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Material.Icons;
using Material.Icons.Avalonia;
using Peldevio.Ui;
using SkiaSharp;
using SlideBeam.App.Services;
using SlideBeam.App.Dialogs;
using SlideBeam.App.Views;
using SlideBeam.Core.Model;
using SlideBeam.Core;

namespace SlideBeam.App;

/// <summary>The whole editor: ribbon, slide canvas, thumbnails, properties, notes and the backstage.</summary>
public sealed partial class MainView : UserControl
{
    private readonly AppSettings _settings;
    private readonly Grid _root;
    /// <summary>
    /// Fixed at construction; when true, OnSizeChanged keeps the layout compact at any width.
    /// </summary>
    private readonly bool _mobile;
    private bool _compact;

    private Document _doc;
    /// <summary>
    /// Change and AfterHistory set this to -1 for a moment, so that GoTo cannot take its early
    /// return and must re-show the slide.
    /// </summary>
    private int _slideIndex;

    // Layout widgets (re-parented when the compact/wide layout switches).
    private readonly DialogHost Dialogs = new();
    private readonly SlideCanvas Canvas;
    private readonly ContentControl _ribbonHost;
    private readonly StackPanel _tabStrip;
    private readonly ListBox _thumbs;
    private readonly Border _thumbPane;
    private readonly Border _propsPane;
    private readonly StackPanel _props;
    private readonly TextBox _notes;
    private readonly Border _notesPane;
    private readonly TextBlock _titleText;
    private readonly Border _dirtyDot;
    private readonly TextBlock _status;
    private readonly TextBlock _zoomText;
    private readonly Panel _backstage;
    private readonly Panel _showLayer;
    /// <summary>
    /// Used as a debounce: ScheduleThumbs restarts it on each canvas change, so a burst of edits
    /// redraws the thumbnail only once, 250 ms after the last one.
    /// </summary>
    private readonly DispatcherTimer _thumbTimer = new() { Interval = TimeSpan.FromMilliseconds(250) };

    /// <summary>
    /// Runs AutoSave every 60 seconds, but only from the point where Start has run.
    /// </summary>
    private readonly DispatcherTimer _autosave = new() { Interval = TimeSpan.FromSeconds(60) };
    private string _currentTab = "Start";
    /// <summary>
    /// Set while code writes the notes text or the thumbnail selection, so that handlers checking
    /// it do not treat those writes as user edits.
    /// </summary>
    private bool _updatingUi;
    private Action? _applyInsets;
    /// <summary>
    /// Start can be reached from the constructor and from the activation handler; this flag lets
    /// only the first call through.
    /// </summary>
    private bool _started;
    private bool _updateRunning;
    private bool _thumbsBuilt;
    private bool _propsSheetOpen;
    /// <summary>
    /// Built tab content, keyed by tab name. BuildLayout clears it. SetDocument and AfterHistory
    /// drop the "Entwurf" entry and reselect that tab when it is showing in the wide layout.
    /// </summary>
    private readonly Dictionary<string, Control> _tabs = new();

    private ComboBox? _fontBox;
    private ComboBox? _sizeBox;
    private ToggleButton? _boldBtn;
    private ToggleButton? _italicBtn;
    private ToggleButton? _underBtn;
    private ToggleButton? _strikeBtn;
    private ComboBox? _transBox;
    private ComboBox? _animBox;

    private ShowController? _show;
    private ShowView? _showView;
    private Window? _audience;
    private WindowState _windowStateBefore;

    public event EventHandler<string>? TitleChanged;
    public event EventHandler? QuitRequested;

    public MainView(string? startupFile = null)
    {
        _settings = SlideBeamApp.Settings;
        _mobile = Platform.Current.IsMobile;
        _root = new Grid();
        Focusable = true;
        if (_mobile) Classes.Add("touch");
        Bind(TemplatedControl.ForegroundProperty, this.GetResourceObservable("Text"));
        Bind(TemplatedControl.BackgroundProperty, this.GetResourceObservable("Bg0"));
        FontSize = 13;

        Canvas = new SlideCanvas { TouchMode = _mobile, SnapEnabled = _settings.SnapToGuides, ShowGrid = _settings.ShowGrid };
        // The snapshot must be taken before the canvas mutates the slide, so that undo restores
        // the state from before the edit.
        Canvas.BeforeChange += () => _doc.Snapshot(_slideIndex);
        Canvas.AfterChange += () => { _doc.MarkChanged(); ScheduleThumbs(); RefreshProperties(); };
        Canvas.SelectionChanged += () => { RefreshRibbonState(); RefreshProperties(); UpdateStatus(); };
        Canvas.TextStateChanged += RefreshRibbonState;
        Canvas.ContextRequested += ShowCanvasMenu;
        Canvas.ElementActivated += OnElementActivated;
        // GoTo clamps the index, so scrolling past the last slide stays on the last slide.
        Canvas.WheelSlide += delta => GoTo(_slideIndex + delta);
        Canvas.ZoomChanged += UpdateStatus;

        _ribbonHost = new ContentControl();
        _tabStrip = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
        _thumbs = new ListBox { Background = Brushes.Transparent };
        _thumbPane = new Border { BorderThickness = new Thickness(0, 0, 1, 0) };
        _propsPane = new Border { BorderThickness = new Thickness(1, 0, 0, 0), Width = 292 };
        _props = new StackPanel { Spacing = 10, Margin = new Thickness(14) };
        _notes = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Watermark = "Notizen für den Vortrag …", Padding = new Thickness(14, 8) };
        _notes.Classes.Add("bare");
        _notesPane = new Border { BorderThickness = new Thickness(0, 1, 0, 0), Height = 120, };
        _titleText = new TextBlock { FontSize = 14, FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
        _dirtyDot = new Border { Width = 8, Height = 8, CornerRadius = new CornerRadius(4), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0), IsVisible = false };
        _status = new TextBlock { FontSize = 12, Classes = { "dim" }, VerticalAlignment = VerticalAlignment.Center };
        _zoomText = new TextBlock { FontSize = 12, Classes = { "dim" }, VerticalAlignment = VerticalAlignment.Center, MinWidth = 44, TextAlignment = TextAlignment.Center };
        _backstage = new Panel { IsVisible = false };
        _showLayer = new Panel { IsVisible = false };

        // The timer stops itself on its first tick, so each burst of changes gives exactly one
        // thumbnail redraw.
        _thumbTimer.Tick += (_, _) => { _thumbTimer.Stop(); _ = UpdateCurrentThumbAsync(); };
        _autosave.Tick += (_, _) => AutoSave();
        _notes.TextChanging += (_, _) =>
        {
            // Skipped while LoadNotes fills the box or when no slide is current. Otherwise each
            // text change takes its own snapshot before storing the notes.
            if (_updatingUi || CurrentSlide is not { } s) return;
            _doc.Snapshot(_slideIndex);
            s.Notes = _notes.Text;
            _doc.MarkChanged();
        };

        _root.RowDefinitions = new RowDefinitions("*");
        Content = _root;
        AddHandler(DragDrop.DropEvent, OnDrop);
        DragDrop.SetAllowDrop(this, true);
        AttachedToVisualTree += (_, _) => Focus();

        // A document must exist before BuildLayout, because BuildLayout indexes P.Slides.
        _doc = NewDocument();
        _compact = _mobile;
        BuildLayout();
        // A null license lets the start go ahead. An invalid one puts the activation panel over
        // the layout and returns without calling Start.
        if (Platform.Current.RequiresLicense)
        {
            var lic = License.Current();
            if (lic is not null && !lic.Valid)
            {
                var panel = new ActivationPanel("SlideBeam", lic.Error);
                _root.Children.Add(panel);
                panel.Activated += (_, _) => { _root.Children.Remove(panel); Start(startupFile); };
                return;
            }
        }
        Start(startupFile);
    }

    /// <summary>Run once: start autosave, open the start file or offer recovery, then check for updates.</summary>
    private void Start(string? startupFile)
    {
        if (_started) return;
        _started = true;
        _autosave.Start();
        // Queued at background priority, behind pending layout and input work. The update checks
        // run only after opening the file or offering recovery has finished.
        Dispatcher.UIThread.Post(async () =>
        {
            if (startupFile != null) await OpenPathAsync(startupFile);
            else await OfferRecoveryAsync();
            if (_settings.CheckUpdatesOnStartup)
            {
                await CheckUpdatesAsync(false);
                if (await CompanyBranding.CheckForUpdateAsync() is { } version)
                    Dialogs.Toast($"Neues Firmen-Design (Version {version}) – wird beim nächsten Start übernommen.", 5d);
            }
        }, DispatcherPriority.Background);
    }

    private Document NewDocument(DesignTheme? theme = null, bool? wide = null)
    {
        // A missing theme falls back to the default design from the settings, and a missing wide
        // flag falls back to the DefaultWide setting.
        theme ??= DesignByName(_settings.DefaultDesign);
        var pres = Layouts.NewPresentation(theme, wide ?? _settings.DefaultWide);
        pres.Author = _settings.AuthorName;
        var doc = new Document(pres, "Präsentation");
        doc.Changed += OnDocChanged;
        return doc;
    }

    private IReadOnlyList<DesignTheme> Designs()
    {
        var list = new List<DesignTheme>();
        var company = CompanyBranding.Theme;
        // The company design is listed first, and only when it has colors. As a result,
        // Designs()[0] is the company design when there is one, and otherwise the first built-in
        // design.
        if (company != null && company.Colors.Count > 0) list.Add(DesignTheme.FromCompany(company.CompanyName, company.Colors));
        list.AddRange(DesignTheme.BuiltIn());
        return list;
    }

    /// <summary>A fresh copy of a design by name, falling back to the first design.</summary>
    private DesignTheme DesignByName(string? name) =>
        Designs().FirstOrDefault(d => d.Name == name)?.Clone() ?? Designs()[0].Clone();

    private Presentation P => _doc.P;
    /// <summary>
    /// Null for any index outside the slide list, including the temporary -1.
    /// </summary>
    private Slide? CurrentSlide => _slideIndex >= 0 && _slideIndex < P.Slides.Count ? P.Slides[_slideIndex] : null;

    // ---------- document management ----------
    private void OnDocChanged()
    {
        _dirtyDot.IsVisible = _doc.Dirty;
        UpdateTitle();
        UpdateStatus();
    }

    private void SetDocument(Document d)
    {
        // Always starts at slide 0, and P.Slides[0] requires that the document has at least one
        // slide.
        _doc = d; _doc.Changed += OnDocChanged;
        HideBackstage();
        _slideIndex = 0;
        Canvas.Show(P, P.Slides[0]);
        RefreshThumbs();
        RefreshProperties();
        RefreshRibbonState();
        LoadNotes();
        UpdateTitle();
        UpdateStatus();
        _dirtyDot.IsVisible = d.Dirty;
        _tabs.Remove("Entwurf");
        if (_currentTab == "Entwurf" && !_compact) SelectTab("Entwurf");
    }

    private void UpdateTitle()
    {
        _titleText.Text = _doc.Name;
        // The event text is marked when dirty, for example "● Präsentation – SlideBeam".
        TitleChanged?.Invoke(this, (_doc.Dirty ? "● " : "") + _doc.Name + " – SlideBeam");
    }

    private void UpdateStatus()
    {
        var s = CurrentSlide;
        // The index is zero-based, so index 2 in a ten-slide presentation shows "Folie 3 von 10".
        _status.Text = $"Folie {_slideIndex + 1} von {P.Slides.Count}" +
                       (s is { Hidden: true } ? " (ausgeblendet)" : "") +
                       $"  ·  Design „{P.Theme.Name}“  ·  " + (P.IsWide ? "16:9" : "4:3");
        // An EffectiveScale of 0.756 is shown as "76 %".
        _zoomText.Text = $"{Canvas.EffectiveScale * 100:0} %";
    }

    // ---------- navigation ----------
    private void GoTo(int index, bool keepSelection = false)
    {
        if (P.Slides.Count == 0) return;
        index = Math.Clamp(index, 0, P.Slides.Count - 1);
        // The reference check also catches the case where an undo has replaced the slide object at
        // the same index. With keepSelection set, the canvas is always shown again.
        if (index == _slideIndex && ReferenceEquals(Canvas.Slide, P.Slides[index]) && !keepSelection) return;
        // Ends any in-place edit on the previous slide before the canvas switches slides.
        Canvas.EndEdit();
        _slideIndex = index;
        Canvas.Show(P, P.Slides[index], keepSelection);
        LoadNotes();
        _updatingUi = true;
        if (_thumbs.SelectedIndex != index) _thumbs.SelectedIndex = index;
        _updatingUi = false;
        _thumbs.ScrollIntoView(index);
        RefreshProperties();
        UpdateStatus();
    }

    private void LoadNotes()
    {
        _updatingUi = true;
        _notes.Text = CurrentSlide?.Notes ?? "";
        _updatingUi = false;
    }

    /// <summary>Mutate the presentation with undo support, then refresh.</summary>
    private void Change(Action action, int? goTo = null)
    {
        Canvas.EndEdit();
        _doc.Snapshot(_slideIndex);
        action();
        _doc.MarkChanged();
        RefreshThumbs();
        // The target is clamped before the mutation's effect on the count is seen; for example, a
        // goTo of 5 after deleting down to 5 slides becomes 4.
        var t = Math.Clamp(goTo ?? _slideIndex, 0, P.Slides.Count - 1);
        _slideIndex = -1;
        GoTo(t);
    }

    private void Undo()
    {
        Canvas.EndEdit();
        // A negative result means there was nothing to undo, and then nothing is refreshed.
        var slide = _doc.Undo(_slideIndex);
        if (slide < 0) return;
        AfterHistory(slide);
    }

    private void Redo()
    {
        Canvas.EndEdit();
        var slide = _doc.Redo(_slideIndex);
        if (slide < 0) return;
        AfterHistory(slide);
    }

    private void AfterHistory(int slide)
    {
        // The -1 makes GoTo re-show the slide even when the history step leaves the index
        // unchanged.
        _slideIndex = -1;
        RefreshThumbs();
        GoTo(slide);
        Canvas.Show(P, P.Slides[Math.Clamp(slide, 0, P.Slides.Count - 1)]);
        RefreshRibbonState();
        _tabs.Remove("Entwurf");
        if (_currentTab == "Entwurf" && !_compact) SelectTab("Entwurf");
    }

    private void ScheduleThumbs() { _thumbTimer.Stop(); _thumbTimer.Start(); }

    /// <summary>Redraws the current slide's thumbnail, which renders the live slide.</summary>
    private Task UpdateCurrentThumbAsync()
    {
        // Only thumbnails whose container has been created are redrawn; otherwise the empty
        // fallback means nothing happens.
        foreach (var t in _thumbs.ContainerFromIndex(_slideIndex)?.GetVisualDescendants().OfType<SlideThumb>() ?? []) t.InvalidateVisual();
        return Task.CompletedTask;
    }

    // ---------- layout ----------
    protected override void OnSizeChanged(SizeChangedEventArgs e)
    {
        base.OnSizeChanged(e);
        // The layout is rebuilt only when the mode actually flips, not on every resize.
        var compact = _mobile || e.NewSize.Width < 900;
        if (compact != _compact) { _compact = compact; BuildLayout(); }
    }

    private void BuildLayout()
    {
        // Each control can have only one parent, so all reused controls leave their old containers
        // before the new tree is built.
        foreach (var c in new Control[] { Canvas, _thumbs, _notes, _ribbonHost, _tabStrip, _titleText, _dirtyDot, _status, _zoomText, _props, _thumbPane, _propsPane, _notesPane }) Detach(c);
        // The activation panel stays on top of a rebuilt layout until activation succeeds.
        var activation = _root.Children.OfType<ActivationPanel>().FirstOrDefault();
        _root.Children.Clear();
        _tabs.Clear();

        var dock = new DockPanel();
        if (_compact) BuildCompact(dock); else BuildWide(dock);
        _root.Children.Add(dock);

        // All of these share the grid's single cell, and later children draw on top: the
        // backstage, then the show layer, then dialogs, with the activation panel above
        // everything.
        _backstage.Bind(Panel.BackgroundProperty, _backstage.GetResourceObservable("Bg0"));
        _root.Children.Add(_backstage);
        _root.Children.Add(_showLayer);
        _root.Children.Add(Dialogs);
        if (activation != null) _root.Children.Add(activation);

        RefreshThumbs();
        // Passes keepSelection true, so the canvas selection survives a layout switch. The index
        // is clamped into range.
        Canvas.Show(P, P.Slides[Math.Clamp(_slideIndex, 0, P.Slides.Count - 1)], true);
        RefreshProperties();
        UpdateTitle();
        UpdateStatus();
    }

    /// <summary>Take a control out of its current parent (Avalonia controls can only have one).
    /// Panels, decorators and content controls are covered.</summary>
    private static void Detach(Control c)
    {
        // A control under any other kind of parent stays attached.
        if (c.Parent is Panel p) p.Children.Remove(c);
        else if (c.Parent is Decorator b) b.Child = null;
        else if (c.Parent is ContentControl cc) cc.Content = null;
    }
}

/*
 * Checks text editing in place on the canvas: typing into placeholders, character formatting from
 * the ribbon, caret and selection keys across paragraphs, table cell movement, bullets and
 * numbering. Each test opens a fresh editor window, double-clicks a placeholder to enter editing
 * mode and then sends key and text input to the window. The results are read from the element's
 * TextBody model (paragraphs and runs) and from the canvas's Editing, IsEditingText and CurrentRun
 * state.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.VisualTree;
using SlideBeam.App;
using SlideBeam.Core.Model;
using Xunit;

namespace SlideBeam.Tests;

/// <summary>
/// Text editing in place on the canvas (issue 7), driven through the editor window with mouse,
/// keys and ribbon as a user would.
/// </summary>
public sealed class CanvasTextTests
{
    /// <summary>The editor window on its new presentation (16:9, 1280 × 720 slide units).</summary>
    sealed class Editor
    {
        /// <summary>
        /// A fresh window per test, typed as MainWindow for the ribbon and menu helpers.
        /// </summary>
        public readonly MainWindow W = Ui.Open();
        public readonly SlideCanvas C;

        public Editor() => C = W.GetVisualDescendants().OfType<SlideCanvas>().Single();

        /// <summary>
        /// Returns the first shape on the current slide whose Placeholder matches the name; First
        /// throws if the slide has none.
        /// </summary>
        public ShapeElement Placeholder(string name) => C.Slide!.Elements.OfType<ShapeElement>().First(e => e.Placeholder == name);

        /// <summary>
        /// Two press-and-release pairs at the same point, which the canvas counts as a double-click
        /// and answers by entering text editing.
        /// </summary>
        public void DoubleClick(Point p)
        {
            for (int i = 0; i < 2; i++) { W.MouseDown(p, MouseButton.Left); W.MouseUp(p, MouseButton.Left); }
        }

        /// <summary>
        /// Sends the same key the given number of times, with the same modifiers on each press.
        /// </summary>
        public void Keys(Key k, int times, RawInputModifiers m = RawInputModifiers.None) { for (int i = 0; i < times; i++) W.Key(k, m); }
    }

    [AvaloniaFact]
    public void TypingIntoTitleKeepsLayoutStyleAndUndoesInOneStep()
    {
        var ed = new Editor();
        var title = ed.Placeholder("title");
        ed.DoubleClick(ed.C.Centre(title));
        // After the double-click the title is the element being edited.
        Assert.Same(title, ed.C.Editing);
        ed.W.KeyTextInput("Quar");
        // Two separate text inputs must still end up as one run, as the single-run assertion below
        // checks.
        ed.W.KeyTextInput("tal");
        ed.W.Key(Key.Escape);

        Assert.False(ed.C.IsEditingText);
        var run = Assert.Single(title.Text.Paragraphs.Single().Runs);
        // Size 54 and bold are not typed; they come from the title placeholder's style and must
        // carry over to the new text.
        Assert.Equal(("Quartal", 54.0, true), (run.Text, run.Size, run.Bold));
        ed.W.Key(Key.Z, RawInputModifiers.Control);
        // One Ctrl+Z takes back all typing of the editing session; the placeholder is looked up
        // again in case undo restored a different instance.
        Assert.True(ed.Placeholder("title").Text.IsEmpty);
    }

    [AvaloniaFact]
    public void BoldFromRibbonFormatsOnlyTheSelectionAndFollowsTheCaret()
    {
        var ed = new Editor();
        ed.DoubleClick(ed.C.Centre(ed.Placeholder("subtitle")));
        ed.W.KeyTextInput("eins zwei drei vier");
        ed.W.Key(Key.Home);
        // Five steps right put the caret after "eins ", and nine Shift+Right select "zwei drei".
        ed.Keys(Key.Right, 5);
        ed.Keys(Key.Right, 9, RawInputModifiers.Shift);
        var bold = ed.W.Press<ToggleButton>("Fett (Strg+B)");

        var runs = ed.Placeholder("subtitle").Text.Paragraphs[0].Runs;
        // Bold splits the one run into three, so only the selected words change.
        Assert.Equal(["eins ", "zwei drei", " vier"], runs.Select(r => r.Text));
        Assert.Equal([false, true, false], runs.Select(r => r.Bold));
        ed.W.Key(Key.End);
        Assert.False(ed.C.CurrentRun().Bold);
        Assert.False(bold.IsChecked);
        // Example: End puts the caret at 19, inside " vier"; eight steps left bring it to 11,
        // inside "zwei drei" (5 to 14), so both the current run and the toggle button report bold.
        ed.Keys(Key.Left, 8);
        Assert.True(ed.C.CurrentRun().Bold);
        Assert.True(bold.IsChecked);
    }

    [AvaloniaFact]
    public void EnterSplitsBackspaceJoinsShiftArrowSelectsAcrossParagraphs()
    {
        var ed = new Editor();
        var sub = ed.Placeholder("subtitle");
        ed.DoubleClick(ed.C.Centre(sub));
        ed.W.KeyTextInput("abcd");
        ed.Keys(Key.Left, 2);
        // With the caret between "b" and "c", Enter splits the paragraph into "ab" and "cd".
        ed.W.Key(Key.Enter);
        Assert.Equal(["ab", "cd"], sub.Text.Paragraphs.Select(p => p.Text));
        // Up crosses the space after "ab" into the line above and Down comes back, both keeping x.
        ed.W.Key(Key.Up);
        ed.W.Key(Key.Down);
        // Backspace at the start of the second paragraph joins the two paragraphs again.
        ed.W.Key(Key.Back);
        Assert.Equal("abcd", sub.Text.PlainText);

        ed.W.Key(Key.Enter);
        // From the start of "cd", two Shift+Left select "b" and the paragraph break, so Delete
        // leaves "a" followed by "cd".
        ed.Keys(Key.Left, 2, RawInputModifiers.Shift);
        ed.W.Key(Key.Delete);
        Assert.Equal("acd", sub.Text.PlainText);
        // Entf at the very end deletes nothing, and never the shape.
        ed.W.Key(Key.End);
        ed.W.Key(Key.Delete);
        Assert.Equal("acd", sub.Text.PlainText);
        Assert.Contains(sub, ed.C.Slide!.Elements);
    }

    [AvaloniaFact]
    public void DoubleClickOnAPicturePlaceholderAsksForAPictureInsteadOfEditing()
    {
        var ed = new Editor();
        // The new slide uses the picture-with-text layout, which holds a placeholder named
        // "picture".
        ed.W.Menu("Neue Folie (Strg+M)", "Bild mit Text");
        Element? activated = null;
        ed.C.ElementActivated += e => activated = e;
        var picture = ed.Placeholder("picture");
        ed.DoubleClick(ed.C.Centre(picture));
        Assert.Null(ed.C.Editing);
        // Instead of editing, the canvas raises ElementActivated with the picture placeholder.
        Assert.Same(picture, activated);
    }

    [AvaloniaFact]
    public void NewTableTypesIntoFirstCellAndTabMovesOn()
    {
        var ed = new Editor();
        ed.W.Tab("Einfügen");
        ed.W.Menu("Tabelle", "2 × 2");
        // Inserting a table enters editing straight away, with the caret in the first cell.
        var t = Assert.IsType<TableElement>(ed.C.Editing);
        ed.W.KeyTextInput("A");
        ed.W.Key(Key.Tab);
        ed.W.KeyTextInput("B");
        ed.W.Key(Key.Down);
        ed.W.KeyTextInput("D");
        // Example: A goes to cell (0,0), Tab to (0,1) for B, Down to (1,1) for D, Shift+Tab back
        // to (1,0) for C; read row by row this gives A, B, C, D.
        ed.W.Key(Key.Tab, RawInputModifiers.Shift);
        ed.W.KeyTextInput("C");
        Assert.Equal(["A", "B", "C", "D"], t.Cells.SelectMany(r => r).Select(c => c.PlainText));
    }

    [AvaloniaFact]
    public void BulletButtonTogglesTheListAndTabChangesItsLevel()
    {
        var ed = new Editor();
        var sub = ed.Placeholder("subtitle");
        ed.DoubleClick(ed.C.Centre(sub));
        ed.W.KeyTextInput("Punkt");
        ed.W.Press<Button>("Aufzählung");
        Assert.Equal(BulletKind.Bullet, sub.Text.Paragraphs[0].Bullet);
        // Inside a list Tab indents the paragraph to level 1 rather than moving focus.
        ed.W.Key(Key.Tab);
        Assert.Equal(1, sub.Text.Paragraphs[0].Level);
        ed.W.Press<Button>("Aufzählung");
        Assert.Equal(BulletKind.None, sub.Text.Paragraphs[0].Bullet);
    }

    [AvaloniaFact]
    public void NumberingCountsFromOneOnADeeperLevel()
    {
        var ed = new Editor();
        var sub = ed.Placeholder("subtitle");
        ed.DoubleClick(ed.C.Centre(sub));
        ed.W.KeyTextInput("Eins");
        ed.W.Press<Button>("Nummerierung");
        // Each Enter starts a new paragraph that keeps the numbering, giving "Zwei" and
        // "Unterpunkt".
        foreach (var text in new[] { "Zwei", "Unterpunkt" }) { ed.W.Key(Key.Enter); ed.W.KeyTextInput(text); }
        ed.W.Key(Key.Tab);
        // The labels come from the renderer's text layout; after Tab puts "Unterpunkt" on level 1,
        // its count starts again at 1.
        Assert.Equal(["1.", "2.", "1."], SlideBeam.App.Render.SlideRenderer.LayoutText(sub, DesignTheme.Klar(), false).Paragraphs.Select(p => p.Bullet));
    }
}

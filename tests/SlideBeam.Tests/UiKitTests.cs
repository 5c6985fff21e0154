/*
 * Tests the in-window dialog host by opening message, button-choice, input and list dialogs as
 * tasks, answering them with clicks and keys in a headless window, and checking each task's result
 * and whether a dialog is still shown. Dialogs stack, so Escape and CancelTop act on the dialog on
 * top first, and the one below stays open until it is cancelled in turn.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.LogicalTree;
using Material.Icons;
using Peldevio.Ui;
using Xunit;

namespace SlideBeam.Tests;

/// <summary>The in-window dialogs of Peldevio.Ui, driven by mouse and keyboard in a headless window.</summary>
public class UiKitTests
{
    /// <summary>
    /// The host is the window's whole content, so every dialog it shows lies inside the window and
    /// can receive the simulated clicks.
    /// </summary>
    private static (Window Window, DialogHost Host) Open()
    {
        var host = new DialogHost();
        var window = new Window { Width = 900, Height = 700, Content = host };
        window.Show();
        return (window, host);
    }

    /// <summary>
    /// Takes the last match in logical order, so with stacked dialogs the newest one wins. It
    /// matches buttons with plain-text content and also buttons whose text sits in a nested
    /// TextBlock.
    /// </summary>
    private static Button Find(DialogHost host, string text) =>
        host.GetLogicalDescendants().OfType<Button>().Last(b => b.Content as string == text || b.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == text));

    /// <summary>
    /// Runs the queued UI jobs so a click or key has been processed, then asserts completion before
    /// reading Result, so a dialog that is still open fails the test instead of blocking it.
    /// </summary>
    private static T Done<T>(Task<T> task)
    {
        Dispatcher.UIThread.RunJobs();
        Assert.True(task.IsCompleted);
        return task.Result;
    }

    [AvaloniaFact]
    public void Message_returns_the_clicked_button()
    {
        var (window, host) = Open();
        var answer = host.MessageAsync("Änderungen speichern?", "Speichern?", DialogKind.Question, "Speichern", "Nicht speichern", "Abbrechen");
        window.Click(Find(host, "Nicht speichern"));
        // The answer is the index of the button in the order passed: "Nicht speichern" is second,
        // so 1.
        Assert.Equal(1, Done(answer));
        Assert.False(host.HasOpenDialog);
    }

    [AvaloniaFact]
    public void Esc_and_CancelTop_close_the_top_dialog_with_its_cancel_index()
    {
        var (window, host) = Open();
        // This dialog returns 2 when cancelled later. Escape on the message stacked above it
        // returns -1 and leaves this one open.
        var below = host.ShowAsync("Hintergrund", new TextBlock(), ["Diese Folie", "Alle Folien", "Abbrechen"], 0, 2);
        var top = host.MessageAsync("Update", "Fehler");
        window.Key(Key.Escape);
        Assert.Equal(-1, Done(top));
        Assert.False(below.IsCompleted);
        Assert.True(host.CancelTop());
        Assert.Equal(2, Done(below));
        // With no dialog left, CancelTop reports false.
        Assert.False(host.CancelTop());
    }

    [AvaloniaFact]
    public void Input_returns_the_text_stays_open_while_refused_and_null_on_cancel()
    {
        var (window, host) = Open();
        // The validator refuses text under three characters. Its message shows and the dialog
        // stays open until the text passes.
        var input = host.InputAsync("QR-Code einfügen", "Text:", "", v => v.Length < 3 ? "Zu kurz." : null, ok: "Einfügen");
        Dispatcher.UIThread.RunJobs();
        window.KeyTextInput("ab");
        window.Click(Find(host, "Einfügen"));
        Assert.False(input.IsCompleted);
        Assert.Contains(host.GetLogicalDescendants().OfType<TextBlock>(), t => t.Text == "Zu kurz." && t.IsVisible);
        // Typed text is appended to "ab", so the second submit returns "abcd".
        window.KeyTextInput("cd");
        window.Click(Find(host, "Einfügen"));
        Assert.Equal("abcd", Done(input));

        var cancelled = host.InputAsync("Notizen", "Text:", "alt", multiline: true);
        window.Key(Key.Escape);
        // Escape on an input dialog yields null even though it started with text.
        Assert.Null(Done(cancelled));
    }

    [AvaloniaFact]
    public void Choose_returns_the_picked_row_and_minus_one_on_cancel()
    {
        var (window, host) = Open();
        List<(MaterialIconKind Icon, string Title, string? Subtitle)> items =
            [(MaterialIconKind.ViewAgenda, "3 Folien je Seite", "mit Linien"), (MaterialIconKind.ViewGrid, "6 Folien je Seite", null)];
        var pick = host.ChooseAsync("Handzettel", items);
        // The result is the row's index in items.
        window.Click(Find(host, "6 Folien je Seite"));
        Assert.Equal(1, Done(pick));

        var cancelled = host.ChooseAsync("Handzettel", items);
        // The list dialog has its own "Abbrechen" button, which yields -1.
        window.Click(Find(host, "Abbrechen"));
        Assert.Equal(-1, Done(cancelled));
    }
}

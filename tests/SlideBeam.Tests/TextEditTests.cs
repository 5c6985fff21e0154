/*
 * Tests the text model's editing operations on small bodies made from plain lines: inserting and
 * splitting, deleting across paragraphs, formatting runs over a range, slicing to a string, and
 * growing and shrinking tables. A TextPos is a pair of paragraph index and character offset. Each
 * test checks both the returned caret and the resulting paragraph texts, runs or styles.
 */
using SlideBeam.Core.Model;
using Xunit;

namespace SlideBeam.Tests;

public class TextEditTests
{
    /// <summary>
    /// Sets size 20 and gives only the first paragraph a number bullet, so a test can see whether
    /// new or merged paragraphs take the style of the paragraph where the caret is or the style of
    /// another paragraph.
    /// </summary>
    static TextBody Body(params string[] lines)
    {
        var b = TextBody.Plain(string.Join("\n", lines), 20);
        b.Paragraphs[0].Bullet = BulletKind.Number;
        return b;
    }

    static string[] Lines(TextBody b) => b.Paragraphs.Select(p => p.Text).ToArray();

    [Fact]
    public void Plain_gives_one_run_per_line()
    {
        // An empty string still yields exactly one paragraph holding exactly one run, and a CRLF
        // break splits lines the same way as a plain LF.
        Assert.Single(Assert.Single(TextBody.Plain("", 24).Paragraphs).Runs);
        Assert.Equal(["a", "b"], Lines(TextBody.Plain("a\r\nb")));
    }

    [Fact]
    public void Insert_and_split_make_paragraphs_that_keep_the_caret_paragraph_style()
    {
        var b = Body("Hallo Welt");
        // Inserting three lines at offset 5 of "Hallo Welt" appends "1" to "Hallo", makes "2" a
        // paragraph of its own and starts the last paragraph with "3" before " Welt". The caret
        // ends just after that "3", at paragraph 2, offset 1.
        Assert.Equal(new TextPos(2, 1), TextEdit.Insert(b, new(0, 5), "1\n2\n3"));
        Assert.Equal(["Hallo1", "2", "3 Welt"], Lines(b));
        Assert.All(b.Paragraphs, p => Assert.Equal(BulletKind.Number, p.Bullet));
        Assert.Equal(20, b.Paragraphs[1].Runs[0].Size);

        // Splitting at (2,1) cuts "3 Welt" after the "3"; the caret moves to the start of the new
        // paragraph, (3,0), which keeps the leading space.
        Assert.Equal(new TextPos(3, 0), TextEdit.Split(b, new(2, 1)));
        Assert.Equal(["Hallo1", "2", "3", " Welt"], Lines(b));
    }

    [Fact]
    public void Delete_across_paragraphs_joins_into_the_first()
    {
        var b = Body("Eins", "Zwei", "Drei");
        b.Paragraphs[2].Align = HAlign.Right;
        // The range is given end first. Deletion keeps "Ei" from paragraph 0 and "ei" from
        // paragraph 2 and puts the caret back at (0,2). The merged paragraph keeps the number
        // bullet and left alignment of the first paragraph, not the right alignment of the last.
        Assert.Equal(new TextPos(0, 2), TextEdit.Delete(b, new(2, 2), new(0, 2)));
        Assert.Equal(["Eiei"], Lines(b));
        Assert.Equal((BulletKind.Number, HAlign.Left), (b.Paragraphs[0].Bullet, b.Paragraphs[0].Align));
    }

    [Fact]
    public void Format_touches_only_the_range_and_an_empty_range_the_whole_body()
    {
        var b = Body("abcd", "", "efgh");
        // Bolding from (0,2) to (2,2) splits the runs of the first and last paragraphs at the
        // range edges and bolds the empty middle paragraph whole.
        TextEdit.Format(b, new(0, 2), new(2, 2), r => r.Bold = true);
        Assert.Equal([("ab", false), ("cd", true)], b.Paragraphs[0].Runs.Select(r => (r.Text, r.Bold)));
        Assert.True(b.Paragraphs[1].Runs[0].Bold);
        Assert.Equal([("ef", true), ("gh", false)], b.Paragraphs[2].Runs.Select(r => (r.Text, r.Bold)));
        // The style of the one-character range (0,2)–(0,3), the "c", comes from the bold run.
        Assert.True(TextEdit.StyleOf(b, new(0, 2), new(0, 3)).Bold);

        // An empty range, here a bare caret in the empty paragraph, applies the change to every
        // run in the body without splitting anything, so the first paragraph still has two runs.
        TextEdit.Format(b, new(1, 0), new(1, 0), r => r.Italic = true);
        Assert.All(b.Paragraphs.SelectMany(p => p.Runs), r => Assert.True(r.Italic));
        Assert.Equal(2, b.Paragraphs[0].Runs.Count);
    }

    [Fact]
    public void Slice_joins_paragraphs_with_newlines_in_either_direction()
    {
        var b = Body("Eins", "Zwei", "Drei");
        // Reversed ends are put in order first: from (0,2) to (2,2) gives the tail of "Eins", all
        // of "Zwei" and the head of "Drei", joined with \n.
        Assert.Equal("ns\nZwei\nDr", TextEdit.Slice(b, new(2, 2), new(0, 2)));
        // An end beyond the last paragraph and beyond its text is held at the end of "Drei".
        Assert.Equal("Drei", TextEdit.Slice(b, new(2, 0), new(9, 99)));
    }

    [Fact]
    public void Table_grows_and_shrinks_at_the_end_but_keeps_one_row_and_column()
    {
        var t = TableElement.Create(2, 2, 0, 0, 400, 200);
        t.FontSize = 14;
        t.ColumnWidths = [0.75, 0.25];
        // A new column leaves the widths summing to 1 and the old columns at a 3:1 ratio, and its
        // cells take the table's font size of 14.
        t.GrowCols(1);
        Assert.Equal(3, t.Cells[1].Count);
        Assert.Equal(14, t.Cells[1][2].Paragraphs[0].Runs[0].Size);
        Assert.Equal(1, t.ColumnWidths.Sum(), 6);
        Assert.Equal(3, t.ColumnWidths[0] / t.ColumnWidths[1], 6);
        // Two more rows give 4 × 3, and each new cell holds a single empty run.
        t.GrowRows(2);
        Assert.Equal((4, 3), (t.Rows, t.Columns));
        Assert.Equal("", Assert.Single(t.Cells[3][0].Paragraphs[0].Runs).Text);

        t.Cells[0][0].Paragraphs[0].Runs[0].Text = "bleibt";
        // Shrinking by more than the table has stops at one row and one column, removed from the
        // end, so the top-left cell keeps its text and its width becomes the whole 1.0.
        t.GrowRows(-9);
        t.GrowCols(-9);
        Assert.Equal((1, 1), (t.Rows, t.Columns));
        Assert.Equal("bleibt", t.Cells[0][0].PlainText);
        Assert.Equal([1.0], t.ColumnWidths);
    }
}

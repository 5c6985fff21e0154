using System.Text;

namespace SlideBeam.Core.Model;

/// <summary>
/// Character-level caret in the body text (zero-based).
/// </summary>
public readonly record struct TextPos(int Para, int Offset) : IComparable<TextPos>
{
    /// <summary>
    /// Paragraph decides first, so (1,0) sorts after (0,99) whatever the offsets.
    /// </summary>
    public int CompareTo(TextPos o) => Para == o.Para ? Offset.CompareTo(o.Offset) : Para.CompareTo(o.Para);
    public static bool operator <(TextPos a, TextPos b) => a.CompareTo(b) < 0;
    public static bool operator >(TextPos a, TextPos b) => a.CompareTo(b) > 0;
    public static bool operator <=(TextPos a, TextPos b) => a.CompareTo(b) <= 0;
    public static bool operator >=(TextPos a, TextPos b) => a.CompareTo(b) >= 0;
}

/// <summary>
/// Pure edit operations on TextBody over TextPos.
/// </summary>
public static class TextEdit
{
    public static TextPos Clamp(TextBody b, TextPos p)
    {
        // Needs at least one paragraph. With none, the upper bound is -1 and Math.Clamp throws.
        // Offset may equal Length, which is the caret after the last character.
        int pi = Math.Clamp(p.Para, 0, b.Paragraphs.Count - 1);
        return new(pi, Math.Clamp(p.Offset, 0, b.Paragraphs[pi].Length));
    }

    public static TextPos End(TextBody b)
    {
        int pi = b.Paragraphs.Count - 1;
        return new(pi, b.Paragraphs[^1].Length);
    }

    /// <summary>
    /// Inserts text (may be multi-line via \n) at the caret with the given style
    /// (null ⇒ style at caret). Splits paragraphs on newlines.
    /// Returns the caret after the inserted text.
    /// </summary>
    public static TextPos Insert(TextBody b, TextPos at, string text, TextRun? style = null)
    {
        at = Clamp(b, at);
        // CRLF is replaced before lone CR, so "a\r\nb" gives ["a","b"] and not an extra empty
        // line. Empty text gives one empty line.
        string[] lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        Paragraph p = b.Paragraphs[at.Para];
        TextRun ins = (style ?? p.StyleAt(at.Offset)).Clone();
        // The result is used as the run index at the caret: new text goes before it, and the runs
        // from it onward follow the inserted text.
        int split = p.SplitAt(at.Offset);

        // First line inserted into the caret paragraph; rest becomes new paragraphs.
        if (lines.Length == 1)
        {
            p.Runs.Insert(split, ins.WithText(lines[0]));
            p.Normalize();
            return new(at.Para, at.Offset + lines[0].Length);
        }

        // The tail clone keeps the caret paragraph's properties and takes the runs after the
        // caret.
        Paragraph tail = p.Clone();
        tail.Runs = p.Runs.Skip(split).ToList();
        p.Runs = p.Runs.Take(split).ToList();
        p.Runs.Add(ins.WithText(lines[0]));
        p.Normalize();
        int insertAt = at.Para + 1;
        // Only middle lines become new paragraphs. For "a\nb\nc", "a" ends p, "b" is new, and "c"
        // starts the tail.
        for (int i = 1; i < lines.Length - 1; i++)
        {
            Paragraph np = p.Clone();
            np.Runs = [ins.WithText(lines[i])];
            b.Paragraphs.Insert(insertAt++, np);
        }

        tail.Runs.Insert(0, ins.WithText(lines[^1]));
        tail.Normalize();
        b.Paragraphs.Insert(insertAt, tail);
        // Caret lands after the last line, inside the tail. For "a\nb\nc" at paragraph 0 that is
        // (2,1).
        return new(insertAt, lines[^1].Length);
    }

    /// <summary>Paragraph break at the caret (a "Enter" key press).</summary>
    public static TextPos Split(TextBody b, TextPos at) => Insert(b, at, "\n");

    /// <summary>
    /// Deletes the selected range. The surviving paragraph keeps the paragraph
    /// properties of <paramref name="from"/>'s paragraph (Word/PowerPoint rule).
    /// </summary>
    public static TextPos Delete(TextBody b, TextPos from, TextPos to)
    {
        from = Clamp(b, from);
        to = Clamp(b, to);
        if (to < from) (from, to) = (to, from);
        if (from == to) return from;

        Paragraph p = b.Paragraphs[from.Para];
        Paragraph q = b.Paragraphs[to.Para];
        // The tail is copied before p is cut, because p and q can be the same paragraph.
        int qSplit = q.SplitAt(to.Offset);
        var tail = q.Runs.Skip(qSplit).Select(r => r.Clone()).ToList();
        int pSplit = p.SplitAt(from.Offset);
        p.Runs = p.Runs.Take(pSplit).ToList();
        if (from.Para != to.Para)
            b.Paragraphs.RemoveRange(from.Para + 1, to.Para - from.Para);
        p.Runs.AddRange(tail);
        // A paragraph is never left without a run.
        if (p.Runs.Count == 0)
            p.Runs.Add(new TextRun { Size = tail.FirstOrDefault()?.Size ?? 18 });
        p.Normalize();
        return from;
    }

    /// <summary>Returns the plain text for a range (no formatting).</summary>
    public static string Slice(TextBody b, TextPos from, TextPos to)
    {
        from = Clamp(b, from);
        to = Clamp(b, to);
        if (to < from) (from, to) = (to, from);
        var sb = new StringBuilder();
        for (int i = from.Para; i <= to.Para; i++)
        {
            string t = b.Paragraphs[i].Text;
            int s = i == from.Para ? from.Offset : 0;
            int e = i == to.Para ? to.Offset : t.Length;
            // Joined with '\n', the same separator Insert splits on.
            if (i > from.Para) sb.Append('\n');
            sb.Append(t[s..e]);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Applies <paramref name="apply"/> to every run fully inside [from,to]
    /// (runs are split exactly at the boundaries). If the range is empty, applies
    /// to the whole body. Runs of empty paragraphs in the range are always included.
    /// </summary>
    public static void Format(TextBody b, TextPos from, TextPos to, Action<TextRun> apply)
    {
        from = Clamp(b, from);
        to = Clamp(b, to);
        if (to < from) (from, to) = (to, from);
        // An empty selection formats the whole body.
        if (from == to)
        {
            from = new(0, 0);
            to = End(b);
        }

        for (int pi = from.Para; pi <= to.Para; pi++)
        {
            Paragraph p = b.Paragraphs[pi];
            int s = pi == from.Para ? from.Offset : 0;
            int e = pi == to.Para ? to.Offset : p.Length;
            // Empty paragraphs still get styled, so typing there picks up the format.
            if (p.Length == 0) { foreach (TextRun r in p.Runs) apply(r); continue; }
            if (s == e) continue;
            // Both boundaries become run edges, so only whole runs are changed.
            p.SplitAt(e);
            p.SplitAt(s);
            // runs fully inside [s,e) now (boundaries split exactly)
            int pos = 0;
            foreach (TextRun r in p.Runs)
            {
                // Zero-length runs inside the range are skipped.
                if (pos >= s && pos + r.Text.Length <= e && r.Text.Length > 0)
                    apply(r);
                pos += r.Text.Length;
            }
            p.Normalize();
        }
    }

    /// <summary>Style used for new typing at a caret or selection start.</summary>
    public static TextRun StyleOf(TextBody b, TextPos from, TextPos to)
    {
        from = Clamp(b, from);
        to = Clamp(b, to);
        if (to < from) (from, to) = (to, from);
        Paragraph p = b.Paragraphs[from.Para];
        // A caret uses its own offset. A selection uses one past its start, capped at the
        // paragraph length.
        var pos = from == to ? from.Offset : Math.Min(from.Offset + 1, p.Length);
        return p.StyleAt(pos);
    }

    /// <summary>
    /// Word range around a click in a UTF-16 string (letters/digits; the token becomes
    /// empty range at non-word positions).
    /// </summary>
    public static (int Start, int End) WordAt(string text, int offset)
    {
        // Both sides are scanned outward. For "ab cd", offset 3 gives (3,5), and offset 2 gives
        // (0,2). Surrogate halves are not letters, so they end a word.
        int i = Math.Clamp(offset, 0, text.Length);
        int s = i, e = i;
        while (s > 0 && char.IsLetterOrDigit(text[s - 1])) s--;
        while (e < text.Length && char.IsLetterOrDigit(text[e])) e++;
        return (s, e);
    }
}

namespace SlideBeam.Core.Model;

/// <summary>A text body: paragraphs of styled runs, with box behaviour.</summary>
public sealed class TextBody {
    /// <summary>
    /// A new body starts with one paragraph holding one empty run, so the caret always has a run to
    /// read its style from.
    /// </summary>
    public List<Paragraph> Paragraphs { get; set; } = new() { new() };
    public VAnchor Anchor { get; set; } = VAnchor.Top;
    public double InsetLeft { get; set; } = 12;
    public double InsetTop { get; set; } = 8;
    public double InsetRight { get; set; } = 12;
    public double InsetBottom { get; set; } = 8;
    public bool ShrinkToFit { get; set; } = true;
    public bool Heading { get; set; }

    /// <summary>
    /// Also true when Paragraphs is empty.
    /// </summary>
    public bool IsEmpty => Paragraphs.All(p => p.Runs.All(r => r.Text.Length == 0));
    public string PlainText => string.Join("\n", Paragraphs.Select(p => p.Text));

    public TextBody Clone() {
        var t = (TextBody)MemberwiseClone();
        t.Paragraphs = Paragraphs.Select(p => p.Clone()).ToList();
        return t;
    }

    public static TextBody Plain(string text, double size = 18, HAlign align = HAlign.Left) {
        // The default paragraph is discarded. CRLF is normalised first so that "a\r\nb" gives two
        // paragraphs, not one with a stray '\r'. An empty string gives one paragraph with one
        // empty run.
        var t = new TextBody { Paragraphs = new() };
        foreach (var line in text.Replace("\r\n", "\n").Split('\n'))
            t.Paragraphs.Add(new Paragraph { Align = align, Runs = new() { new TextRun { Text = line, Size = size } } });
        return t;
    }
}

public sealed class Paragraph {
    public List<TextRun> Runs { get; set; } = new() { new() };
    public HAlign Align { get; set; } = HAlign.Left;
    public int Level { get; set; }                   // 0-based indent level
    public BulletKind Bullet { get; set; } = BulletKind.None;
    public double LineSpacing { get; set; } = 1.1;   // multiple
    public double SpaceBefore { get; set; }          // points
    public double SpaceAfter { get; set; } = 6;

    public string Text => string.Concat(Runs.Select(r => r.Text));
    public int Length => Runs.Sum(r => r.Text.Length);

    public Paragraph Clone() {
        var p = (Paragraph)MemberwiseClone();
        p.Runs = Runs.Select(r => r.Clone()).ToList();
        return p;
    }

    /// <summary>Run covering a character offset (clamped). Used to read the
    /// style at the insertion caret.</summary>
    public TextRun StyleAt(int offset) {
        // At a run boundary the run ending there wins, so typing continues the style on the left:
        // with runs "ab" and "cd", offset 2 returns "ab". Offset 0 returns the first non-empty
        // run. Past the end it returns the last run. With no runs it returns a new run that isn't
        // in the list.
        int at = 0;
        TextRun? last = null;
        foreach (var r in Runs) {
            if (offset > at && offset <= at + r.Text.Length) return r;
            if (offset == at && r.Text.Length > 0 && at == 0) return r;
            at += r.Text.Length;
            last = r;
        }
        return last ?? new TextRun();
    }

    /// <summary>Merge adjacent runs with identical style; drop empty ones unless it'd empty the line.</summary>
    public void Normalize() {
        // The first run of each same-style group absorbs the following text and is changed in
        // place. Empty runs are kept only while the list is still empty.
        var merged = new List<TextRun>();
        foreach (var r in Runs) {
            if (merged.Count > 0 && merged[^1].SameStyle(r)) merged[^1].Text += r.Text;
            else if (r.Text.Length > 0 || merged.Count == 0) merged.Add(r);
        }
        // A leading empty run is dropped once real text follows it, e.g. ["", "x"] becomes ["x"].
        if (merged.Count > 1 && merged[0].Text.Length == 0) merged.RemoveAt(0);
        Runs = merged.Count == 0 ? new() { new TextRun() } : merged;
    }

    /// <summary>Split runs at a character offset; returns the index of the run that starts there.</summary>
    public int SplitAt(int offset) {
        // A boundary offset returns the index without splitting. An offset inside a run splits it
        // and keeps the style on both halves: "hello" at 2 becomes "he" and "llo", returning 1.
        // The end or beyond returns Runs.Count, the append position.
        int at = 0;
        for (int i = 0; i < Runs.Count; i++) {
            var r = Runs[i];
            if (offset == at) return i;
            if (offset < at + r.Text.Length) {
                var right = r.Clone();
                right.Text = r.Text[(offset - at)..];
                r.Text = r.Text[..(offset - at)];
                Runs.Insert(i + 1, right);
                return i + 1;
            }
            at += r.Text.Length;
        }
        return Runs.Count;
    }
}

/// <summary>A run of text in one style. Null font/colour = inherit from the shape's body defaults.</summary>
public sealed class TextRun {
    public string Text { get; set; } = "";
    /// <summary>Null = inherit the element's font rule; set = override.</summary>
    public string? Font { get; set; }
    public double Size { get; set; } = 18;           // points
    public bool Bold { get; set; }
    public bool Italic { get; set; }
    public bool Underline { get; set; }
    public bool Strike { get; set; }
    public ColorRef? Color { get; set; }              // null = inherit body text
    public ColorRef? Highlight { get; set; }
    public string? Link { get; set; }

    public TextRun Clone() => (TextRun)MemberwiseClone();
    /// <summary>
    /// Text is not compared. Sizes within 0.01 pt count as equal, so float noise doesn't block
    /// merging.
    /// </summary>
    public bool SameStyle(TextRun o) =>
        Font == o.Font && Math.Abs(Size - o.Size) < 0.01 && Bold == o.Bold && Italic == o.Italic
        && Underline == o.Underline && Strike == o.Strike && Color == o.Color && Highlight == o.Highlight && Link == o.Link;

    public TextRun WithText(string text) { var r = Clone(); r.Text = text; return r; }
}

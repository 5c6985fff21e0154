/*
 * Defines the objects that sit on a slide: an abstract base with position, size, rotation,
 * opacity, placeholder role, animation and link, and sealed subclasses for shapes, images, tables
 * and charts. Copying goes through Clone on the base, which makes a shallow MemberwiseClone and
 * then calls the virtual CloneInto, so each subclass replaces its mutable lists and bodies with
 * copies of its own. Tables keep their cell grid and column-width fractions in step through
 * Create, GrowRows and GrowCols.
 */
namespace SlideBeam.Core.Model;

/// <summary>Positioned object on a slide. Coordinates in slide units, top-left origin.</summary>
public abstract class Element {
    public string Id { get; set; } = NewId();
    public double X { get; set; }
    public double Y { get; set; }
    public double W { get; set; } = 200;
    public double H { get; set; } = 100;
    public double Rotation { get; set; }             // degrees clockwise
    public double Opacity { get; set; } = 1;
    public bool Locked { get; set; }
    /// <summary>Placeholder semantics: "title" | "subtitle" | "body" | "picture" | "number" | "".</summary>
    public string Placeholder { get; set; } = "";
    public AnimationKind Animation { get; set; }
    public string? Link { get; set; }

    /// <summary>
    /// Formats a new GUID as 32 hex digits without hyphens and keeps the first 10.
    /// </summary>
    public static string NewId() => Guid.NewGuid().ToString("N")[..10];
    /// <summary>
    /// The copy keeps the same Id. Strings, numbers and nullable ColorRef structs are copied by
    /// value here, and reference members are only deepened where a subclass overrides CloneInto.
    /// </summary>
    public Element Clone() { var e = (Element)MemberwiseClone(); CloneInto(e); return e; }
    protected virtual void CloneInto(Element copy) { }
    public (double X, double Y, double W, double H) Bounds => (X, Y, W, H);
}

public sealed class ShapeElement : Element {
    public ShapeKind Shape { get; set; } = ShapeKind.Rect;
    public Background Fill { get; set; } = new() { Kind = FillKind.None };
    public ColorRef? LineColor { get; set; }
    public double LineWidth { get; set; } = 2;
    public LineDash Dash { get; set; } = LineDash.Solid;
    public double Corner { get; set; } = 0.12;        // fraction, roundRect only
    public TextBody Text { get; set; } = new();
    public bool Shadow { get; set; }

    /// <summary>True for shapes the app creates as boxes for text.</summary>
    public bool IsTextBox => Shape == ShapeKind.Rect && Fill.Kind == FillKind.None && LineColor == null;
    public bool IsLine => Shape is ShapeKind.Line or ShapeKind.Arrow;

    /// <summary>
    /// Without these copies, a clone and its original would share one Background and one TextBody,
    /// so editing text on a duplicate would also change the source.
    /// </summary>
    protected override void CloneInto(Element copy) {
        var s = (ShapeElement)copy;
        s.Fill = Fill.Clone();
        s.Text = Text.Clone();
    }
}

public sealed class ImageElement : Element {
    public byte[] Data { get; set; } = Array.Empty<byte>();
    public string Format { get; set; } = "png";
    public double CornerRadius { get; set; }          // fraction of min(W,H)
    public ColorRef? BorderColor { get; set; }
    public double BorderWidth { get; set; }
    public bool Shadow { get; set; }
    // Crop fractions.
    public double CropLeft { get; set; }
    public double CropTop { get; set; }
    public double CropRight { get; set; }
    public double CropBottom { get; set; }
}

public sealed class TableElement : Element {
    /// <summary>
    /// Row-major grid. Columns reads only the first row, so every row is expected to have the same
    /// length.
    /// </summary>
    public List<List<TextBody>> Cells { get; set; } = new();
    public List<double> ColumnWidths { get; set; } = new();   // fractions, sum ≈ 1
    public bool HeaderRow { get; set; } = true;
    public bool Banded { get; set; } = true;
    public ColorRef Accent { get; set; } = ColorRef.Theme("accent1");
    public double FontSize { get; set; } = 16;

    public int Rows => Cells.Count;
    public int Columns => Cells.Count == 0 ? 0 : Cells[0].Count;

    /// <summary>
    /// For example, rows = 3 and cols = 4 gives a 3×4 grid of empty cells, each column 0.25 wide.
    /// </summary>
    public static TableElement Create(int rows, int cols, double x, double y, double w, double h) {
        var t = new TableElement { X = x, Y = y, W = w, H = h };
        for (int r = 0; r < rows; r++)
            t.Cells.Add(Enumerable.Range(0, cols).Select(_ => TextBody.Plain("")).ToList());
        t.ColumnWidths = Enumerable.Repeat(1.0 / cols, cols).ToList();
        return t;
    }

    /// <summary>Appends (delta &gt; 0) or removes (delta &lt; 0) last rows, never below one row.</summary>
    public void GrowRows(int delta) {
        // New rows take the current Columns count and use the table's FontSize. The Rows > 1 guard
        // stops removal at one row, and any remaining negative delta is ignored.
        for (; delta > 0; delta--) Cells.Add(Enumerable.Range(0, Columns).Select(_ => TextBody.Plain("", FontSize)).ToList());
        for (; delta < 0 && Rows > 1; delta++) Cells.RemoveAt(Rows - 1);
    }

    /// <summary>
    /// Appends or removes last columns, never below one. Kept widths stay in proportion, a new
    /// column gets 1/count before all widths are scaled to sum to 1.
    /// </summary>
    public void GrowCols(int delta) {
        // The column count is taken before any change so the code can tell whether ColumnWidths
        // still matched the old grid.
        var old = Columns;
        for (; delta > 0; delta--) foreach (var row in Cells) row.Add(TextBody.Plain("", FontSize));
        for (; delta < 0 && Columns > 1; delta++) foreach (var row in Cells) row.RemoveAt(row.Count - 1);
        // If the stored widths matched the old count, they are truncated to the surviving columns.
        // Otherwise they are discarded and every column starts at 1/Columns.
        var w = ColumnWidths.Count == old ? ColumnWidths.Take(Columns).ToList() : new();
        while (w.Count < Columns) w.Add(1.0 / Columns);
        // Example: widths [0.5, 0.5] grown by one give [0.5, 0.5, 1/3], sum 1.333, which
        // normalises to [0.375, 0.375, 0.25]. With no columns the list is empty and no division
        // happens.
        var sum = w.Sum();
        ColumnWidths = w.Select(x => x / sum).ToList();
    }

    protected override void CloneInto(Element copy) {
        var t = (TableElement)copy;
        // Copies every TextBody cell and the width list, so a cloned table can be edited
        // independently.
        t.Cells = Cells.Select(r => r.Select(c => c.Clone()).ToList()).ToList();
        t.ColumnWidths = new(ColumnWidths);
    }
}

public sealed class ChartElement : Element {
    public ChartKind Chart { get; set; } = ChartKind.Column;
    public List<string> Categories { get; set; } = new();
    public List<(string Name, List<double> Values)> Series { get; set; } = new();
    public string ChartTitle { get; set; } = "";
    public bool ShowValues { get; set; } = true;
    public bool ShowLegend { get; set; } = true;

    protected override void CloneInto(Element copy) {
        var c = (ChartElement)copy;
        c.Categories = new(Categories);
        // Names are immutable strings. Each Values list is copied, so editing a clone's numbers
        // leaves the original unchanged.
        c.Series = Series.Select(s => (s.Name, new List<double>(s.Values))).ToList();
    }

    /// <summary>
    /// Builds a column chart with four categories and two series of four values each.
    /// </summary>
    public static ChartElement Sample(double x, double y, double w, double h) => new() {
        X = x, Y = y, W = w, H = h, Chart = ChartKind.Column, ChartTitle = "",
        Categories = new() { "Q1", "Q2", "Q3", "Q4" },
        Series = new() { ("2025", new() { 42, 55, 61, 70 }), ("2026", new() { 48, 63, 72, 86 }) },
    };
}

namespace SlideBeam.App.Render
{
    /// <summary>
    /// Zustand eines Elements zum Zeitpunkt t (Animation und schrittweises Aufdecken).
    /// </summary>
    public readonly record struct ElementState(
        double Opacity, double OffsetX, double OffsetY, double Scale, double Reveal);
}

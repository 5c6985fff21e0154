namespace SlideBeam.App.Render
{
    /// <summary>
    /// Состояние элемента в момент t (анимация + прогрессивное раскрытие).
    /// </summary>
    public readonly record struct ElementState(
        double Opacity, double OffsetX, double OffsetY, double Scale, double Reveal);
}

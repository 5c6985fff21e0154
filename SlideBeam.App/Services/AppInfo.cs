/*
 * Holds the application's name strings as compile-time constants.
 */
namespace SlideBeam.App.Services;

public static class AppInfo
{
    public const string Name = "SlideBeam";
    /// <summary>
    /// Lowercase spelling of Name.
    /// </summary>
    public const string Low = "slidebeam";
    public const string Tagline = "Präsentationen";  // German: "Presentations"
}

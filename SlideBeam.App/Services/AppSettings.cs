/*
 * Holds user preferences and the recent-files list, stored as indented JSON in the platform data
 * directory. Load reads that file, or returns defaults when it is missing, unreadable or holds
 * null. Save writes it back, and AddRecent updates the list and saves at once. Neither Load nor
 * Save lets an exception escape.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SlideBeam.App.Services;

public sealed class RecentFile
{
    public string Name { get; set; } = "";
    public string? Path { get; set; }
    public string? Bookmark { get; set; }
    public DateTime OpenedAt { get; set; }
}

public sealed class AppSettings
{
    public string Theme { get; set; } = "";
    public string DefaultDesign { get; set; } = "Neon";
    public bool DefaultWide { get; set; } = true;
    public bool CheckUpdatesOnStartup { get; set; } = true;
    public bool SnapToGuides { get; set; } = true;
    public bool ShowNotes { get; set; } = true;
    public bool ShowProperties { get; set; } = true;
    public bool PresenterView { get; set; } = true;
    public bool ShowGrid { get; set; }
    public bool LoopShow { get; set; }
    public string AuthorName { get; set; } = "";
    public string? SkippedUpdate { get; set; }
    public double WindowWidth { get; set; } = 1400;
    public double WindowHeight { get; set; } = 880;
    public bool WindowMaximized { get; set; }
    public List<RecentFile> Recent { get; set; } = new();

    /// <summary>
    /// Named float literals let double values such as NaN or Infinity in the window size be written
    /// and read back as strings instead of failing serialization.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals
    };

    private static string FilePath => Path.Combine(Platform.Current.DataDirectory, "einstellungen.json");

    public static AppSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath), Options) ?? new();
        }
        catch { /* defekte Einstellungen ignorieren */ }
        return new();
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Platform.Current.DataDirectory);
            // Writing to a temporary file and then moving it over the target means a failed write
            // leaves the previous settings file in place.
            var tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(this, Options));
            File.Move(tmp, FilePath, true);
        }
        catch { }
    }

    public void AddRecent(RecentFile file)
    {
        // Drops any older entry with the same path or the same bookmark. A null path or bookmark
        // on the new file never matches, so entries without one are kept.
        Recent.RemoveAll(r => file.Path != null && r.Path == file.Path
                           || file.Bookmark != null && r.Bookmark == file.Bookmark);
        file.OpenedAt = DateTime.Now;
        Recent.Insert(0, file);
        // Keeps the 12 newest entries: with 12 stored, adding another removes the one at the end.
        if (Recent.Count > 12) Recent.RemoveRange(12, Recent.Count - 12);
        Save();
    }
}

/*
 * Holds user preferences in one shared Settings instance, loaded once from settings.json in
 * CookieStore.DataDir when AppSettings is first touched. Callers change AppSettings.Current and
 * call Save to write it as compact JSON; Reset restores defaults in place and deletes the file.
 * File errors are swallowed, so a missing, unreadable or corrupt file yields defaults.
 */
using System.Text.Json;

namespace DaltaNex.Services;

public sealed class Settings
{
    public string? DownloadRoot { get; set; }   // null → Downloads\DaltaNex
    public int MaxConcurrent { get; set; } = 4; // parallel episode downloads
    public int MaxSeries { get; set; } = 2;     // parallel series (jobs)
    public string Skin { get; set; } = "Dark";  // "Dark" | "Matrix"
    public string PreferredQuality { get; set; } = "1080p";
    public string PreferredCodec { get; set; } = "hevc";
    public string BrowseShelf { get; set; } = "All";
    public string BrowseRegion { get; set; } = "auto";
}

public static class AppSettings
{
    static readonly string PathFile =
        System.IO.Path.Combine(CookieStore.DataDir, "settings.json");

    /// <summary>
    /// Created once and never replaced, so Reset and callers change this object in place and
    /// references held elsewhere stay current.
    /// </summary>
    public static Settings Current { get; } = Load();

    static Settings Load()
    {
        try
        {
            if (System.IO.File.Exists(PathFile))
                return JsonSerializer.Deserialize<Settings>(System.IO.File.ReadAllText(PathFile)) ?? new();
        }
        catch { }
        return new();
    }

    public static void Save()
    {
        try
        {
            System.IO.File.WriteAllText(PathFile,
                JsonSerializer.Serialize(Current, new JsonSerializerOptions { WriteIndented = false }));
        }
        catch { }
    }

    /// <summary>Reset every preference back to its default and remove the saved file.</summary>
    public static void Reset()
    {
        // These values must match the property initializers in Settings, or a reset would differ
        // from a fresh start.
        Current.DownloadRoot = null;
        Current.MaxConcurrent = 4;
        Current.MaxSeries = 2;
        Current.Skin = "Dark";
        Current.PreferredQuality = "1080p";
        Current.PreferredCodec = "hevc";
        Current.BrowseShelf = "All";
        Current.BrowseRegion = "auto";
        try
        {
            if (System.IO.File.Exists(PathFile)) System.IO.File.Delete(PathFile);
        }
        catch { }
    }
}

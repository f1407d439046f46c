/*
 * Stores a single TikTokProfile as JSON in the data directory. Load returns null when the file is
 * missing or cannot be read or parsed. Save and Clear swallow every exception.
 */
using System.IO;
using System.Text.Json;

namespace DaltaNex.Services;

public static class ProfileStore
{
    /// <summary>
    /// Computed once, when the type is initialized.
    /// </summary>
    private static readonly string PathFile = Path.Combine(CookieStore.DataDir, "profile.json");

    public static TikTokProfile? Load()
    {
        try
        {
            if (File.Exists(PathFile))
                return JsonSerializer.Deserialize<TikTokProfile>(File.ReadAllText(PathFile));
        }
        catch { /* corrupt -> treat as no profile */ }
        return null;
    }

    public static void Save(TikTokProfile p)
    {
        try { File.WriteAllText(PathFile, JsonSerializer.Serialize(p)); }
        catch { /* non-fatal */ }
    }

    public static void Clear()
    {
        try { if (File.Exists(PathFile)) File.Delete(PathFile); }
        catch { }
    }
}

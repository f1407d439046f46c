using System.Text.Json;

namespace DaltaNex.Services;

/// <summary>
/// Reads what the catalogue's drama entries offer to show.
/// </summary>
public static class SearchService
{
    /// <summary>
    /// The full-size cover of a drama entry: the largest zoomCover size (960, 720, 480, then 240)
    /// whose address is a JPEG or PNG, judged before the query string; null when there is none.
    /// </summary>
    public static string? PickCover(JsonElement drama)
    {
        if (!drama.TryGetProperty("zoomCover", out var cover) || cover.ValueKind != JsonValueKind.Object)
            return null;
        foreach (var key in new[] { "960", "720", "480", "240" })
            if (cover.TryGetProperty(key, out var url) && url.ValueKind == JsonValueKind.String
                && url.GetString() is { Length: > 0 } s && CatalogService.IsWpfDecodable(s))
                return s;
        return null;
    }
}

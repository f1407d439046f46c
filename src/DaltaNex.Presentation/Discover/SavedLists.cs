using System.Text.Json;
using DaltaNex.Presentation.Catalog;

namespace DaltaNex.Presentation.Discover;

/// <summary>
/// Saved drama lists and filter rows, one JSON file per name in <see cref="Folder"/>.
/// </summary>
public sealed class SavedLists
{
    private readonly Action<string>? _log;

    public SavedLists(string folder, Action<string>? log = null)
    {
        _log = log;
        Folder = folder;
    }

    public string Folder { get; }

    /// <summary>
    /// Cards with an empty or missing id or title are dropped one by one rather than failing the
    /// whole list. A missing or unreadable file gives an empty list, never null.
    /// </summary>
    public IReadOnlyList<DramaCard> Load(string name)
        => Read(name, SavedListsJsonContext.Default.ListDramaCard)
            ?.Where(card => !string.IsNullOrEmpty(card.Id) && !string.IsNullOrEmpty(card.Title))
            .ToList()
            ?? [];

    /// <summary>
    /// ToArray runs on the caller's thread before Task.Run, so later edits to the caller's list
    /// don't change what is written.
    /// </summary>
    public Task SaveAsync(string name, IReadOnlyList<DramaCard> cards)
        => WriteAsync(name, cards.ToArray(), SavedListsJsonContext.Default.DramaCardArray);

    /// <summary>
    /// Rows with no id, or with null or empty choices, are dropped. A row with nothing to choose is
    /// not restored.
    /// </summary>
    public IReadOnlyList<FilterGroup> LoadRows(string name)
        => Read(name, SavedListsJsonContext.Default.ListFilterGroup)
            ?.Where(row => !string.IsNullOrEmpty(row.Id) && row.Choices is { Count: > 0 })
            .ToList()
            ?? [];

    public Task SaveRowsAsync(string name, IReadOnlyList<FilterGroup> rows)
        => WriteAsync(name, rows.ToArray(), SavedListsJsonContext.Default.FilterGroupArray);

    // Missing, unreadable or corrupt all read as "nothing saved": a saved list is disposable,
    // never load-bearing enough to be worth a crash at startup.
    private T? Read<T>(string name, System.Text.Json.Serialization.Metadata.JsonTypeInfo<T> type)
        where T : class
    {
        try
        {
            var path = PathOf(name);
            return File.Exists(path)
                ? JsonSerializer.Deserialize(File.ReadAllText(path), type)
                : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or JsonException or NotSupportedException)
        {
            _log?.Invoke($"Saved list {name} couldn't be read: {ex.Message}");
            return null;
        }
    }

    // Atomic swap through a sibling temp file: a half-written file would read back as
    // empty and the user loses what they saved.
    private Task WriteAsync<T>(string name, T value, System.Text.Json.Serialization.Metadata.JsonTypeInfo<T> type)
        => Task.Run(() =>
        {
            try
            {
                Directory.CreateDirectory(Folder);
                var path = PathOf(name);
                // The temp file sits in the same folder, so the move is a rename next to the
                // target.
                var temp = path + ".tmp";
                File.WriteAllText(temp, JsonSerializer.Serialize(value, type));
                File.Move(temp, path, overwrite: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                or NotSupportedException)
            {
                // Failures are only logged. If the temp write fails, the move never runs and the
                // previous file stays as it was.
                _log?.Invoke($"Saved list {name} couldn't be written: {ex.Message}");
            }
        });

    private string PathOf(string name)
    {
        // A name becomes a file name, so it is sanitised and cannot walk out of the folder.
        var safe = new string(name
            .Select(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_' ? c : '_')
            .ToArray());
        // Example: "my list!" becomes "my_list_.json". Different names can share one file: "a b"
        // and "a.b" both become "a_b.json".
        return Path.Combine(Folder, safe + ".json");
    }
}

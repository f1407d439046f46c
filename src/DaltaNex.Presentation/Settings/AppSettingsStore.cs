using System.Text.Json;

using DaltaNex.Presentation.Diagnostics;
using DaltaNex.Presentation.Shell;

namespace DaltaNex.Presentation.Settings;

/// <summary>
/// The app's settings — the file, saved as you change them and read back at every start, the one
/// place this software writes its choices so closing the window doesn't lose them
/// </summary>
/// <remarks>
/// Changes go through one lock, so two of them at once can't start from the same copy. A write
/// that fails is reported in the log and the file left as it stood
/// </remarks>
public sealed class AppSettingsStore
{
	private readonly AppLog? _log;
	private AppSettings _current;

	/// <summary>Keeps <see cref="Update"/>s apart, so no change made at the same time as another can be lost</summary>
	private readonly Lock _gate = new();

	/// <summary>A settings store held only in memory, never written to a file</summary>
	/// <param name="initial">What it starts out as — the defaults when none is given</param>
	/// <returns>The store — <see cref="Update"/> changes <see cref="Current"/> but writes nothing</returns>
	public static AppSettingsStore CreateInMemory(AppSettings? initial = null) =>
		new(null!, Normalize(initial ?? new AppSettings()), null);

	/// <summary>The path this store writes to — or <c>null</c> for one made by <see cref="CreateInMemory"/></summary>
	public string? FilePath { get; }

	/// <summary>What the settings are right now — the file, once <see cref="Load"/> has read it</summary>
	/// <remarks>
	/// Read under the same lock <see cref="Update"/> changes it under, so what comes out is
	/// always a whole set of settings, not one half replaced — even when writing it to the file
	/// failed
	/// </remarks>
	public AppSettings Current { get { using (_gate.EnterScope()) return _current; } }

	/// <summary>The settings file at <paramref name="path"/>, or the defaults where there isn't one or it can't be read</summary>
	/// <remarks>
	/// An unreadable file (cut off, or not written by this software) is the same as none at all —
	/// the window opens on the defaults rather than closing on an error.
	/// Settings missing from the file (one written by an older version) take the defaults for
	/// those, while the choices the file does hold are kept
	/// </remarks>
	/// <param name="path">Where the file is</param>
	/// <param name="log">Where a file that can't be read is noted</param>
	public static AppSettingsStore Load(string path, AppLog? log = null)
	{
		// A blank path is refused here rather than at the first save, where it would only be
		// logged as a failed write.
		ArgumentException.ThrowIfNullOrWhiteSpace(path);

		// The defaults stand for a missing file, and also for a file whose content is the JSON
		// literal null.
		var settings = new AppSettings();
		try
		{
			if (File.Exists(path))
			{
				// Read as bytes once, so the same buffer both deserializes and is searched for
				// keys by HasKey.
				var json = File.ReadAllBytes(path);
				settings = JsonSerializer.Deserialize(json, AppSettingsJsonContext.Default.AppSettings)
					?? new AppSettings();

				// A setting added since this file was written isn't here — the record's default is
				// how an older file reads, which is wrong for these two:
				// launching used to always check, and subtitles used to always download
				if (!HasKey(json, nameof(AppSettings.CheckUpdatesAutomatically)))
					settings = settings with { CheckUpdatesAutomatically = true };

				// HasKey parses the whole file again on each call, so each missing-key check costs
				// one more parse.
				if (!HasKey(json, nameof(AppSettings.Subtitles)))
					settings = settings with { Subtitles = true };

				// Nor for watching's volume and speed, which start at full and normal
				if (!HasKey(json, nameof(AppSettings.PlayerVolume)))
					settings = settings with { PlayerVolume = 100 };

				// A rate of 0 is what an absent key reads as, so without this an older file would
				// open the player stopped.
				if (!HasKey(json, nameof(AppSettings.PlayerRate)))
					settings = settings with { PlayerRate = 1 };

				// An explicit null in the file reaches here as well as a missing key; the rest of
				// the software gets "" either way.
				if (settings.PlayerSubtitles is null)
					settings = settings with { PlayerSubtitles = "" };
			}
		}
		catch (Exception ex) when (ex is JsonException or NotSupportedException)
		{
			// A settings file that can't be read is set aside, so the next start doesn't
			// find the same error again
			log?.Warn($"{Path.GetFileName(path)} could not be read, so the defaults are used: {ex.Message}");
			// Set aside only on a content error; an I/O or access error below leaves the file
			// alone, since it may read fine on the next start.
			SetAside(path, log);
			settings = new AppSettings();
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			// Other exception types are not caught here and do reach the caller.
			log?.Warn($"{Path.GetFileName(path)} could not be opened, so the defaults are used: {ex.Message}");
			settings = new AppSettings();
		}

		// Normalized on the way in, so Current never holds a theme, page or window placement that
		// Normalize would reject.
		return new AppSettingsStore(path, Normalize(settings), log);
	}

	/// <summary>Applies a change to the settings, the file rewritten if it changed anything</summary>
	/// <param name="change">From the settings as they currently stand</param>
	/// <returns>
	/// Whether the settings changed and were written. <c>false</c> when they didn't change (no
	/// write at all), or when the write failed — the change is kept in memory either way
	/// </returns>
	public bool Update(Func<AppSettings, AppSettings> change)
	{
		// Thrown before the lock is taken, so a null change never blocks another Update.
		ArgumentNullException.ThrowIfNull(change);

		using (_gate.EnterScope())
		{
			// The change runs inside the lock, so a slow or throwing delegate holds up every
			// Current read until it returns; if it throws, _current is left as it was.
			var updated = Normalize(change(_current));
			// Record equality compares list members by reference, so a new but equal Filters list
			// still counts as a change and is written.
			if (updated == _current)
				return false;

			// Set before the save, so a failed write still leaves the change in memory, as the
			// return doc says.
			_current = updated;
			// The save runs under the lock, so two saves never race on the same .tmp file.
			return Save(updated);
		}
	}

	private bool Save(AppSettings settings)
	{
		// Nowhere to put it (CreateInMemory) — the value held in memory is all there is
		if (FilePath is null)
			return true;

		// Written to a temporary file first and moved over, so the file is never half-saved
		var temporary = FilePath + ".tmp";
		try
		{
			// GetFullPath first, so a bare file name still has a directory to create.
			Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(FilePath))!);
			File.WriteAllBytes(temporary,
				JsonSerializer.SerializeToUtf8Bytes(settings, AppSettingsJsonContext.Default.AppSettings));
			// A failed move leaves the .tmp behind; the next successful save overwrites it.
			File.Move(temporary, FilePath, overwrite: true);
			return true;
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			// The settings are still held in memory — just nothing written down for the next start
			_log?.Warn($"{Path.GetFileName(FilePath)} could not be saved: {ex.Message}");
			// Other exception types, such as a serialization error, are not caught and leave
			// Update by throwing.
			return false;
		}
	}

	/// <summary>
	/// The path is null only for CreateInMemory, which is what Save checks to skip writing.
	/// </summary>
	private AppSettingsStore(string path, AppSettings current, AppLog? log)
	{
		FilePath = path;
		_current = current;
		_log = log;
	}

	/// <summary>
	/// Whether the file holds <paramref name="name"/> at all — told apart from it being false,
	/// which is what an older file that never had the setting is indistinguishable from
	/// </summary>
	/// <param name="json">The file, as it stands on disk</param>
	/// <param name="name">The setting's property name in the file</param>
	/// <returns>Whether the setting is in the file</returns>
	private static bool HasKey(byte[] json, string name)
	{
		// Only top-level names are looked at; a key nested in another object doesn't count.
		using var document = JsonDocument.Parse(json);
		// Matched case-insensitively, so a file written with "subtitles" counts as holding
		// Subtitles.
		return document.RootElement.ValueKind == JsonValueKind.Object
			&& document.RootElement.EnumerateObject()
				.Any(property => property.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
	}

	/// <summary>Sets a file that can't be read aside, rather than deleting it, so why it can't be read isn't lost with it</summary>
	private static void SetAside(string path, AppLog? log)
	{
		try
		{
			// Overwrites an earlier .bad, so only the latest unreadable file is kept.
			File.Move(path, path + ".bad", overwrite: true);
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			// A failed move leaves the bad file in place, so the next start hits the same error
			// and tries again.
			log?.Warn($"{Path.GetFileName(path)} could not be set aside: {ex.Message}");
		}
	}

	/// <summary>
	/// Brings a set of settings to a value the rest of the software can rely on
	/// </summary>
	/// <param name="settings">A file read, a default, or the result of a <see cref="Update"/></param>
	/// <returns>The same settings, with each recognised choice as itself and each it can't be reset to its default</returns>
	private static AppSettings Normalize(AppSettings settings) => settings with
	{
		Version = 1,
		Theme = Enum.IsDefined(settings.Theme) ? settings.Theme : default,

		// Only a menu page is somewhere to open a window back on
		LastPage = PageKeys.IsMenuPage(PageKeys.Renamed(settings.LastPage)) ? PageKeys.Renamed(settings.LastPage) : "browse",

		// An empty or inverted size isn't a window to put back
		Window = settings.Window is { } placement && placement.Width > 0 && placement.Height > 0 ? settings.Window : null,
		Filters = settings.Filters ?? new Dictionary<string, string>(),

		// Deleting after a merge only ever goes with merging
		DeleteAfterMerge = settings.MergeAfterDownload && settings.DeleteAfterMerge,

		PlayerFreeDramas = settings.PlayerFreeDramas ?? [],
	};
}

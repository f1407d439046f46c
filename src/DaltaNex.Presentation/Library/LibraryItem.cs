namespace DaltaNex.Presentation.Library;

using System.Collections.Generic;
using DaltaNex.Presentation.Catalog;

/// <summary>
/// A drama as it exists LOCALLY — the unit of the My Library surface. Built entirely from
/// already-downloaded data (downloads.json + the offline catalog + the UxDom prefs); it NEVER reads a stream
/// URL, token, or signed link (the offline-first promise is about SHOWING this safely, not
/// fetching more). Platform-free value type so this is host-testable; the Android host lists these, it does not
/// re-derive "what's here" (one truth, no second copy per surface).
/// </summary>
public sealed record LibraryItem
{
    /// <summary>The stable drama id (also gates the play route via <c>DramaSeriesRoute.IsPlayable</c>).</summary>
    public required string DramaId { get; init; }

    /// <summary>Display title, as the catalog carries it.</summary>
    public required string Title { get; init; }

    /// <summary>The cover to load, or <c>null</c> when none was recorded. The composable gradient-fills a null/failed URL.</summary>
    public string? CoverUrl { get; init; }

    /// <summary>The downloaded tint, or <c>null</c> — the caller falls back to <c>BrandTokens.For(index)</c> so the cover is never blank.</summary>
    public int? Hue { get; init; }

    /// <summary>The series' total episode count, when the catalog advertised it.</summary>
    public int Episodes { get; init; }

    /// <summary>How many episodes are actually on disk.</summary>
    public int EpisodesHave { get; init; }

    /// <summary>Episode numbers wanted but not played to completion.</summary>
    public IReadOnlyList<int> Missing { get; init; } = System.Array.Empty<int>();

    /// <summary>Short count — the watermark shows when at least one is missing.</summary>
    public int MissingCount => Missing.Count;

    /// <summary>Total size on disk, for the storage line.</summary>
    public long Bytes { get; init; }

    /// <summary>The app-private folder this drama lives in (kept so delete can target it).</summary>
    public required string Folder { get; init; }

    /// <summary>The display quality ("1080p" when unknown).</summary>
    public string Quality { get; init; } = "1080p";

    /// <summary>Last-modified time.</summary>
    public long ChangedAt { get; init; }

    /// <summary>
    /// <c>false</c> when the series' key had no downloadable SD reference at all (the downloader skipped it) —
    /// ⇒ render the "Episod belum boleh dimuatturun" overlay instead of playing (the existing offline behaviour).
    /// </summary>
    public bool HasDrama { get; init; } = true;

    /// <summary>
    /// The framework-free card this item projects to, for the EXISTING cover presenter
    /// (<c>CoverPresentation.For(new DramaCard { ... })</c>) — the same single cover-lane truth the Library row
    /// shares (one cover presenter, not a second). Only the fields the cover lane reads are carried.
    /// </summary>
    public DramaCard Drama => new()
    {
        Id = DramaId,
        Title = Title,
        Episodes = Episodes,
        CoverUrl = CoverUrl,
        Hue = Hue,
    };
}

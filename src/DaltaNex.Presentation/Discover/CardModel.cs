/*
 * Turns catalog drama cards into display records for the discover grids, with the text, badge and
 * colour fixed by the shelf a card is shown on. From builds every field once: meta text, rank,
 * accessible name and a hue. Each flag is kept only in its own shelf context. FlagWith later picks
 * at most one badge, weighing outside download and queue marks above the card's own flags. Drama
 * hands back the catalog card, or a minimal rebuilt one.
 */
using System;
using System.Globalization;
using DaltaNex.Presentation.Catalog;

namespace DaltaNex.Presentation.Discover {
    public sealed record CardModel {
        public required string Id { get; init; }
        public required string Title { get; init; }
        public int Episodes { get; init; }
        public string? CoverUrl { get; init; }
        public string Meta { get; init; } = "";
        public string Views { get; init; } = "";
        public int? Rank { get; init; }
        /// <summary>
        /// Only ranks 1 to 10 get a rank badge, so the 11th ranked card (index 10) shows none.
        /// </summary>
        public bool ShowsRank => Rank is >= 1 and <= 10;
        public bool IsLimitedFree { get; init; }
        public bool IsNew { get; init; }
        public bool IsHot { get; init; }
        public bool ShowsMarks { get; init; } = true;

        public CardFlag FlagWith(ICardMarks? marks) {
            // A rank badge replaces every other flag. The order below sets priority: downloaded,
            // queued, new, hot, then free.
            if (!ShowsMarks || ShowsRank) {
                return CardFlag.None;
            }
            // `== true` turns the null from a missing marks object into false.
            if (marks?.IsDownloaded(Id) == true) {
                return CardFlag.Downloaded;
            }
            if (marks?.IsQueued(Id) == true) {
                return CardFlag.Queued;
            }
            if (IsNew) {
                return CardFlag.New;
            }
            if (IsHot) {
                return CardFlag.Hot;
            }
            return IsLimitedFree ? CardFlag.FreeNow : CardFlag.None;
        }
        public int Hue { get; init; }
        public string AccessibleName { get; init; } = "";
        public DramaCard? Source { get; init; }
        public string? Folder { get; init; }
        public bool FolderOnly { get; init; }

        /// <summary>
        /// Without Source, only these five fields are rebuilt; genre, language, views and the rest
        /// are lost.
        /// </summary>
        public DramaCard Drama => Source ?? new DramaCard {
            Id = Id,
            Title = Title,
            CoverUrl = CoverUrl,
            Episodes = Episodes,
            IsLimitedFree = IsLimitedFree,
        };

        // A stable 0-359 hue per drama, so a colour-only cover keeps its look
        // between visits.
        public static int HueOf(string id) => (int) (StableHash(id) % 360u);

        // The copy a drama shows as on the shelf it reached it over, beside the
        // title. `index` is 0-based and only the ranking uses it.
        public static CardModel From(DramaCard card, CardContext context, int index = 0, LinkSource? source = null) {
            ArgumentNullException.ThrowIfNull(card);
            var language = card.Language?.Trim() ?? "";
            // For example, 24 episodes gives "24 eps", and 0 or fewer gives "", which Join then
            // drops.
            var episodes = card.Episodes > 0
                ? card.Episodes.ToString(CultureInfo.InvariantCulture) + " eps"
                : "";
            // Links reads "24 eps · Share link"; other shelves read genre · language, e.g.
            // "Romance · English".
            var meta = context switch {
                CardContext.Links => Join(episodes, source is { } from ? SourceName(from) : ""),
                _ => Join(card.Genre?.Trim() ?? "", language),
            };
            // The 0-based index 0 becomes rank 1.
            var rank = context == CardContext.Ranking ? index + 1 : (int?) null;
            // This feeds only AccessibleName, e.g. "Number 1: Title, 24 episodes" on the ranking.
            var title = card.Episodes > 0 ? $"{card.Title}, {card.Episodes} episodes" : card.Title;
            return new CardModel {
                Id = card.Id, Title = card.Title, Episodes = card.Episodes, CoverUrl = string.IsNullOrWhiteSpace(card.CoverUrl) ? null : card.CoverUrl,
                Meta = meta,
                Views = card.Views > 0 ? Counts.Views(card.Views) : "",
                Rank = rank,
                IsLimitedFree = context == CardContext.Links && card.IsLimitedFree,
                IsNew = context == CardContext.New && card.IsNew,
                IsHot = context == CardContext.Latest && card.IsHot,
                Hue = card.Hue ?? HueOf(card.Id),
                AccessibleName = rank is { } number ? $"Number {number}: {title}" : title,
                Source = card,
            };
        }

        public static string SourceName(LinkSource source) => source switch {
            LinkSource.CreatorProfile => "Creator profile",
            LinkSource.DramaId => "Drama ID",
            _ => "Share link",
        };

        /// <summary>
        /// Empty parts are dropped with their separator, so two empties give "".
        /// </summary>
        static string Join(string a, string b) => a.Length > 0 ? b.Length > 0 ? a + " · " + b : a : b;

        /// <summary>
        /// Xor-multiplies each UTF-16 char into a uint and relies on overflow wrapping, so the same
        /// id always yields the same hue.
        /// </summary>
        static uint StableHash(string text) {
            uint hash = 2166136261;
            foreach (var c in text) {
                hash = (hash ^ c) * 16777619;
            }
            return hash;
        }
    }
}

/*
 * Backs the Latest shelf screen by wrapping a CardFeed that pages the Latest shelf and maps each
 * card with the Latest context. When a SavedLists is given, the saved list is shown at once, and
 * the feed's SaveFirst callback writes under the same name. Message follows the feed's State, and
 * a change in State raises a change of Message for the view.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using DaltaNex.Presentation.Catalog;

namespace DaltaNex.Presentation.Discover {
    public sealed class LatestViewModel : ObservableObject {
        readonly CardFeed _feed;

        public const string SavedName = "latest";

        public LatestViewModel(ICatalogService service, Action<string>? log = null, TimeProvider? clock = null, SavedLists? saved = null) {
            ArgumentNullException.ThrowIfNull(service);
            var pager = new ShelfPager(service, new CatalogRequest(Shelf.Latest, Array.Empty<string>()));
            // SaveFirst stays null without saved lists, so nothing is written.
            _feed = new(pager, (card, index) => CardModel.From(card, CardContext.Latest, index), log, clock ?? TimeProvider.System) {
                SaveFirst = saved == null ? null : cards => saved.SaveAsync(SavedName, cards),
            };
            if (saved != null) {
                // Saved cards show before any fetch; ActivateAsync then refreshes them.
                _feed.ShowSaved(saved.Load(SavedName));
            }
            _feed.PropertyChanged += OnFeedChanged;
        }

        public CardFeed Feed => _feed;

        /// <summary>
        /// Errors get GridMessage.Failed's text; any other state shows the empty-shelf text with a
        /// Retry action.
        /// </summary>
        public GridMessage Message => _feed.State == FeedState.Error
            ? GridMessage.Failed("Couldn't load the latest dramas", _feed)
            : new("No new dramas right now", "Try again in a moment.", "Retry");

        public Action? SignIn { get; set; }

        public Task ActivateAsync() => _feed.EnsureFreshAsync();

        public Task RunMessageActionAsync() {
            // The empty message always says "Retry", so a "Log in" label can only come from
            // GridMessage.Failed.
            if (Message.ActionLabel == "Log in") {
                SignIn?.Invoke();
                return Task.CompletedTask;
            }
            return _feed.State == FeedState.Error ? _feed.RetryAsync() : _feed.ReloadAsync();
        }

        void OnFeedChanged(object? sender, PropertyChangedEventArgs e) {
            // Message depends only on State, so other feed changes are ignored.
            if (e.PropertyName == nameof(CardFeed.State)) {
                OnPropertyChanged(nameof(Message));
            }
        }
    }
}

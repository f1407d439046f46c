using System.Globalization;
using System.Runtime.CompilerServices;

namespace DaltaNex.Presentation.Drama;

/// One episode chip in the player's bottom strip: a number, with a highlight of its own,
/// and nothing more.
///
/// Selection is two-way, and nothing sets it by writing a field, because the writers
/// are a binding (a tap) and a handler (an episode changing, or the catalogue loading
/// under an already-open player).
public sealed class EpisodeChip : ObservableObject
{
    private readonly Action _changed;
    /// <summary>
    /// A chip starts selected until an owner clears it, so a freshly built strip highlights every
    /// chip it hasn't been told about.
    /// </summary>
    private bool _isSelected = true;

    internal EpisodeChip(int number, Action changed)
    {
        Number = number;
        _changed = changed;
    }

    public int Number { get; }

    /// The digits themselves and nothing around them.
    public string Label => Number.ToString(CultureInfo.InvariantCulture);

    /// What a screen reader reads instead of the bare digit, which on its own says nothing
    /// about what tapping it does.
    public string AccessibleName => $"Episode {Label}";

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // The owner hears only about real changes; writing the value a chip already holds
            // calls nothing.
            if (SetProperty(ref _isSelected, value))
            {
                _changed();
            }
        }
    }

    /// Marks the chip without notifying the owner, for the case where the strip is being
    /// told about a selection that already happened. Re-announcing it would just restate
    /// what both sides know.
    internal void SetQuietly(bool value)
    {
        // Same guard as the setter, so a repeated quiet mark raises no property change either.
        if (_isSelected == value)
        {
            return;
        }
        _isSelected = value;
        // Bindings still need the change to redraw the highlight; only the owner's callback is
        // skipped.
        OnPropertyChanged(nameof(IsSelected));
    }
}

/*
 * Immutable records of display strings and flags for plan options, a waiting card and commands; a
 * command counts as enabled unless Enabled is passed false.
 */
namespace DaltaNex.Presentation.Licensing;

public sealed record AccountPlanOption(
    string Id,
    string Title,
    string Price,
    string Period,
    string Detail,
    string Badge,
    bool Featured,
    string BuyLabel,
    bool CanBuy,
    string BuyName);

public sealed record AccountWaitingCard(
    string Title,
    string Plan,
    string Price,
    string Period,
    string Text,
    bool CanReopen);

public sealed record AccountCommand(string Label, AccountAction Action, bool Enabled = true);

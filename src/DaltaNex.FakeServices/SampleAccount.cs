using DaltaNex.Presentation.Account;

namespace DaltaNex.FakeServices;

/// <summary>
/// Design sample data for the account row's free-limit caption. It is never a backend answer:
/// the design's 1-of-2 counter, used as it stands by the playground.
/// </summary>
public static class SampleAccount
{
    /// <summary>The design's free-tier caption.</summary>
    public const string Subtitle = "Free plan · 2 new dramas a day";
    /// <summary>
    /// The 1 and 2 mirror the design's 1-of-2 counter and the "2 new dramas a day" caption.
    /// </summary>
    public static AccountRowModel AccountRow { get; } = AccountRowModel.Free("ML", 1, 2);
}

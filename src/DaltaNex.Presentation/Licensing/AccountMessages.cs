namespace DaltaNex.Presentation.Licensing;

/// <summary>A one-line message on the account screen.</summary>
public sealed record AccountInlineMessage(string Text, bool IsError);

/// <summary>The account headline, its middle part emphasised: ("Renews ", "12 May", " · $9.99").</summary>
public sealed record AccountHeadline(string Lead, string Emphasis, string Tail);

/// <summary>One section of the account surface, in order: its title, whether it takes the page heading, and whether it closes the page.</summary>
public sealed record AccountSectionSlot(AccountPart Part, string? Title, bool ShowsHeading, bool IsLast);

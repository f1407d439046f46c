using System.Diagnostics.CodeAnalysis;
using DaltaNex.Presentation.Licensing;

namespace DaltaNex.Presentation.Player;

/// <summary>
/// One button offered on a locked drama.
/// </summary>
public sealed record LockButton(string Label, LockAction Action);

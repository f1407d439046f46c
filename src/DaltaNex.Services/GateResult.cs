namespace DaltaNex.Services;

/// <summary>
/// What the download gate decided, and why.
/// </summary>
public sealed record GateResult(bool Allowed, bool Licensed, string Reason, int FreeUsed, int FreeLimit);

/*
 * Classifies tool failures; Other has value zero, so it is the default.
 */
namespace DaltaNex.Services;

public enum ToolErrorKind { Other, ToolsMissing, SignIn, NotAvailable, RateLimited, Network, Disk }

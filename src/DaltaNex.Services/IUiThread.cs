/*
 * Lets services test for UI thread access and queue actions onto it.
 */
namespace DaltaNex.Services;

public interface IUiThread
{
    bool HasThreadAccess { get; }
    void Post(Action action);
}

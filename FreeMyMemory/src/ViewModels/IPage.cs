/*
 * A page view model that refreshes only while it is on screen; MainViewModel tells it when it is
 * shown and hidden.
 */
namespace FreeMyMemory.ViewModels;

/// <summary>A page that starts and stops its refresh with its visibility.</summary>
public interface IPage
{
    /// <summary>The page became the current one.</summary>
    void OnShown();

    /// <summary>Another page replaced this one.</summary>
    void OnHidden();
}

/*
 * Decides what the Services list shows: the name for each service, which services match the search
 * box, their order, and which translation key gives the state text. The catalog supplies
 * friendlier names when it has them; otherwise the service's own display name is used. Everything
 * here is static and needs no window.
 */
using System.Linq;
using FreeMyMemory.Core.Formatting;
using FreeMyMemory.Core.Knowledge;
using FreeMyMemory.Core.Services;

namespace FreeMyMemory.Core.Pages;

/// <summary>
/// What the Services list shows and why each line looks the way it does.
/// </summary>
/// <remarks>
/// No windowing dependency, so the rules are testable without a window.
/// </remarks>
public static class ServiceList
{
  /// <summary>
  /// The two translation keys `StateKey` returns; the view looks up the text for them.
  /// </summary>
  public const string RunningKey = "Service_Running";
  public const string StoppedKey = "Service_Stopped";

  /// <summary>
  /// The name shown for a service: the catalog's <see cref="CatalogEntry.Name"/> when it has one,
  /// otherwise the service's display name.
  /// </summary>
  public static string NameOf (ServiceInfo s, Catalog catalog)
  {
    ArgumentNullException.ThrowIfNull (s);
    ArgumentNullException.ThrowIfNull (catalog);

    // The catalog is searched by the service name; a missing entry or an empty catalog name falls
    // back to the display name.
    var entry = catalog.FindService (s.Name);
    return entry?.Name is { Length: > 0 } name ? name : s.DisplayName;
  }

  /// <summary>
  /// Every scanned service, in a stable order, matching the search box against the shown name,
  /// the service name, the display name and the description.
  /// </summary>
  /// <remarks>
  /// Ordered by the shown name, with the service name as tie-break. Risk is not one of the keys.
  /// </remarks>
  public static IReadOnlyList<ServiceInfo> Select (
      IEnumerable<ServiceInfo> services, Catalog catalog, string? search)
  {
    ArgumentNullException.ThrowIfNull (services);
    ArgumentNullException.ThrowIfNull (catalog);

    // Surrounding spaces are trimmed, so a search of only spaces counts as empty and lists every
    // service.
    string? q = search?.Trim ();

    // Sorting by shown name, ignoring case in the current culture, then by service name ordinally,
    // gives two services with the same shown name a fixed order between refreshes.
    return services
        .Select (s => (Service: s, Name: NameOf (s, catalog)))
        .Where (x => string.IsNullOrEmpty (q)
                     || Hit (x.Name) || Hit (x.Service.Name)
                     || Hit (x.Service.DisplayName) || Hit (x.Service.Description))
        .OrderBy (x => x.Name, StringComparer.CurrentCultureIgnoreCase)
        .ThenBy (x => x.Service.Name, StringComparer.OrdinalIgnoreCase)
        .Select (x => x.Service)
        .ToList ();

    // Only reached when `q` is not empty, because the filter tests for that first; a null field
    // never matches.
    bool Hit (string? text) => text != null
        && text.Contains (q!, StringComparison.CurrentCultureIgnoreCase);
  }

  /// <summary>
  /// Which translation the row's state text comes from. UI binds the string, not this value.
  /// </summary>
  public static string StateKey (ServiceInfo s)
  {
    ArgumentNullException.ThrowIfNull (s);
    // Every service that is not running maps to the stopped key, whatever its actual state.
    return s.IsRunning ? RunningKey : StoppedKey;
  }

  /// <summary>
  /// The row's start-type text, spelled the same way everywhere it is shown.
  /// </summary>
  public static string StartTypeText (ServiceInfo s)
  {
    ArgumentNullException.ThrowIfNull (s);
    // The start type text comes from the shared formatter, so it reads the same everywhere it is
    // shown.
    return Format.StartType (s.StartType);
  }
}

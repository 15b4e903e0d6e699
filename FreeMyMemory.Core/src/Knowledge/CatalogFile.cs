/*
 * Declares a record that pairs a version number with a list of catalog entries.
 */
using System.Collections.Generic;

namespace FreeMyMemory.Core.Knowledge;

internal sealed record CatalogFile(int Version, List<CatalogEntry> Entries);

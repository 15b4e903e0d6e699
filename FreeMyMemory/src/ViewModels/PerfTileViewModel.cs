/*
 * Defines the bindable state of one performance tile, plus the records for its readout lines and
 * GPU engine rows. Every settable property goes through SetProperty, which raises
 * PropertyChanged only when the value really changes. Some setters also raise a computed property
 * with no backing field, so bindings to it refresh when its source changes. Lists are
 * IReadOnlyList values swapped through setters, so a view updates only when a new list is
 * assigned.
 */
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using FreeMyMemory.Resources;

namespace FreeMyMemory.ViewModels;

/// <summary>One readout line of a performance tile (label plus formatted value).</summary>
public sealed record PerfDetail(string Label, string Value);

/// <summary>One per-engine line of the GPU tile, with the bar values it drives.</summary>
public sealed record PerfEngine(string Label, string Value, IReadOnlyList<double> Bar);

/// <summary>
/// One performance tile: a chart of recent values and a details pane of headline values.
/// For CPU it also carries the last sample per logical core, and the GPU tile adds its per-engine lines.
/// <see cref="Key"/> is the category constant.
/// </summary>
public sealed class PerfTileViewModel : ObservableObject
{
    private string _title = "";
    private string _headline = "";
    private string? _note;
    private IReadOnlyList<PerfDetail> _details = System.Array.Empty<PerfDetail>();
    private IReadOnlyList<double> _values = System.Array.Empty<double>();
    private IReadOnlyList<double>? _cores;
    private double _maximum = 100;
    private int _capacity = 60;
    private IReadOnlyList<PerfEngine> _engines = System.Array.Empty<PerfEngine>();

    public PerfTileViewModel(string key) => Key = key;

    /// <summary>Stable category constant.</summary>
    public string Key { get; }

    /// <summary>
    /// GraphName is computed from Title on every read, so a Title change must also raise GraphName
    /// or that binding keeps the old name.
    /// </summary>
    public string Title { get => _title; set { if (SetProperty(ref _title, value)) OnPropertyChanged(nameof(GraphName)); } }
    public string Headline { get => _headline; set => SetProperty(ref _headline, value); }

    /// <summary>Optional one-line annotation.</summary>
    public string? Note { get => _note; set => SetProperty(ref _note, value); }
    public IReadOnlyList<PerfDetail> Details { get => _details; set => SetProperty(ref _details, value); }
    public IReadOnlyList<double> Values { get => _values; set => SetProperty(ref _values, value); }

    /// <summary>
    /// CPU only: the last sample per logical core; <c>null</c>/empty elsewhere.
    /// </summary>
    public IReadOnlyList<double>? Cores
    {
        get => _cores;
        set
        {
            if (SetProperty(ref _cores, value))
            {
                // CoresTitle depends only on Cores, so it is raised again whenever a different
                // list is assigned.
                OnPropertyChanged(nameof(CoresTitle));
            }
        }
    }

    /// <summary>Header above the per-logical-core bars; <c>null</c> when there are none.</summary>
    public string? CoresTitle
    {
        get
        {
            IReadOnlyList<double>? cores = Cores;
            // Gives null for both a null and an empty list, which hides the header; an 8-entry
            // list passes 8 to Text.F with the Perf_Cpu_Cores resource.
            return cores is { Count: > 0 } ? Text.F(Strings.Perf_Cpu_Cores, cores.Count) : null;
        }
    }

    public double Maximum { get => _maximum; set => SetProperty(ref _maximum, value); }
    public int Capacity { get => _capacity; set => SetProperty(ref _capacity, value); }

    /// <summary>The GPU tile's per-engine lines; empty on every other tile.</summary>
    public IReadOnlyList<PerfEngine> Engines { get => _engines; set { if (SetProperty(ref _engines, value)) OnPropertyChanged(nameof(HasEngines)); } }
    public bool HasEngines => Engines.Count > 0;
    /// <summary>
    /// Read fresh from Title through the Perf_Graph_Name resource each time; the Title setter keeps
    /// bindings to it current.
    /// </summary>
    public string GraphName => Text.F(Strings.Perf_Graph_Name, Title);
}

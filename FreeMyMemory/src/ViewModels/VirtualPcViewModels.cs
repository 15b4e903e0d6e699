/*
 * Keeps the virtual-machine lines in step with each reading. VirtualPcBlock syncs
 * Lines with the reading by each machine's Key, creating a line for a new key and updating an
 * existing one. Each line's title and note come from resource keys that VirtualPcText picks for
 * that machine. Show is decided by the same helper from the whole reading.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.ObjectModel;
using System.Windows.Input;
using FreeMyMemory.Core.Formatting;
using FreeMyMemory.Core.Model;
using FreeMyMemory.Core.Pages;
using FreeMyMemory.Resources;

namespace FreeMyMemory.ViewModels;

/// <summary>One virtual machine's line in the virtual-machine block.</summary>
/// <remarks>
/// The note says what frees the memory: a running
/// guest holds its memory whatever we do with the host process around it —
/// only turning the guests off reclaims that.
/// </remarks>
public sealed class VirtualPcLineViewModel : ObservableObject
{
    private string _title = "";
    private string _note = "";

    /// <summary>The bold lead: which VM and how much it holds.</summary>
    public string Title
    {
        get => _title;
        private set => SetProperty(ref _title, value);
    }

    /// <summary>The deterministic note behind it.</summary>
    public string Note
    {
        get => _note;
        private set => SetProperty(ref _note, value);
    }

    /// <summary>For tests and automation.</summary>
    public override string ToString() => Title;

    /// <summary>Fills the title and note from a reading, in a known sentence.</summary>
    public void Update(VirtualPcUsage vm)
    {
        // The helper picks which title and note resources fit this machine.
        var (titleKey, noteKey) = VirtualPcText.Keys(vm);
        // The title pattern gets the machine's name and its formatted byte count. A missing title
        // resource formats an empty pattern, so the title becomes empty.
        Title = Text.F(Text.Get(titleKey) ?? "", vm.Name, Format.Bytes(vm.Bytes));
        // A missing note resource leaves the note empty.
        Note = Text.Get(noteKey) ?? "";
    }
}

/// <summary>The virtual-machine block's lines, kept in step.</summary>
public sealed class VirtualPcBlock : ObservableObject
{
    /// <summary>
    /// Maps each machine's Key to its line, so a repeated reading updates lines instead of
    /// rebuilding them.
    /// </summary>
    private readonly Dictionary<string, VirtualPcLineViewModel> _byKey = new(StringComparer.Ordinal);
    private bool _show;

    /// <summary>The lines, in the order given.</summary>
    public ObservableCollection<VirtualPcLineViewModel> Lines { get; } = [];

    /// <summary>Whether to show them at all.</summary>
    public bool Show
    {
        get => _show;
        private set => SetProperty(ref _show, value);
    }

    /// <summary>Re-syncs the lines against a reading and the page's rule.</summary>
    /// <param name="vms">This reading's virtual machines, when they are somewhere
    /// the rule allows showing them.</param>
    public void Apply(IReadOnlyList<VirtualPcUsage> vms)
    {
        // A new key gets a line filled on creation; a known key has its line refilled from the new
        // reading.
        KeyedSync.Apply(
            Lines, _byKey, vms,
            v => v.Key,
            v => { var vm = new VirtualPcLineViewModel(); vm.Update(v); return vm; },
            (vm, v) => vm.Update(v));
        // Visibility is decided from the whole reading after the lines are synced.
        Show = VirtualPcText.ShowsBlock(vms);
    }
}

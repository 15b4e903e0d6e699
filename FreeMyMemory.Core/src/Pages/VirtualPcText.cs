/*
 * Chooses the resource keys for the caution shown about an installed virtual machine, and whether
 * that caution block appears at all. Keys compares the guest's Name with DockerDesktopVm to pick
 * one of two key pairs; ShowsBlock only checks that the list holds at least one guest.
 */
using FreeMyMemory.Core.Model;

namespace FreeMyMemory.Core.Pages;

// Which caution Optimize shows about a Virtual PC guest. One for every guest
// except Docker Desktop's: the Home page uses it too (the pages can't reference each other).
// The keys are the resx strings both ViewModels already read, so every language keeps its
// translation.
public static class VirtualPcText
{
    // The constant `VirtualPcUsage.Name` carries for the Docker VM — the Home page shows its
    // friendly name, and this picks its caution, from the same place so they can't drift apart.
    public const string DockerDesktopVm = "DockerDesktopVM";

    public static (string Title, string Note) Keys(VirtualPcUsage vm)
    {
        ArgumentNullException.ThrowIfNull(vm);
        // The match ignores case, so a Name of "dockerdesktopvm" still gets the Docker pair, while
        // any other name gets the general pair.
        return vm.Name.Equals(DockerDesktopVm, StringComparison.OrdinalIgnoreCase)
            ? ("VirtualPc_DockerTitle", "VirtualPc_DockerNote")
            : ("VirtualPc_Title", "VirtualPc_Note");
    }

    // The cautions show while a guest is installed at all — even switched off, since Windows
    // keeps Hyper-V running in the background, which is the point of the warning.
    public static bool ShowsBlock(IReadOnlyList<VirtualPcUsage> vms) => vms is { Count: > 0 };
}

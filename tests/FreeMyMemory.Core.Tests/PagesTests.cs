/*
 * Tests of the pages' rules: the actions a turned-off row and a service row offer, and searching
 * and sorting the Apps list over the demo PC's groups.
 */
using FreeMyMemory.Core.Demo;
using FreeMyMemory.Core.Model;
using FreeMyMemory.Core.Pages;

namespace FreeMyMemory.Core.Tests;

public sealed class PagesTests
{
    /// <summary>A running app group's row on a page that acts on it, with nothing holding it back.</summary>
    private static readonly RowFacts Running = new(RowSort.AppGroup, ItemKind.AppGroup, Windowless: false,
        ClosableCopy: false, ServiceRunning: true, ServiceOn: true, StartupOn: true, InUse: false, InUseChipOnly: false,
        HiddenCopyInUse: false, InformationOnly: false, CanStopNow: true, CanKeepOff: true, StillOpen: false,
        StartupColumns: false, CanTurnOn: false);

    [Fact]
    public void A_turned_off_row_offers_turn_on_and_nothing_that_acts_on_a_running_item()
    {
        var facts = Running with { Sort = RowSort.TurnedOff, Kind = ItemKind.Startup, CanTurnOn = true };

        Assert.Equal(new Offered(false, false, false, false, false, false, false, TurnOn: true), OfferedActions.For(facts));
    }

    [Fact]
    public void Force_stop_is_offered_for_processes_and_app_groups_but_not_for_services()
    {
        Assert.True(OfferedActions.For(Running).ForceStop);

        // A service stops through close and keeps off through its menu; it has no force stop.
        var service = OfferedActions.For(Running with { Sort = RowSort.Service, Kind = ItemKind.Service });
        Assert.Equal(new Offered(Close: true, false, false, false, KeepOff: true, false, KeepOffInMenu: true, false), service);
    }

    [Fact]
    public void The_apps_list_searches_member_programs_and_sorts_by_the_chosen_column()
    {
        var groups = DemoData.Snapshot(DemoData.Epoch, DemoData.Epoch).Groups;
        string[] Roots(GroupQuery q) => GroupList.Select(groups, windowed: true, q, g => new GroupLabel(g.Root.ExeName, null))
            .Select(r => r.Group.Root.ExeName).ToArray();

        // Teams is found through the WebView2 processes it runs; the biggest comes first, the
        // busiest when sorted by CPU, and the smallest once the memory sort is flipped.
        var search = GroupQuery.Default with { Search = " MSEDGE " };
        Assert.Equal(["msedge.exe", "ms-teams.exe"], Roots(search));
        Assert.Equal(["ms-teams.exe", "msedge.exe"], Roots(search.SortBy(GroupSortColumn.Cpu)));
        Assert.Equal(["ms-teams.exe", "msedge.exe"], Roots(search.SortBy(GroupSortColumn.Memory)));
    }
}

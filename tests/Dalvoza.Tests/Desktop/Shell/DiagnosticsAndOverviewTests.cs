using Dalvoza.ViewModels;

namespace Dalvoza.Tests.Desktop.Shell;

public class DiagnosticsAndOverviewTests
{
    [Fact]
    public async Task Health_hub_waits_for_the_first_refresh_then_builds_checks_that_navigate()
    {
        var vm = new MainViewModel(false);
        var hub = new DiagnosticsHubViewModel(vm);

        Assert.Empty(hub.HealthRows);
        Assert.StartsWith("No data yet", hub.HealthGrade);

        await vm.RefreshSourcesAsync(new HashSet<string> { "Defender status" });

        Assert.NotNull(vm.DefenderStatus);
        Assert.NotEmpty(hub.HealthRows);
        string? page = null;
        hub.NavigationRequested += tag => page = tag;
        hub.NavigateCommand.Execute(hub.HealthRows[0].NavigateTag);
        Assert.Equal(hub.HealthRows[0].NavigateTag, page);
    }

    [Fact]
    public async Task Full_refresh_ends_by_building_the_overview()
    {
        var vm = new MainViewModel(false);

        await vm.RefreshDataAsync();

        Assert.NotNull(vm.Overview);
    }
}

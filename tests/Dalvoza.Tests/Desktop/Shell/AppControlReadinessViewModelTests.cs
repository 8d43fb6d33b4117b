using Dalvoza.Intelligence;
using Dalvoza.Tests.Desktop.AppControl;
using Dalvoza.ViewModels;

namespace Dalvoza.Tests.Desktop.Shell;

public class AppControlReadinessViewModelTests
{
    [Fact]
    public void Live_assessments_build_the_readiness_trend_once_per_hunt_and_samples_stay_out_of_it()
    {
        var dir = Directory.CreateTempSubdirectory("dalvoza-readiness");
        try
        {
            var store = new ReadinessHistoryStore(Path.Combine(dir.FullName, "history.json"));
            var vm = new AppControlReadinessViewModel(store);

            vm.Assess(AppControlCoreTests.Evaluations(), isSample: true);
            Assert.NotNull(vm.Assessment);
            Assert.Empty(store.Load());

            var hunt = AppControlCoreTests.Evaluations();
            vm.RefreshIfDataAvailable(hunt);
            vm.RefreshIfDataAvailable(hunt);
            Assert.Single(store.Load());
            Assert.Equal(vm.Assessment!.Score, store.Load()[0].Score);
            Assert.False(vm.Trend.HasTrend);

            vm.RefreshIfDataAvailable(AppControlCoreTests.Evaluations());
            Assert.Equal(2, store.Load().Count);
            Assert.True(vm.Trend.HasTrend);

            // Nothing to assess keeps the last assessment and says why.
            vm.Assess(null, isSample: false);
            Assert.NotNull(vm.Assessment);
            Assert.StartsWith("No policy evaluations", vm.Status);
        }
        finally { dir.Delete(recursive: true); }
    }
}

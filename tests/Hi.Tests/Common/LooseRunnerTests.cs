using Hi.Common;
using Xunit;

namespace Hi.Tests.Common;

public class LooseRunnerTests
{
    [Fact]
    public void NewerRequestReplacesThePendingOneAndDisposeStopsRunning()
    {
        var runner = new LooseRunner();
        var release = new ManualResetEventSlim();
        var started = new ManualResetEventSlim();
        var done = new ManualResetEventSlim();
        var ran = new List<int>();

        runner.TryRun(_ => { started.Set(); release.Wait(); lock (ran) ran.Add(1); });
        started.Wait();
        runner.TryRun(_ => { lock (ran) ran.Add(2); });
        runner.TryRun(_ => { lock (ran) ran.Add(3); done.Set(); });
        release.Set();
        Assert.True(done.Wait(5000));
        Assert.Equal([1, 3], ran);

        runner.Dispose();
        Assert.False(runner.TryRun(_ => ran.Add(4)));
    }
}

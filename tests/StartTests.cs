using Xunit;

namespace KSARS.Tests;

public class StartTests
{
    [Fact]
    public void HostLoadsTheModAndShowsTheStartupBoundaries()
    {
        string output = HostRun.Run([]);
        Assert.Contains("KSARS: startup probe observed descriptor creation boundary: views=0 nextViewportId=1 sealed=False poolCapacity=8", output);
    }
}

using Xunit;

namespace NewDescents.Tests;

public class StartTests
{
    [Fact]
    public void AwakeReachesItsLastLines()
    {
        Game.Load();
        Assert.Contains("Ad astra per aspera.", Game.StartLog);
        Assert.Contains("Here be dragons~", Game.StartLog);
    }
}

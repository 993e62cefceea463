using Xunit;

namespace IrcClient.Tests;

public class SmokeTests
{
    [Fact]
    public void AppAssemblyLoads()
    {
        Assert.Equal(TextStyleTypePlain(), 0);
    }

    static int TextStyleTypePlain() => (int)monochrome.TextStyleType.Plain;
}

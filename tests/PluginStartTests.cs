using Example;
using Xunit;

public class PluginStartTests
{
    [Fact]
    public void EveryPatchClassAppliesWhenTheLoaderStartsThePlugin()
    {
        GameHost.LoadPlugin();
        Assert.Contains("Seppuku 1.0.0 yuklendi.", GameHost.LoadLog);
        Assert.DoesNotContain("Patch uygulanamadi", GameHost.LoadLog);
    }
}

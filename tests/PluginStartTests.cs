/*
 * Loads the plugin and checks that its log holds the line with its name and version and lacks the
 * text logged for a patch that does not apply.
 */
using Example;
using Xunit;

public class PluginStartTests
{
    [Fact]
    public void EveryPatchClassAppliesWhenTheLoaderStartsThePlugin()
    {
        GameHost.LoadPlugin();
        Assert.Contains($"{MiraVia.Plugin.Name} {MiraVia.Plugin.Version} yuklendi.", GameHost.LoadLog);
        Assert.DoesNotContain("Patch uygulanamadi", GameHost.LoadLog);
    }
}

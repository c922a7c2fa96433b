/*
 * Starts the example once and checks that the plugin logs that it is ready and writes its config
 * file with the Damage section and the BreakAllBuildings default of false.
 */
using System.IO;
using Xunit;

public class StartTests
{
    [Fact]
    public void ThePluginStartsAndWritesItsSettings()
    {
        Player player = Stage.Begin();

        Assert.NotNull(player);
        Assert.Contains("gunworks 0.2.0 ready", Stage.Log);
        string config = File.ReadAllText(Path.Combine(Stage.ConfigPath, "ralbevik.gunworks.cfg"));
        Assert.Contains("[Damage]", config);
        Assert.Contains("BreakAllBuildings = false", config);
    }
}

/*
 * Loads the plugins and checks that each startup step left its mark: four config keys written, a
 * custom network event registered, and the final startup log line present.
 */
using System.IO;
using REPOLib.Modules;
using Xunit;

public class StartTests
{
    [Fact]
    public void LoadingThePluginsRunsAwakeToItsEnd()
    {
        string config = File.ReadAllText(Path.Combine(Game.ConfigFolder, Game.PluginId + ".cfg"));
        foreach (string key in new[] { "Dificultad 1", "Dificultad 2", "Dificultad 3", "Pago repetido (%)" })
            Assert.Contains(key + " = ", config);
        Assert.Contains(NetworkingEvents.CustomEvents, custom => custom.Name == "IXVARO.Bounty.v2");
        Assert.Contains("LevelScaling GrabForce guard installed.", Game.StartLog);
    }
}

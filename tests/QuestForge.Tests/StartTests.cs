/*
 * Starts the game through GameRunner and checks its output and files: with no config text the
 * defaults are written, and with ShowHud set true the world starts and the screen shows the level.
 */
using System.IO;
using Xunit;

namespace QuestForge.Tests;

public class StartTests {
  [Fact]
  public void ChainloaderLoadsPluginAndAwakeBindsItsConfig() {
    using var run = new GameRunner();
    Assert.Contains("Loading [QuestForge", run.Session.Output);
    Assert.Contains("hooks loaded", run.Session.Output);
    var cfg = File.ReadAllText(run.ConfigFile);
    Assert.Contains("[Performance]", cfg);
    // The default value, because this run passes no config text.
    Assert.Contains("ShowHud = false", cfg);
  }

  [Fact]
  public void WorldStartsAndHudShowsLevel() {
    using var run = new GameRunner("[Performance]\nShowHud = true\n");
    Assert.True(File.Exists(Path.Combine(run.Dir, "worlds", "Testworld.json")));
    Assert.True(File.Exists(Path.Combine(run.Dir, "characters", "Tester.json")));
    Assert.Contains("session ready", run.Session.Output);
    Assert.Contains("Level 1", run.Run("screen"));
  }
}

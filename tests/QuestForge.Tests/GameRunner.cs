using System;
using System.IO;
using System.Linq;
using GameHost;
using Xunit;

// The stand-in engine is static: one world at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuestForge.Tests;

/// <summary>Starts the stand-in game in-process in a fresh data folder and runs typed commands.</summary>
sealed class GameRunner : IDisposable {
  public readonly string Dir = Path.Combine(Path.GetTempPath(), "questforge-" + Guid.NewGuid().ToString("N"));
  public GameSession Session { get; private set; }
  public string ConfigFile => Path.Combine(Dir, "BepInEx", "config", "se.questforge.local.cfg");
  /// <summary>config: .cfg lines written before the start.</summary>
  public GameRunner(string config = null) {
    Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile));
    if (config != null) File.WriteAllText(ConfigFile, config);
    Session = new GameSession(Dir, "Testworld", "Tester");
  }
  /// <summary>Quits and starts again on the same data folder.</summary>
  public void Restart() { Session.Dispose(); Session = new GameSession(Dir, "Testworld", "Tester"); }
  public string Run(params string[] commands) => string.Concat(commands.Select(Session.Run));
  public void Dispose() { Session.Dispose(); try { Directory.Delete(Dir, true); } catch (IOException) { } }
}

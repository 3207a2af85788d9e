/*
 * Checks co-op play three ways: a GameRunner world on its own or as host, a Guest that starts a
 * second game as a child process joined to that host, and a bare TcpListener that plays host by
 * hand so exact routed lines can be sent. The link mode is kept in the static ZNet.s_link and must
 * be set before a GameRunner is built, which is why Host() and the nonce test assign it first.
 * Guest reaches its child only through stdin and stdout, reading each reply up to the next prompt.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace QuestForge.Tests;

public class CoopTests {
  /// <summary>
  /// Shared by the in-process runners and written into each Guest's config file, so both sides draw
  /// the XP line that later asserts read.
  /// </summary>
  internal const string Hud = "[Performance]\nShowHud = true\n";
  /// <summary>
  /// Makes NPC Brynja at the player's spot, waits for it to appear, then saves a quest named Boar
  /// hunt from its workshop; the asserts below read its default objective as Kill Boar with a
  /// target of 5.
  /// </summary>
  static readonly string[] BoarHunt = { "key F7", "click + Create a NEW NPC", "type Name Brynja", "click Position", "click Use my position and direction", "click Create NPC", "key Escape", "wait 3",
    "key Shift+E", "click Quests", "click + New quest for Brynja", "type Name Boar hunt", "click Save quest", "key Escape" };
  /// <summary>
  /// Port 0 is passed here, so the co-op test joins the port read back from ZNet.instance.m_port
  /// rather than a fixed number.
  /// </summary>
  static GameRunner Host() { ZNet.s_link = "host 0 Tester"; return new GameRunner(Hud); }
  /// <summary>A routed RPC line as the stand-in's network writes it.</summary>
  static string Line(long sender, long target, string name, object message) => sender + " " + target + " " + name + " " + JsonConvert.SerializeObject(JsonConvert.SerializeObject(message));

  [Fact]
  public void AloneAKillGrantsRuleXpAndCountsForKillQuestButTamedAndLongAgoHitKillsDoNot() {
    using var run = new GameRunner(Hud);
    // The second boar carries the tamed flag, so only the first kill may raise the count to 1 and
    // give 10 XP.
    run.Run(BoarHunt); run.Run("key E", "click Accept quest", "key Escape", "spawn Boar 2 0", "attack Boar", "spawn Boar 2 0 1 tamed", "attack Boar", "spawn Neck 2 0");
    var neck = Character.s_characters.Single(c => c.name == "Neck(Clone)");
    // This one-point hit from the local player is the player's only part in the Neck's death.
    neck.RPC_Damage(0, new HitData { m_damage = 1, m_attacker = Player.m_localPlayer });
    // OnDeath is non-public, so reflection calls it after 31 s; the XP line staying at 10 shows
    // that a kill whose hit from the player is that old grants nothing.
    run.Run("wait 31"); typeof(Character).GetMethod("OnDeath", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(neck, null);
    Assert.Contains("Kill Boar: 1 / 5", run.Run("key J", "click In progress: Boar hunt", "screen", "key Escape"));
    Assert.Contains("Level 1  |  10 / 100 XP", run.Run("wait 1", "screen"));
    // A Troll kill on top of the 10 XP already earned must cross the 100 XP mark.
    Assert.Contains("LEVEL UP!", run.Run("spawn Troll 2 0", "attack Troll", "screen"));
  }

  [Fact]
  public void ClientKeepsIdleHostWorldAcceptsQuestSeesEditsGetsItsKillAndUnloadsWhenCutOff() {
    using var host = Host();
    host.Run(BoarHunt); host.Session.KeepRealTime();
    // The guest joins the port the host actually opened.
    using var guest = new Guest(ZNet.instance.m_port);
    // Twenty seconds with no host input must not drop the guest, and the NPC made before the join
    // must be in its world.
    Assert.Contains("[E] Talk to Brynja", guest.Run("wait 20", "screen"));
    guest.Run("key E", "click Accept quest", "key Escape");
    // The host lands the kill on the guest's behalf and edits Brynja's dialogue while the guest
    // waits.
    host.Run("wait 1", "spawn Boar 2 0", "attack Boar as Guest", "key F7", "click Edit: Brynja (Haldor)", "type Dialogue Welcome back.", "click Save NPC", "key Escape", "wait 2");
    // The kill is credited to the guest only, so the host's own XP stays at 0.
    Assert.Contains("Level 1  |  0 / 100 XP", host.Run("screen"));
    var journal = guest.Run("wait 3", "key J", "click In progress: Boar hunt", "screen", "key Escape");
    Assert.Contains("Kill Boar: 1 / 5", journal); Assert.Contains("Level 1  |  10 / 100 XP", journal);
    Assert.Contains("Welcome back.", guest.Run("key E", "screen", "key Escape"));
    host.Run("quit");
    // Sixteen seconds after the host quits, the guest must report the loss and show an empty
    // screen.
    var cut = guest.Run("wait 16", "screen");
    Assert.Contains("Lost the server", cut); Assert.Contains("(nothing on screen)", cut);
  }

  [Fact]
  public void ClientKeepsOnlyAnswersToItsNonceAndCreditsAKillIdOnceForTheCurrentEpoch() {
    var server = new TcpListener(IPAddress.Loopback, 0); server.Start();
    // The accept task reads the client's first line and answers with a single line before handing
    // over the reader and writer.
    var link = Task.Run(() => { var s = server.AcceptTcpClient().GetStream(); var w = new StreamWriter(s) { AutoFlush = true }; var r = new StreamReader(s); r.ReadLine(); w.WriteLine("1"); return (r, w); });
    ZNet.s_link = "join " + ((IPEndPoint)server.LocalEndpoint).Port + " Guest";
    using var run = new GameRunner(Hud);
    // link.Result blocks until the runner has connected and sent its first line.
    var (r, w) = link.Result; long me = ZNet.instance.GetUID();
    // The next line carries the client's nonce, recovered by undoing the double serialization that
    // Line applies.
    string nonce = (string)JObject.Parse(JsonConvert.DeserializeObject<string>(r.ReadLine().Split(' ', 4)[3]))["nonce"];
    // An answer carrying a nonce the client did not send must not start the session.
    w.WriteLine(Line(1, me, "QuestForge_World", new { nonce = "stale", epoch = "e", revision = "1", worldId = "w", json = "{}" }));
    Assert.DoesNotContain("session ready", run.Run("wait 2"));
    w.WriteLine(Line(1, me, "QuestForge_World", new { nonce, epoch = "e", revision = "1", worldId = "w", json = "{}" }));
    Assert.Contains("session ready", run.Run("wait 2"));
    // Of three kills, the one from epoch old is ignored and k2 arrives twice, so exactly one Boar
    // kill of 10 XP is credited.
    foreach (var (epoch, id) in new[] { ("old", "k1"), ("e", "k2"), ("e", "k2") }) w.WriteLine(Line(1, me, "QuestForge_Kill", new { epoch, id, prefab = "Boar", stars = 1, killer = me }));
    Assert.Contains("Level 1  |  10 / 100 XP", run.Run("wait 1", "screen"));
    server.Stop();
  }

  [Fact]
  public void HostAnswersEachPeerAtMostOncePerSecond() {
    using var host = Host();
    var answers = new List<string>(); long me = ZNet.instance.GetUID();
    // The host listens for its own answers and sends the requests to itself.
    ZRoutedRpc.instance.Register("QuestForge_World", (_, json) => answers.Add((string)JObject.Parse(json)["nonce"]));
    void Ask(string nonce) => ZRoutedRpc.instance.InvokeRoutedRPC(me, "QuestForge_WorldRequest", JsonConvert.SerializeObject(new { nonce }));
    // b comes within a second of a and gets no reply; c, sent after 1.1 s, does.
    Ask("a"); Ask("b"); host.Run("wait 1.1"); Ask("c");
    Assert.Equal(new[] { "a", "c" }, answers);
  }
}

/// <summary>A second start, joined to a host, run as a child process and fed commands.</summary>
sealed class Guest : IDisposable {
  /// <summary>
  /// A fresh temp folder per guest keeps its saves and config apart; Dispose deletes it.
  /// </summary>
  readonly string dir = Path.Combine(Path.GetTempPath(), "questforge-" + Guid.NewGuid().ToString("N"));
  readonly Process game;
  readonly Timer limit;
  public Guest(int port) {
    Directory.CreateDirectory(Path.Combine(dir, "BepInEx", "config")); File.WriteAllText(Path.Combine(dir, "BepInEx", "config", "se.questforge.local.cfg"), CoopTests.Hud);
    game = Process.Start(new ProcessStartInfo("dotnet") { ArgumentList = { Path.Combine(AppContext.BaseDirectory, "Game.dll"), "--data", dir, "--join", port.ToString(), "--player", "Guest" }, RedirectStandardInput = true, RedirectStandardOutput = true });
    // After 120 s the whole process tree is killed, which ends stdout so a waiting Run returns
    // instead of hanging.
    limit = new Timer(_ => game.Kill(true), null, 120000, Timeout.Infinite);
    // An empty command list still sends the blank line, so this read consumes the startup output
    // up to the first prompt.
    Run();
  }
  /// <summary>Runs the commands, then reads to the echo of a blank line.</summary>
  public string Run(params string[] commands) {
    foreach (var c in commands.Append("")) game.StandardInput.WriteLine(c);
    // Reading also stops at end of stream, so a child that has exited returns whatever it printed.
    var o = new StringBuilder(); for (string l; (l = game.StandardOutput.ReadLine()) != null && l != "> ";) o.AppendLine(l);
    return o.ToString();
  }
  /// <summary>
  /// The timer is disposed first so it cannot fire on a disposed process; a folder that cannot be
  /// deleted is left behind instead of failing the test.
  /// </summary>
  public void Dispose() { limit.Dispose(); if (!game.HasExited) game.Kill(true); game.Dispose(); try { Directory.Delete(dir, true); } catch (IOException) { } }
}

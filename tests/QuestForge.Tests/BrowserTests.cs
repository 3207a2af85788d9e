/*
 * Exercises the NPC editor's model and greeting browsers, NPC looks, behaviours, idle animation
 * and quest sounds end to end, plus direct checks of VikingRules. Each test feeds its own
 * GameRunner a series of text steps and asserts on the text that Run returns. Each runner is
 * created in a using declaration, so no world state carries from one test to the next. Within a
 * test, steps run in order against the same world, so later Run calls see the NPCs and menus that
 * earlier calls left behind. The helpers build pipe-separated step strings, and Npc wraps editor
 * steps between opening the admin menu and the Save sequence.
 */
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace QuestForge.Tests;

public class BrowserTests {
  /// <summary>
  /// Picks the Viking (Player) model through the model browser's Human / Viking category; callers
  /// append look and behaviour steps after it.
  /// </summary>
  const string Viking = "click Model|click Browse models...|click Human / Viking|click Viking (Player) (Human / Viking)|click Choose: Viking (Player)";
  /// <summary>
  /// The leading pipe lets it be appended straight onto a step string before splitting on pipes.
  /// </summary>
  const string Save = "|click Position|click Use my position and direction|click Create NPC|key Escape|wait 3";
  /// <summary>Creates an NPC 2 m ahead of the player through the admin menu, then closes it and lets the world show it.</summary>
  static string Npc(GameRunner run, string steps) => run.Run(("key F7|click + Create a NEW NPC|" + steps + Save).Split('|'));
  /// <summary>
  /// Trims every line so whole-line checks such as a lone ? match regardless of indentation or a
  /// trailing carriage return.
  /// </summary>
  static string[] Lines(string output) => output.Split('\n').Select(l => l.Trim()).ToArray();
  /// <summary>
  /// Takes count samples a quarter second apart, each read as the number after pose on the look
  /// line containing at; if no line matches, parsing fails and the test throws.
  /// </summary>
  static float[] Poses(GameRunner run, string at, int count) => Enumerable.Range(0, count).Select(_ => float.Parse(
    Regex.Match(run.Run("wait 0.25", "look"), Regex.Escape(at) + @"[^\n]*pose ([\d.]+)").Groups[1].Value, CultureInfo.InvariantCulture)).ToArray();

  [Fact]
  public void ModelChosenByCategoryAndSearchIsTheNpcInTheWorld() {
    using var run = new GameRunner();
    string shown = run.Run("key F7", "click + Create a NEW NPC", "click Model", "screen");
    // A line that is only ? marks the model as unchosen, and the later check confirms it
    // disappears once a model is picked.
    Assert.Contains("?", Lines(shown));
    // A search with no hits still reports one page holding zero entries.
    shown = run.Run("click Browse models...", "click Black Forest", "type Search (then click Filter) zzz", "click Filter", "screen");
    Assert.Contains("Nothing matches.", shown); Assert.Contains("Page 1 / 1 (0)", shown);
    shown = run.Run("type Search (then click Filter) grey", "click Filter", "screen");
    Assert.Contains("[Greydwarf (Black Forest)]", shown); Assert.DoesNotContain("Skeleton", shown);
    shown = run.Run("click Greydwarf (Black Forest)", "screen");
    Assert.Contains("[Choose: Greydwarf]", shown); Assert.DoesNotContain("?", Lines(shown));
    run.Run(("click Choose: Greydwarf" + Save).Split('|'));
    // The NPC stands 2 m ahead of the player at z = 2 and faces 180 degrees, back toward the
    // origin.
    Assert.Matches(@"QuestForge NPC \w+ at \(0\.00, 0\.00, 2\.00\) facing 180: Greydwarf", run.Run("look"));
  }

  [Fact]
  public void GreetingsPreviewFlatAndTheChosenOnePlaysAtTheNpc() {
    using var run = new GameRunner();
    run.Run("key F7", "click + Create a NEW NPC", "click Audio", "click Browse greetings...", "click sfx_haldor_greet", "click Preview");
    // Browser previews play flat rather than at a position, unlike the greeting the NPC plays when
    // spoken to.
    Assert.Equal("played sfx_haldor_greet flat", run.Run("sounds").Trim());
    run.Run("click Choose: sfx_haldor_greet", "wait 0.5", "click Preview greeting");
    Assert.Equal("played sfx_haldor_greet flat", run.Run("sounds").Trim());
    run.Run("click Browse greetings...", "click Custom Greetings", "click Wizard greeting", "wait 0.5", "click Preview");
    Assert.Equal("played custom_greeting_wizard flat", run.Run("sounds").Trim());
    Assert.Contains("Greeting: Wizard greeting", run.Run(("click Choose: Wizard greeting|screen" + Save).Split('|')));
    // Speaking to the NPC plays its chosen greeting at the NPC's position (0, 0, 2).
    run.Run("key E");
    Assert.Equal("played custom_greeting_wizard at (0.00, 0.00, 2.00)", run.Run("sounds").Trim());
  }

  [Fact]
  public void VikingWearsItsLookPatrolsWithinItsRadiusAndSitsInItsPose() {
    using var run = new GameRunner();
    Npc(run, Viking + "|click Male|click Female|click None #1|click Hair2|click None #1|click Beard1|click Default #2|click Red|click Equipment|click None #3|click AxeBronze|click Behaviour|click Idle|click Sit");
    Assert.Matches(@"at \(0\.00, 0\.00, 2\.00\) facing 180: Hair2, Beard1, AxeBronze, Player Female, ArmorRagsChest, ArmorRagsLegs", run.Run("look"));
    // Moving the player to x = 6 makes the second NPC spawn apart from the first, at (6, 0, 2).
    run.Run("move 6 0");
    Npc(run, Viking + "|click Behaviour|click Idle|click Patrol|type Movement radius (m) 3");
    // Patrol walks 3 m out along its facing (to z = -1) at once, rests there, then walks home.
    var z = Enumerable.Range(0, 8).Select(i => float.Parse(Regex.Match(run.Run("wait " + (i == 0 ? 0 : 1), "look"), @"at \(6\.00, 0\.00, (-?[\d.]+)\)").Groups[1].Value, CultureInfo.InvariantCulture)).ToArray();
    // With a 3 m radius the patrol ends at 2 − 3 = −1, and −1.01 allows 1 cm of overshoot.
    Assert.True(z[0] < 0); Assert.All(z, v => Assert.InRange(v, -1.01f, 2f));
    // The Sit clip raises the joint 0.2 over its second, Idle only 0.05 over two.
    Assert.Contains(Poses(run, "(0.00", 4), p => p > .7f);
  }

  [Fact]
  public void IdleAnimationSamplesTheIdleClipUntilSwitchedOff() {
    using var run = new GameRunner();
    Npc(run, "click General");
    // While the idle clip plays, three samples a quarter second apart all differ; once it is
    // switched off they are all equal.
    Assert.Equal(3, Poses(run, "Haldor", 3).Distinct().Count());
    run.Run("key F7", "click Edit: Gunnar (Haldor)", "click [X]  Idle animation", "click Save NPC", "key Escape", "wait 3");
    Assert.Single(Poses(run, "Haldor", 3).Distinct());
  }

  [Theory]
  [InlineData(true)]
  [InlineData(false)]
  public void QuestAndLevelUpSoundsPlayUnlessSwitchedOff(bool on) {
    // bool's ToString gives True or False, so the config reads lines like QuestEventSounds = True.
    using var run = new GameRunner("[Audio]\nQuestEventSounds = " + on + "\nLevelUpSound = " + on + "\n");
    Npc(run, "click General");
    // Builds a quest to collect one Stone for the NPC in the Shift+E editor, then talks to the NPC
    // and accepts it.
    run.Run("key Shift+E", "click Quests", "click + New quest for Gunnar", "type Name Stones", "click Objectives", "click Kill", "click Collect", "click Choose...", "click Stone", "type Amount 1", "click Save quest", "key Escape", "key E", "click Accept quest");
    Assert.Equal(on ? "played quest-accepted flat" : "Nothing played", run.Run("sounds").Trim());
    run.Run("key Escape", "give Stone 1", "key E", "click Complete quest");
    // Completing plays the quest sound, then the level-up sound; removing carriage returns keeps
    // the comparison independent of line endings.
    Assert.Equal(on ? "played quest-complete flat\nplayed level-up flat" : "Nothing played", run.Run("sounds").Trim().Replace("\r", ""));
  }

  [Fact]
  public void GreetingBrowserKeepsGreetingsFiltersByCategoryPagesAndGoesBack() {
    using var run = new GameRunner();
    string shown = run.Run("key F7", "click + Create a NEW NPC", "click Audio", "click Browse greetings...", "screen");
    Assert.Contains("[sfx_dverger_hello]", shown); Assert.DoesNotContain("sfx_rock_hit", shown); Assert.DoesNotContain("sfx_boar_idle", shown);
    // 19 greetings on 2 pages, 15 on 2 and 3 on 1 put the page size between 10 and 14.
    Assert.Contains("Page 1 / 2 (19)", shown);
    shown = run.Run("click Traders / NPC", "screen");
    Assert.Contains("Page 1 / 1 (3)", shown); Assert.DoesNotContain("Bandit", shown);
    shown = run.Run("click Custom Greetings", "click Next page", "screen");
    Assert.Contains("Page 2 / 2 (15)", shown); Assert.Contains("[WoW - Worgen (Male) 02]", shown); Assert.DoesNotContain("sfx_", shown);
    // Clicking Filter with the category still set returns to the first page of the same 15
    // greetings.
    Assert.Contains("Page 1 / 2 (15)", run.Run("click Filter", "screen"));
    shown = run.Run("click Bandit", "click Back", "screen");
    // Selecting an entry without Choose and then going Back leaves the greeting unset.
    Assert.Contains("Greeting: None", shown); Assert.Contains("[Browse greetings...]", shown);
  }

  [Fact]
  public void ClipScoresPreferTheWantedLoopingClip() {
    // An exact looping name scores 145, looping emote_sit for Sit 130 and non-looping walk_forward
    // 100. The variants idle_walk, walk_back and sit_start score −1, as do another clip, the
    // wanted motion Fly and a null name.
    Assert.Equal(145, VikingRules.ClipScore("Idle", true, "Idle"));
    Assert.Equal(-1, VikingRules.ClipScore("idle_walk", true, "Idle"));
    Assert.Equal(145, VikingRules.ClipScore("Walk", true, "Walk"));
    Assert.Equal(100, VikingRules.ClipScore("walk_forward", false, "Walk"));
    Assert.Equal(-1, VikingRules.ClipScore("walk_back", true, "Walk"));
    Assert.Equal(-1, VikingRules.ClipScore("Run", true, "Walk"));
    Assert.Equal(130, VikingRules.ClipScore("emote_sit", true, "Sit"));
    Assert.Equal(-1, VikingRules.ClipScore("sit_start", false, "Sit"));
    Assert.Equal(-1, VikingRules.ClipScore("Fly", true, "Fly"));
    Assert.Equal(-1, VikingRules.ClipScore(null, true, "Sit"));
  }

  [Fact]
  public void BehavioursOfferIdlePosesAndMovingOnesWithAClampedRadius() {
    // The order here is the order the editor offers; the last four are the ones that move.
    Assert.Equal(new[] { "Idle", "Sit", "Kneel", "Wave", "Cheer", "Dance", "Patrol", "Guard", "Follow player", "Wander" }, VikingRules.Behaviours);
    Assert.Equal(new[] { "Patrol", "Guard", "Follow player", "Wander" }, VikingRules.Behaviours.Where(VikingRules.Moves));
    // Radius raises 0 to 2, lowers 40 to 12 and passes 6 through unchanged.
    Assert.Equal(new[] { 2f, 6f, 12f }, new[] { 0, 6, 40 }.Select(VikingRules.Radius));
    // Only the model name Viking (Player) counts; a default Npc does not.
    Assert.True(VikingRules.IsViking(new Npc { model = "Viking (Player)" })); Assert.False(VikingRules.IsViking(new Npc()));
  }
}

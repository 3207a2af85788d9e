/*
 * Drives the XP settings pages of the admin menu and checks their effect through the HUD after
 * scripted kills and through the saved world.json. The level curve, per-enemy rules, search and
 * paging filters, and the life of unsaved edits each get their own test.
 */
using System.IO;
using Xunit;

namespace QuestForge.Tests;

public class EnemyXpTests {
  /// <summary>
  /// Takes the first world.json found anywhere below the QuestForge config folder and throws if
  /// there is none.
  /// </summary>
  static string World(GameRunner run) => File.ReadAllText(Directory.GetFiles(Path.Combine(run.Dir, "BepInEx", "config", "QuestForge"), "world.json", SearchOption.AllDirectories)[0]);

  [Fact]
  public void LevelsTabSavesCurveAndHudFollows() {
    using var run = new GameRunner("[Performance]\nShowHud = true\n");
    var screen = run.Run("key F7", "click XP settings", "type Base XP 200", "type Growth % 10", "type Max level 5", "type Points / level 2", "click Save XP settings", "wait 1", "screen");
    // With 10% growth the cost per level runs 200, 220, 242; at 2 points per level, level 3 holds
    // 4 SP and level 5 holds 8.
    Assert.Contains("XP for next level: 200", screen);
    Assert.Contains("0 / 200 XP", screen);
    // 500 XP: 200 + 220 to level 3, 80 left toward 242.
    Assert.Contains("Level 3  |  80 / 242 XP  |  SP 4", run.Run("key Escape", "spawn Eikthyr 3 3", "attack Eikthyr", "wait 1", "screen"));
    // 1500 more would pass level 6 without the cap.
    Assert.Contains("Level 5  |  MAX  |  SP 8", run.Run("spawn Eikthyr 3 3 3", "attack Eikthyr", "wait 1", "screen"));
  }

  [Fact]
  public void EnemyXpTabSetsAndRemovesRulesThatKillsGrant() {
    using var run = new GameRunner("[Performance]\nShowHud = true\n");
    // Boar's custom rule is removed, Neck gets 7, and the Black Forest list is searched for grey,
    // which must leave Troll out.
    run.Run("key F7", "click XP settings", "click Enemy XP", "click All", "click Meadows", "type Neck XP 7", "click Remove custom XP: Boar",
      "click Meadows", "click Black Forest", "type Search enemies grey", "click Filter enemies");
    var screen = run.Run("screen");
    Assert.Contains("Greydwarf XP", screen);
    Assert.DoesNotContain("Troll XP", screen);
    Assert.Contains("Enemy XP saved.", run.Run("type Greydwarf XP 25", "click Save enemy XP", "screen"));
    // Neck at level 2 gives 2 x 7, Greydwarf 25, Boar (rule removed) the default 10.
    run.Run("key Escape", "spawn Neck 3 3 2", "attack Neck", "spawn Greydwarf 3 3", "attack Greydwarf", "spawn Boar 3 3", "attack Boar", "wait 1");
    Assert.Contains("49 / 100 XP", run.Run("screen"));
    string saved = World(run);
    // Non-numeric and negative input must both be refused, and the world file must stay byte for
    // byte as saved.
    foreach (var bad in new[] { "abc", "-5" }) {
      screen = run.Run("key F7", "click XP settings", "click Enemy XP", "type Neck XP " + bad, "click Save enemy XP", "screen");
      Assert.Contains("Invalid XP for Neck", screen);
      run.Run("key Escape");
    }
    Assert.Equal(saved, World(run));
  }

  [Fact]
  public void CustomOnlyAndPagingNarrowTheList() {
    using var run = new GameRunner();
    var screen = run.Run("key F7", "click XP settings", "click Enemy XP", "screen");
    // The default list holds 8 enemies over two pages, with Troll on the second.
    Assert.Contains("Page 1 / 2 (8)", screen);
    Assert.DoesNotContain("Troll XP", screen);
    screen = run.Run("click Next page", "screen");
    Assert.Contains("Troll XP", screen);
    Assert.DoesNotContain("Boar XP", screen);
    // Boar and Eikthyr have custom XP by default while Neck does not, and the narrowed list shows
    // no page line.
    screen = run.Run("click [ ]  Custom XP only", "screen");
    Assert.Contains("Boar XP", screen);
    Assert.Contains("Eikthyr XP", screen);
    Assert.DoesNotContain("Neck XP", screen);
    Assert.DoesNotContain("Page", screen);
  }

  [Fact]
  public void UnsavedEditsSurviveTabSwitchButNotClosing() {
    using var run = new GameRunner();
    run.Run("key F7", "click XP settings", "click Enemy XP", "click [ ]  Custom XP only", "type Boar XP 99", "click Levels", "click Enemy XP");
    Assert.Contains("> 99", run.Run("screen"));
    // Closing drops the typed 99 and turns the filter off again, so the saved 10 and paging
    // return.
    var screen = run.Run("key Escape", "key F7", "click XP settings", "click Enemy XP", "screen");
    Assert.Contains("Boar XP\n> 10", screen.Replace("\r", ""));
    Assert.Contains("Page 1 / 2", screen);
  }
}

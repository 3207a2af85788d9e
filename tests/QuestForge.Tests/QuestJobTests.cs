/*
 * Builds quests in the NPC workshop and plays them through: numbering, duplication and delete
 * checks, reward turn-in, automatic turn-in NPCs, map pins and progress notices. Npcs() places
 * Astrid and Bjorn and returns a runner already on a fresh quest draft for Astrid, which callers
 * dispose; TalkToBjorn and WoodRun are step lists typed into that draft.
 */
using Xunit;

namespace QuestForge.Tests;

public class QuestJobTests {
  /// <summary>Astrid stands 2 m ahead of the player at (0, 0), Bjorn 6 m to the side; the player faces Astrid.</summary>
  static GameRunner Npcs() {
    // Not disposed here, since the runner is handed to the caller.
    var run = new GameRunner();
    foreach (var (name, x) in new[] { ("Astrid", 0), ("Bjorn", 6) })
      run.Run("move " + x + " 0", "face " + x + " 2", "key F7", "click + Create a NEW NPC", "type Name " + name, "click Position", "click Use my position and direction", "click Create NPC", "key Escape");
    run.Run("move 0 0", "face 0 2", "wait 3", "key Shift+E", "click Quests", "click + New quest for Astrid");
    return run;
  }
  /// <summary>
  /// Turns the default Kill objective into Talk to Bjorn.
  /// </summary>
  static readonly string[] TalkToBjorn = { "type Name Visit Bjorn", "click Objectives", "click Kill", "click Talk", "click Choose...", "click Bjorn" };
  /// <summary>
  /// Collect 3 Wood, always 10 gold and 2 skill points, plus a choice of 4 Resin or Leather Scraps;
  /// #2 picks the second button with that caption.
  /// </summary>
  static readonly string[] WoodRun = { "type Name Wood Run", "click Objectives", "click Kill", "click Collect", "click Choose...", "type Search (then click Filter) Wood", "click Filter", "click Wood",
    "type Amount 3", "click Rewards", "type Gold (Coins) — always awarded 10", "type Free skill points 2", "click [ ]  Optional — player chooses one item",
    "click + Add reward item", "click Choose... #2", "click Resin", "type Amount 4", "click + Add reward item", "click Choose... #2", "click LeatherScraps", "click Save quest", "key Escape" };

  [Fact]
  public void AdminSavesNumberedQuestsDuplicatesRefusesDeletingOneInUseAndABadReward() {
    using var run = Npcs();
    Assert.Contains("Quest saved: Q-0001", run.Run("type Name First Steps", "click Save quest", "screen"));
    // Great Task keeps the default Kill Boar, adds Talk, Collect and Deliver, and requires First
    // Steps, which later blocks deleting Q-0001.
    run.Run("click + New quest for Astrid", "type Name Great Task", "click Objectives", "click Add objective", "click Kill", "click Talk", "click Choose...", "click Bjorn",
      "click Add objective", "click Kill", "click Collect", "click Choose...", "click Resin", "click Add objective", "click Kill", "click Deliver", "click Choose...", "click Stone",
      "click Rewards", "type Gold (Coins) — always awarded 25", "type XP 200", "type Free skill points 2", "click Choose...", "click Bows", "type Skill levels (0=none) 1",
      "click + Add reward item", "click Choose...", "click LeatherScraps", "click Requirements", "click Add prerequisite", "click First Steps [Q-0001]");
    Assert.Contains("Quest saved: Q-0002", run.Run("click Save quest", "screen"));
    var saved = run.Run("click Edit: Great Task [Q-0002]", "click Objectives", "screen", "click Rewards", "screen", "click Requirements", "screen");
    foreach (var s in new[] { "Objective 1 / 4 — Kill Boar", "> 25", "> 200", "[Bows]", "[LeatherScraps]", "First Steps [Q-0001]" }) Assert.Contains(s, saved);
    // Duplicating takes the next free number, Q-0003.
    Assert.Contains("Quest saved: Q-0003", run.Run("click General #2", "click Duplicate quest", "click Save quest", "screen"));
    Assert.Contains("Quest is in use.", run.Run("click Edit: First Steps [Q-0001]", "click Delete quest...", "click Confirm DELETE quest", "screen"));
    // An item row left empty must block the save, so the list still counts 3 quests.
    Assert.Contains("Choose an item and an amount of 1–10000 for each reward item.", run.Run("click Quests", "click + New quest for Astrid", "click Rewards", "click + Add reward item", "click Save quest", "screen"));
    Assert.Contains("Page 1 / 1 (3)", run.Run("click Quests", "screen"));
  }

  [Fact]
  public void TurnInConsumesItemsGivesCoinsTheChosenItemXpAndPointsAndAFullInventoryCancels() {
    using var run = Npcs();
    run.Run(WoodRun);
    Assert.Contains("Select your item at quest turn-in.", run.Run("key E", "click Accept quest", "screen"));
    Assert.Contains("Collect Wood    1 / 3", run.Run("key Escape", "give Wood 1", "key E", "screen"));
    // 600 raw meat fills all 32 slots, so the chosen Leather Scraps cannot be given and the
    // turn-in is cancelled with the Wood still carried and no coins paid.
    run.Run("key Escape", "give Wood 2", "give Resin 1", "give RawMeat 600", "key E", "click [ ] 1 x Leather Scraps", "click Complete quest");
    Assert.Contains("Turn-in cancelled", run.Run("screen"));
    var full = run.Run("inventory");
    Assert.Contains("3 x Wood", full); Assert.DoesNotContain("Coins", full); Assert.Contains("32 / 32", full);
    // The Resin choice then succeeds and ends at 5 Resin, the 1 carried plus 4.
    Assert.Contains("Quest completed: Wood Run", run.Run("click [ ] 4 x Resin", "click Complete quest", "screen"));
    var after = run.Run("inventory");
    Assert.Contains("10 x Coins", after); Assert.Contains("5 x Resin", after); Assert.DoesNotContain("Wood", after); Assert.DoesNotContain("Leather", after);
    Assert.Contains("Skill points available: 5", run.Run("key Escape", "key J", "click Skill points", "screen"));
  }

  [Fact]
  public void OneTalkDestinationBecomesTheTurnIn() {
    using var run = Npcs();
    // A quest whose only Talk target is Bjorn names him as turn-in NPC without it being set by
    // hand.
    Assert.Contains("Turn-in NPC: Bjorn (automatic Talk destination)", run.Run(TalkToBjorn) + run.Run("click General #2", "screen"));
    Assert.Contains("Turn in: Bjorn", run.Run("click Save quest", "key Escape", "key E", "click Accept quest", "screen"));
  }

  [Fact]
  public void HelperPinsTheTalkDestinationUntilTheQuestIsDone() {
    using var run = Npcs();
    // Bjorn's pin must exist while the quest is active and be gone once it is turned in to him.
    run.Run(TalkToBjorn); run.Run("click Save quest", "key Escape", "key E", "click Accept quest", "key Escape", "wait 1.1");
    Assert.Contains("\"Quest: Bjorn\" at (6, 2)", run.Run("pins"));
    run.Run("move 6 0", "face 6 2", "key E", "click Complete quest", "key Escape", "wait 1.1");
    Assert.Contains("No pins", run.Run("pins"));
  }

  [Fact]
  public void CollectingTowardAnActiveObjectiveShowsANotice() {
    using var run = Npcs();
    // Collecting 2 of 3 Wood shows a notice that is gone 4 s later.
    run.Run(WoodRun); run.Run("key E", "click Accept quest", "key Escape", "give Wood 2", "wait 1");
    Assert.Contains("Wood Run: Collect Wood 2 / 3", run.Run("screen"));
    Assert.DoesNotContain("Wood Run:", run.Run("wait 4", "screen"));
  }
}

/*
 * Exercises the quest menus end to end through GameRunner's text commands: admin on F7, journal on
 * J, talking on E and the NPC workshop on Shift+E. Npc and Quest play the usual creation steps
 * with extra steps spliced in before the save and return all screen text, so callers can assert on
 * the result message. MenuShellTests covers what all pages share: rebindable keys, stacked tab
 * rows, per-page footers and scroll speed.
 */
using System.IO;
using Xunit;

namespace QuestForge.Tests;

public class MenuTests {
  /// <summary>Creates an NPC 2 m ahead of the player with the admin editor and closes it.</summary>
  static string Npc(GameRunner run, string name = "Brynja", params string[] more) => run.Run(new[] { "key F7", "click + Create a NEW NPC", "type Name " + name, "click Position", "click Use my position and direction" }) + run.Run(more) + run.Run("click Create NPC", "screen", "key Escape", "wait 3");
  /// <summary>
  /// Shift+E opens the workshop of the NPC the player faces, which must be named Brynja for the
  /// button caption to match.
  /// </summary>
  static string Quest(GameRunner run, string name, params string[] more) => run.Run(new[] { "key Shift+E", "click Quests", "click + New quest for Brynja", "type Name " + name }) + run.Run(more) + run.Run("click Save quest", "screen", "key Escape");

  [Fact]
  public void AdminAndJournalKeysOpenTabbedMenusThatCloseAndRefuseOverGameMenus() {
    using var run = new GameRunner();
    var admin = run.Run("key F7", "click Quests", "screen");
    Assert.Contains("All quests — edit via NPC", admin); Assert.Contains("(game input is blocked)", admin);
    run.Run("click X"); Assert.Equal("(nothing on screen)", run.Run("screen").Trim());
    run.Run("key F7", "key Escape"); Assert.Equal("(nothing on screen)", run.Run("screen").Trim());
    Assert.Contains("Skill points available: 0", run.Run("key J", "click Skill points", "screen"));
    // After M or Escape has been pressed, F7 and J must not bring up either quest menu.
    Assert.DoesNotContain("QUEST", run.Run("key J", "key M", "key F7", "key J", "screen"));
    Assert.DoesNotContain("QUEST", run.Run("key M", "key Escape", "key F7", "key J", "screen"));
  }

  [Fact]
  public void AdminCreatesEditsRefusesAndDeletesNpcsWithTheirQuests() {
    using var run = new GameRunner();
    Assert.Contains("[Edit: Brynja (Haldor)]", Npc(run));
    Assert.Contains("[E] Talk to Brynja", run.Run("screen"));
    var edit = run.Run("key F7", "click Edit: Brynja (Haldor)", "type Dialogue Welcome back.", "click Save NPC", "screen", "key Escape");
    Assert.Contains("Updated Brynja (same NPC identity).", edit);
    // Other is placed on the same spot as Brynja, so the distance check refuses it.
    Assert.Contains("Too close to another quest NPC", Npc(run, "Other"));
    // Moving 5 m away first leaves the empty name as the only reason to refuse; afterwards the
    // player faces Brynja again so Quest targets her.
    Assert.Contains("Choose valid model and name.", run.Run("key F7", "click + Create a NEW NPC", "type Name ", "move 5 0", "click Position", "click Use my position and direction", "click Create NPC", "screen", "key Escape", "move 0 0", "face 0 2", "wait 1"));
    Quest(run, "Boar hunt");
    var delete = run.Run("key F7", "click Edit: Brynja (Haldor)", "click Delete NPC...", "screen");
    Assert.Contains("Boar hunt — Brynja", delete);
    var gone = run.Run("click CONFIRM DELETE NPC + 1 QUEST(S)", "screen", "click Quests", "screen");
    Assert.Contains("Deleted Brynja and 1 quest(s).", gone); Assert.DoesNotContain("Edit: Brynja", gone); Assert.DoesNotContain("Boar hunt", gone);
  }

  [Fact]
  public void ShiftTalkOpensTheWorkshopOfThatNpc() {
    using var run = new GameRunner();
    Npc(run);
    // The rename is saved on the same NPC, so the directory still lists one entry, under the new
    // name.
    var shop = run.Run("key Shift+E", "type Name Brynhild", "click Save NPC", "click Quests", "screen");
    Assert.Contains("NPC WORKSHOP", shop); Assert.Contains("[+ New quest for Brynhild]", shop);
    var list = run.Run("key Escape", "key F7", "screen");
    Assert.Contains("[Edit: Brynhild (Haldor)]", list); Assert.Contains("Page 1 / 1 (1)", list);
  }

  [Fact]
  public void MerchantSellsCopiedAndOwnStockForGoldAndRefusesWithoutIt() {
    using var run = new GameRunner();
    // The own Resin line costs 25 gold, and the copied trader stock adds an item at 80 gold.
    run.Run("key F7", "click + Create merchant", "click + Add item to sell", "click Resin", "type Gold price 25", "click Copy ungated stock from selected Valheim trader");
    run.Run("click Position", "click Use my position and direction", "click Create NPC", "key Escape", "wait 3", "give Coins 30");
    var shop = run.Run("key E", "screen");
    Assert.Contains("[Buy for 25 gold]", shop); Assert.Contains("[Not enough gold — 80 gold]", shop);
    var bought = run.Run("click Buy for 25 gold", "inventory");
    Assert.Contains("5 x Coins", bought); Assert.Contains("1 x Resin", bought);
    // With 5 coins left the 80-gold item is refused and never reaches the inventory.
    Assert.Contains("Not enough gold", run.Run("wait 1", "click Not enough gold — 80 gold"));
    Assert.DoesNotContain("Helmet", run.Run("inventory"));
  }

  [Fact]
  public void JournalShowsAbandonsCompletesListsAndSpendsPoints() {
    using var run = new GameRunner();
    Npc(run);
    // Resin run swaps its Kill objective for Collect Resin 1 and rewards 2 free skill points.
    Quest(run, "Resin run", "click Objectives", "click Kill", "click Collect", "click Choose...", "click Resin", "type Amount 1", "click Rewards", "type Free skill points 2");
    Quest(run, "Boar hunt");
    run.Run("key E", "click ! Resin run", "click Accept quest", "click All quests", "click ! Boar hunt", "click Accept quest", "key Escape");
    Assert.Contains("Kill Boar: 0 / 5", run.Run("key J", "click In progress: Boar hunt", "screen"));
    // Abandoning takes two clicks: the first only asks for confirmation.
    Assert.Contains("Confirm abandonment: Boar hunt", run.Run("click Abandon quest", "screen"));
    Assert.DoesNotContain("Boar hunt", run.Run("click Abandon quest", "screen"));
    // Carrying the one Resin makes the quest ready, shown with the ? Ready prefix, and it
    // completes at Brynja.
    run.Run("key Escape", "give Resin 1", "key E", "click ? Ready: Resin run", "click Complete quest", "key Escape");
    Assert.Contains("Resin run  x 1", run.Run("key J", "click Completed", "screen"));
    Assert.Contains("Quest giver: Brynja", run.Run("click Available", "screen"));
    // The 2 reward points let one be spent on Bows, raising it to 1.
    Assert.Contains("Skill Bows raised to 1", run.Run("click Skill points", "click Spend 1 point: Bows"));
  }

  [Fact]
  public void InterfaceOptionLastsOverRestartAndScrollControlsMoveALongPage() {
    using var run = new GameRunner();
    Assert.Contains("Level 1  |", run.Run("key F7", "click Interface", "click [ ]  XP HUD", "key Escape", "screen"));
    run.Restart();
    Assert.Contains("ShowHud = true", File.ReadAllText(run.ConfigFile));
    Assert.Contains("Level 1  |", run.Run("screen"));
    run.Run("key F7", "click + Create merchant", "click + Add item to sell");
    // Down reaches 64% and Up from the bottom lands on 36%, a 64-point step each, while the
    // 200-unit drag reaches the end.
    Assert.Contains("(scrolled 64% down)", run.Run("click Down", "screen"));
    Assert.Contains("(scrolled 100% down)", run.Run("drag Handle 0 -200", "screen"));
    Assert.Contains("(scrolled 36% down)", run.Run("click Up", "screen"));
  }
}

public class MenuShellTests {
  [Fact]
  public void BoundKeysReplaceTheDefaultsInUseAndInTheirLabels() {
    // Rebinding Admin to F8 and Talk to G leaves F7 dead and changes the labels to match.
    using var run = new GameRunner("[Keys]\nAdmin = F8\nTalk = G\n");
    run.Run("key F7"); Assert.Equal("(nothing on screen)", run.Run("screen").Trim());
    Assert.Contains("press Shift + G to manage", run.Run("key F8", "click Quests", "screen"));
    // No name is typed here, so the NPC keeps the default name Gunnar and its default greeting.
    run.Run("click NPCs", "click + Create a NEW NPC", "click Position", "click Use my position and direction", "click Create NPC", "key Escape", "wait 3");
    Assert.Contains("[G] Talk to Gunnar    |    [Shift + G] Edit", run.Run("screen"));
    Assert.Contains("Welcome, traveler!", run.Run("key G", "screen"));
  }

  [Fact]
  public void TabRowsStackAndEachPageSetsItsOwnFooter() {
    using var run = new GameRunner();
    var detail = run.Run("key F7", "click + Create merchant", "click Copy ungated stock from selected Valheim trader", "click Down", "screen");
    // The main tabs form the first row and the merchant page's own tabs a second row below.
    Assert.Contains("[NPCs] [Quests] [XP settings] [Interface]\n[Directory] [General]", detail.Replace("\r", ""));
    Assert.Contains("(scrolled 8", detail); Assert.Contains("[Up] [Down] [Create NPC]", detail);
    Assert.Contains("(scrolled 0% down)", run.Run("click Merchant", "screen"));
    var list = run.Run("click Directory", "screen");
    // The directory footer keeps the scroll buttons but not Create NPC, and the talk window has no
    // scroll buttons.
    Assert.Contains("[Up] [Down]", list); Assert.DoesNotContain("Create NPC", list);
    run.Run("click + Create a NEW NPC", "click Position", "click Use my position and direction", "click Create NPC", "key Escape", "wait 3");
    var talk = run.Run("key E", "screen");
    Assert.Contains("[Farewell]", talk); Assert.DoesNotContain("[Up]", talk);
  }

  [Fact]
  public void ScrollSpeedIsClampedAndATypedSpeedIsSaved() {
    using var run = new GameRunner("[Interface]\nScrollSpeed = 1000\n");
    // The configured 1000 is clamped to the top of the 1 to 200 range.
    Assert.Contains("> 200", run.Run("key F7", "click Interface", "screen"));
    run.Run("type Menu scroll speed (1-200) 12");
    // Typing the value writes it to the config file without any save click.
    Assert.Contains("ScrollSpeed = 12", File.ReadAllText(run.ConfigFile));
  }

  [Fact]
  public void OpeningAQuestStartsOnGeneralWithDeletionDisarmed() {
    using var run = new GameRunner();
    run.Run("key F7", "click + Create a NEW NPC", "click Position", "click Use my position and direction", "click Create NPC", "key Escape", "wait 3");
    run.Run("key Shift+E", "click Quests", "click + New quest for Gunnar", "type Name Boar hunt", "click Save quest");
    run.Run("click Edit: Boar hunt [Q-0001]", "click Delete quest...", "click Objectives", "click Quests");
    var again = run.Run("click Edit: Boar hunt [Q-0001]", "screen");
    // Reopening starts on General with the delete button back in its unarmed form.
    Assert.Contains("[Delete quest...]", again); Assert.DoesNotContain("Objective 1 / 1", again);
  }
}

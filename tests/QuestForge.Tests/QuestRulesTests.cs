/*
 * Unit tests of the rule classes on hand-built Quest, WorldData and PlayerData values, with no
 * running game: reward resolution and validation, quest numbers and captions, Talk turn-in rules
 * and their migrations, helper pin targets, and progress notices. R, Q and O build reward rows,
 * quests and objectives; Show lists rewards as prefab:amount in order, so the asserts also fix the
 * order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuestForge;
using Xunit;

namespace QuestForge.Tests;

public class QuestRulesTests
{
    static RewardItem R(string p, int n) => new RewardItem { prefab = p, amount = n };
    static Quest Q(params Objective[] os) => new Quest { id = "q", objectives = os.ToList() };
    static Objective O(string type, string target, int amount = 1) => new Objective { type = type, target = target, amount = amount };
    static string Show(IEnumerable<RewardItem> items) => string.Join(",", items.Select(i => i.prefab + ":" + i.amount));

    [Fact]
    public void ResolveGivesGoldAsCoinsAndAllItemsOrOnlyTheValidChoice()
    {
        var q = new Quest { gold = 50, rewardItems = { R("Wood", 3), R("Stone", 2) } };
        // Gold comes first as a Coins entry, then every item; -1 means no choice made.
        Assert.Equal("Coins:50,Wood:3,Stone:2", Show(RewardRules.Resolve(q, -1)));
        q.optionalRewards = true;
        Assert.True(RewardRules.NeedsChoice(q));
        // With optional rewards the index picks one item, and both -1 and an index past the end
        // throw.
        Assert.Equal("Coins:50,Stone:2", Show(RewardRules.Resolve(q, 1)));
        Assert.Throws<InvalidOperationException>(() => RewardRules.Resolve(q, -1));
        Assert.Throws<InvalidOperationException>(() => RewardRules.Resolve(q, 2));
        q.rewardItems.Clear(); q.gold = 0;
        Assert.False(RewardRules.NeedsChoice(q));
        Assert.Empty(RewardRules.Resolve(q, -1));
    }

    [Fact]
    public void LegacyRewardCountsAndIsFoldedIntoTheDraft()
    {
        var q = new Quest { gold = 5, item = "Wood", itemAmount = 4, rewardItems = { R("Stone", 1) } };
        // The legacy item field is listed after the newer reward rows.
        Assert.Equal("Stone:1,Wood:4", Show(RewardRules.Items(q)));
        RewardRules.NormalizeDraft(q);
        Assert.Equal("Stone:1,Wood:4", Show(q.rewardItems));
        Assert.Equal(("", 0, 5L), (q.item, q.itemAmount, RewardRules.Gold(q)));
        var coins = new Quest { gold = 5, item = "Coins", itemAmount = 20 };
        // A legacy Coins reward adds to gold, 5 + 20 = 25, is not an item, and normalizing folds
        // it into gold.
        Assert.Equal(25, RewardRules.Gold(coins));
        Assert.Empty(RewardRules.Items(coins));
        RewardRules.NormalizeDraft(coins);
        Assert.Equal((25, ""), (coins.gold, coins.item));
        Assert.Empty(coins.rewardItems);
    }

    [Fact]
    public void ValidateRefusesBadGoldCountAmountsEmptyRowsAndCoins()
    {
        var q = new Quest { gold = 10000, rewardItems = Enumerable.Range(0, 24).Select(i => R("Wood", 10000)).ToList() };
        Assert.Null(RewardRules.Validate(q));
        Assert.NotNull(RewardRules.Validate(new Quest { gold = 10001 }));
        // Legacy coins count toward the gold cap: 10000 + 1 is over it.
        Assert.NotNull(RewardRules.Validate(new Quest { item = "Coins", itemAmount = 10000, gold = 1 }));
        q.rewardItems.Add(R("Wood", 1));
        Assert.Equal("At most 24 reward items.", RewardRules.Validate(q));
        foreach (RewardItem bad in new[] { R("", 1), R("Wood", 0), R("Wood", 10001), null })
            Assert.NotNull(RewardRules.Validate(new Quest { rewardItems = { bad } }));
        // Coins are refused as an item whatever the letter case.
        Assert.Contains("Coins", RewardRules.Validate(new Quest { rewardItems = { R("coins", 1) } }));
    }

    [Fact]
    public void QuestNumbersArePermanentAndUnique()
    {
        var w = new WorldData { nextQuestNumber = 1, quests = { new Quest { number = 7 }, new Quest(), new Quest() } };
        // Missing numbers continue after the highest existing one, 7, rather than from
        // nextQuestNumber 1; a second call finds nothing to assign.
        Assert.True(QuestIdentity.AssignMissing(w));
        Assert.Equal(new long[] { 7, 8, 9 }, w.quests.Select(q => q.number));
        Assert.False(QuestIdentity.AssignMissing(w));
        var saved = w.quests[0];
        QuestIdentity.AssignForSave(w, saved);
        var fresh = new Quest { name = "Wood Run" };
        QuestIdentity.AssignForSave(w, fresh);
        // The saved quest keeps 7; the new one gets 10 and the counter moves to 11.
        Assert.Equal((7L, 10L, 11L), (saved.number, fresh.number, w.nextQuestNumber));
        Assert.Equal("Wood Run [Q-0010]", QuestIdentity.Caption(fresh));
        Assert.Equal("Wood Run", QuestIdentity.Caption(new Quest { name = "Wood Run" }));
        // Matches ignores case over name and Q number, and an empty search matches any quest.
        Assert.True(QuestIdentity.Matches(fresh, "wood r") && QuestIdentity.Matches(fresh, "q-0010") && QuestIdentity.Matches(fresh, ""));
        Assert.False(QuestIdentity.Matches(fresh, "boar"));
    }

    [Fact]
    public void TalkDestinationSetsTheTurnInOfQuestsAndActiveSnapshots()
    {
        var w = new WorldData { npcs = { new Npc { id = "a" }, new Npc { id = "b" } } };
        // Destination is null without a Talk objective, with two different Talk targets, or with
        // an empty target; a single target repeated beside other objectives wins over the set
        // turn-in a.
        Assert.Null(TalkTurnInRules.Destination(Q(O("Kill", "Boar"))));
        Assert.Null(TalkTurnInRules.Destination(Q(O("Talk", "a"), O("Talk", "b"))));
        Assert.Null(TalkTurnInRules.Destination(Q(O("Talk", ""))));
        var q = Q(O("Talk", "b"), O("Kill", "Boar"), O("Talk", "b"));
        q.turnIn = "a";
        Assert.Equal("b", TalkTurnInRules.Destination(q));
        var gone = Q(O("Talk", "x"));
        gone.turnIn = "a";
        // An unknown target x leaves the existing turn-in alone.
        TalkTurnInRules.Normalize(w, gone);
        Assert.Equal("a", gone.turnIn);
        w.quests.Add(q);
        Assert.True(TalkTurnInRules.MigrateWorld(w));
        Assert.Equal("b", q.turnIn);
        // The migrations report whether anything changed, so a second pass returns false.
        Assert.False(TalkTurnInRules.MigrateWorld(w));
        var p = new PlayerData { progress = { new Progress { active = true, snapshot = Q(O("Talk", "b")) }, new Progress { snapshot = Q(O("Talk", "b")) } } };
        Assert.True(TalkTurnInRules.MigratePlayer(w, p));
        // Only the active progress snapshot is updated; the inactive one keeps its empty turn-in.
        Assert.Equal(("b", ""), (p.progress[0].snapshot.turnIn, p.progress[1].snapshot.turnIn));
    }

    [Fact]
    public void HelperPinsUnfinishedTalkTargetsThenTheTurnInOfReadyQuests()
    {
        Progress P(string id, Quest q, params int[] counts) { q.id = id; q.turnIn = "t"; return new Progress { quest = id, active = true, snapshot = q, counts = counts.ToList() }; }
        var p = new PlayerData { progress = {
            P("talk", Q(O("Talk", "a"), O("Talk", "b"), O("Kill", "Boar", 5)), 1, 0, 0),
            P("ready", Q(O("Talk", "c"), O("Kill", "Boar")), 1, 1),
            P("kill", Q(O("Kill", "Boar")), 1) } };
        p.progress.Add(new Progress { quest = "old", snapshot = Q(O("Talk", "d")), counts = { 0 } });
        // Pins go to the open Talk b of the talk quest, whose Talk a is done, and to turn-in t of
        // the finished quests, listed once; the inactive old row adds no d.
        Assert.Equal(new[] { "b", "t" }, QuestHelperRules.Targets(p, r => r.quest != "talk").OrderBy(x => x));
    }

    [Fact]
    public void NoticesReportAdvancesSinceTheBaselineOnly()
    {
        var q = Q(O("Kill", "Boar", 5), O("Collect", "Wood", 10), O("Deliver", "Stone", 2));
        q.name = "The Boar Hunt";
        var r = new Progress { quest = "q", active = true, snapshot = q, counts = { 2, 0, 0 } };
        var p = new PlayerData { progress = { r } };
        var items = new Dictionary<string, int?> { ["Wood"] = 1, ["Stone"] = null };
        var n = new QuestNoticeRules();
        // The first observation only sets the baseline.
        Assert.Empty(n.Observe(p, s => items[s], "q"));
        r.counts[0] = 3; items["Wood"] = 12; items["Stone"] = 1;
        // Kill moves from 2 to 3, Wood shows as 10 / 10 although 12 are carried, and Stone going
        // from unknown to 1 is not reported.
        var seen = n.Observe(p, s => items[s], null).Select(QuestNoticeRules.Format).ToList();
        Assert.Equal(new[] { "The Boar Hunt: Kill Boar 3 / 5", "The Boar Hunt: Collect Wood 10 / 10" }, seen);
        items["Stone"] = 2; items["Wood"] = null;
        // Stone's step to 2 is reported as objective index 2, while Wood turning unknown reports
        // nothing.
        Assert.Equal(2, Assert.Single(n.Observe(p, s => items[s], null)).Index);
        items["Wood"] = 10;
        Assert.Empty(n.Observe(p, s => items[s], null));
        // After Forget or Clear the next observation is a new baseline, so the kills at 4 and 5
        // give no notice.
        n.Forget("q"); r.counts[0] = 4;
        Assert.Empty(n.Observe(p, s => items[s], null));
        n.Clear(); r.counts[0] = 5;
        Assert.Empty(n.Observe(p, s => items[s], null));
    }
}

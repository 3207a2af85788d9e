using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace QuestForge
{
    [Serializable] public class RewardItem
    {
        public string prefab = "";
        public int amount = 1;
    }
    public static class RewardRules
    {
        public static bool IsGold(string prefab) { return string.Equals(prefab, "Coins", StringComparison.OrdinalIgnoreCase); }
        /// <summary>
        /// Older saves keep one reward in item/itemAmount. It counts only with a name and a positive amount.
        /// </summary>
        static bool HasLegacy(Quest q) { return !string.IsNullOrWhiteSpace(q.item) && q.itemAmount > 0; }
        /// <summary>
        /// Everything Claim gives: the gold as Coins first, then every item, or only the chosen one
        /// when the items are optional. A missing or out-of-range choice throws, so nothing is given.
        /// </summary>
        public static List<RewardItem> Resolve(Quest q, int choice)
        {
            var result = new List<RewardItem>();
            long gold = Gold(q);
            if (gold > 0) result.Add(new RewardItem { prefab = "Coins", amount = (int)Math.Min(int.MaxValue, gold) });
            List<RewardItem> items = Items(q);
            if (!NeedsChoice(q)) result.AddRange(items.Where(i => i != null));
            else if (choice < 0 || choice >= items.Count || items[choice] == null) throw new InvalidOperationException("Choose one item reward first.");
            else result.Add(items[choice]);
            return result;
        }
        /// <summary>
        /// The item rewards, null rows included so indexes match the stored list. A legacy item that
        /// is not Coins follows them.
        /// </summary>
        public static List<RewardItem> Items(Quest q)
        {
            var items = new List<RewardItem>(q.rewardItems ?? new List<RewardItem>());
            if (HasLegacy(q) && !IsGold(q.item)) items.Add(new RewardItem { prefab = q.item, amount = q.itemAmount });
            return items;
        }
        /// <summary>
        /// The gold field plus a legacy Coins reward, summed in long so it cannot wrap.
        /// </summary>
        public static long Gold(Quest q) { return (long)q.gold + (HasLegacy(q) && IsGold(q.item) ? q.itemAmount : 0); }
        public static bool NeedsChoice(Quest q) { return q.optionalRewards && Items(q).Count > 0; }
        /// <summary>
        /// Moves the legacy reward into the gold field or the item list, so Items and Gold are
        /// unchanged, then clears it.
        /// </summary>
        public static void NormalizeDraft(Quest q)
        {
            if (q.rewardItems == null) q.rewardItems = new List<RewardItem>();
            if (HasLegacy(q))
            {
                if (IsGold(q.item)) q.gold = (int)Math.Min(int.MaxValue, Gold(q));
                else q.rewardItems.Add(new RewardItem { prefab = q.item, amount = q.itemAmount });
            }
            q.item = ""; q.itemAmount = 0;
        }
        public static string Validate(Quest q)
        {
            long gold = Gold(q);
            if (gold < 0 || gold > 10000) return "Gold must be 0–10000.";
            List<RewardItem> items = Items(q);
            if (items.Count > 24) return "At most 24 reward items.";
            if (items.Any(i => i == null || string.IsNullOrWhiteSpace(i.prefab) || i.amount < 1 || i.amount > 10000))
                return "Choose an item and an amount of 1–10000 for each reward item.";
            if (items.Any(i => IsGold(i.prefab))) return "Coins cannot be an item reward. Use the gold field.";
            return null;
        }
    }
    public static class QuestIdentity
    {
        /// <summary>
        /// Numbers each quest that has none, in list order. The counter is first raised past every
        /// number in use, so a stale counter never hands out a taken number.
        /// </summary>
        public static bool AssignMissing(WorldData w)
        {
            long before = w.nextQuestNumber;
            w.nextQuestNumber = Math.Max(Math.Max(1, w.nextQuestNumber), w.quests.Select(q => q.number + 1).DefaultIfEmpty(1).Max());
            bool changed = w.nextQuestNumber != before;
            foreach (Quest q in w.quests.Where(q => q.number <= 0)) { q.number = w.nextQuestNumber++; changed = true; }
            return changed;
        }
        /// <summary>
        /// A quest keeps its number for good. A new or duplicated one takes the next.
        /// </summary>
        public static void AssignForSave(WorldData w, Quest q)
        {
            if (q.number > 0) return;
            AssignMissing(w);
            q.number = w.nextQuestNumber++;
        }
        public static string Caption(Quest q) { return q.number > 0 ? q.name + " [" + Code(q) + "]" : q.name; }
        public static string Code(Quest q) { return "Q-" + q.number.ToString("D4", CultureInfo.InvariantCulture); }
        /// <summary>
        /// Substring match on the name or the code, ignoring case. An empty filter matches every quest.
        /// </summary>
        public static bool Matches(Quest q, string filter)
        {
            string f = filter ?? "";
            return (q.name ?? "").IndexOf(f, StringComparison.OrdinalIgnoreCase) >= 0 || Code(q).IndexOf(f, StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
    public static class TalkTurnInRules
    {
        /// <summary>
        /// The NPC when every Talk objective names the same one. No Talk objective, an unset target
        /// or two NPCs give null.
        /// </summary>
        public static string Destination(Quest q)
        {
            List<string> targets = q.objectives.Where(o => o.type == "Talk").Select(o => o.target).Distinct().ToList();
            return targets.Count == 1 && !string.IsNullOrEmpty(targets[0]) ? targets[0] : null;
        }
        /// <summary>
        /// The turn-in moves only to an NPC that exists in the world.
        /// </summary>
        public static void Normalize(WorldData w, Quest q)
        {
            string npc = Destination(q);
            if (npc != null && w.npcs.Any(n => n.id == npc)) q.turnIn = npc;
        }
        static bool Migrate(WorldData w, IEnumerable<Quest> quests)
        {
            bool changed = false;
            foreach (Quest q in quests) { string before = q.turnIn; Normalize(w, q); changed |= q.turnIn != before; }
            return changed;
        }
        public static bool MigrateWorld(WorldData w) { return Migrate(w, w.quests); }
        public static bool MigratePlayer(WorldData w, PlayerData p) { return Migrate(w, p.progress.Where(r => r.active && r.snapshot != null).Select(r => r.snapshot)); }
    }
    public static class QuestHelperRules
    {
        /// <summary>
        /// Only active quests with a Talk objective pin anything: each unfinished Talk objective's
        /// NPC, or the turn-in NPC once the quest is ready.
        /// </summary>
        public static HashSet<string> Targets(PlayerData p, Func<Progress, bool> ready)
        {
            var wanted = new HashSet<string>(StringComparer.Ordinal);
            foreach (Progress r in p.progress.Where(x => x.active && x.snapshot != null && x.snapshot.objectives.Any(o => o.type == "Talk")))
            {
                if (ready(r)) { wanted.Add(r.snapshot.turnIn); continue; }
                List<Objective> os = r.snapshot.objectives;
                for (int i = 0; i < os.Count; i++) if (os[i].type == "Talk" && r.counts.ElementAtOrDefault(i) < os[i].amount) wanted.Add(os[i].target);
            }
            return wanted;
        }
    }
    public class QuestNoticeRules
    {
        public sealed class Advance { public string Quest; public int Index; public string Name; public Objective Objective; public int Count; }
        /// <summary>
        /// The last seen count per quest, by objective index. Null marks a count that could not be read.
        /// </summary>
        readonly Dictionary<string, int?[]> seen = new Dictionary<string, int?[]>(StringComparer.Ordinal);
        public void Clear() { seen.Clear(); }
        public void Forget(string quest) { seen.Remove(quest); }
        /// <summary>
        /// Runs at once, not lazily, because a baseline call never reads the result. Kills and talks
        /// count from the progress, collect and deliver from the items held, capped at the amount.
        /// A quest seen for the first time only records its baseline; an unreadable count keeps the
        /// earlier one.
        /// </summary>
        public IEnumerable<Advance> Observe(PlayerData p, Func<string, int?> itemCount, string onlyQuest)
        {
            var found = new List<Advance>();
            foreach (Progress r in p.progress.Where(x => x.active && x.snapshot != null && (onlyQuest == null || x.quest == onlyQuest)))
            {
                List<Objective> os = r.snapshot.objectives;
                int?[] last;
                if (!seen.TryGetValue(r.quest, out last) || onlyQuest != null) last = null;
                var now = new int?[os.Count];
                for (int i = 0; i < os.Count; i++)
                {
                    Objective o = os[i];
                    now[i] = o.type == "Collect" || o.type == "Deliver" ? (itemCount(o.target) is int c ? Math.Min(o.amount, c) : (int?)null) : (i < r.counts.Count ? r.counts[i] : (int?)null);
                    int? before = last != null && i < last.Length ? last[i] : null;
                    if (now[i] == null) now[i] = before;
                    else if (before != null && now[i] > before) found.Add(new Advance { Quest = r.quest, Index = i, Name = r.snapshot.name, Objective = o, Count = now[i].Value });
                }
                seen[r.quest] = now;
            }
            return found;
        }
        /// <summary>
        /// A Talk target is an NPC id, so it is left out of the line.
        /// </summary>
        public static string Format(Advance a)
        {
            return a.Name + ": " + a.Objective.type + (a.Objective.type == "Talk" ? "" : " " + a.Objective.target) + " " + a.Count + " / " + a.Objective.amount;
        }
    }
}

/*
 * Holds the serializable world and player save models and the quest rules that work on them. Rules
 * changes WorldData by saving NPCs, deleting an NPC along with every quest that depends on it, and
 * validating quests. It changes PlayerData through XP and levels, quest acceptance, objective
 * events and readiness. An accepted quest is stored as a JSON clone in its Progress record, so
 * later world edits don't change it. Retired ID lists let CancelRetiredProgress deactivate
 * progress whose quest or NPC was deleted. JsonCodec provides shared settings and deep cloning,
 * and Disk stores the models as JSON files with a backup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;
namespace QuestForge
{
    [Serializable] public class Npc
    {
        public string id = "";
        public string name = "Gunnar";
        public string model = "Haldor";
        public string dialogue = "Welcome, traveler!";
        public bool animate = true;
        public bool facePlayer = true;
        public string greetingSound = "";
        public bool merchantEnabled;
        public List<MerchantOffer> merchantOffers = new List<MerchantOffer>();
        public int vikingSize = 100;
        public int vikingRadius = 6;
        public int vikingGender = 0;
        public string vikingHair = "";
        public string vikingBeard = "";
        public string vikingSkin = "Default";
        public string vikingHairColor = "Default";
        public string vikingHelmet = "";
        public string vikingChest = "ArmorRagsChest";
        public string vikingLegs = "ArmorRagsLegs";
        public string vikingCape = "";
        public string vikingWeapon = "";
        public string vikingShield = "";
        public string vikingBehaviour = "Idle";
        /// <summary>
        /// Vector3 is not serialized directly. PositionJson writes it under the "position" key as
        /// plain x, y and z values.
        /// </summary>
        [JsonIgnore] public Vector3 position;
        public float yaw;
        [JsonProperty("position")]
        public PositionDto PositionJson { get => new PositionDto { x = position.x, y = position.y, z = position.z }; set { if (value != null) position = new Vector3 { x = value.x, y = value.y, z = value.z }; } }
    }
    public class PositionDto { public float x, y, z; }
    [Serializable] public class Objective
    {
        public string type = "Kill";
        public string target = "Boar";
        public int amount = 5;
        public bool consume = true;
    }
    [Serializable] public class Quest
    {
        public long number;
        public string id = "";
        public string name = "The Boar Hunt";
        public string description = "Hunt the boars.";
        public string giver = "";
        public string turnIn = "";
        /// <summary>
        /// IDs of quests the player must have completed at least once before Available allows this
        /// quest.
        /// </summary>
        public List<string> requires = new List<string>();
        public List<Objective> objectives = new List<Objective> { new Objective() };
        public int minLevel = 1;
        public int xp = 150;
        public int points;
        public int skillLevels;
        public string item = "";
        public int itemAmount;
        public string skill = "";
        public int gold;
        public List<RewardItem> rewardItems = new List<RewardItem>();
        public bool optionalRewards;
        public bool enabled = true;
        public bool repeat;
    }
    [Serializable] public class XpRule
    {
        public string prefab = "Boar";
        public int xp = 10;
    }
    [Serializable] public class WorldData
    {
        public int schema = 1;
        public int baseXp = 100;
        public int maxLevel = 100;
        public int pointsPerLevel = 3;
        public int defaultXp = 10;
        public float growth = 1.15f;
        public long nextQuestNumber = 1;
        public List<string> retiredNpcIds = new List<string>();
        public List<string> retiredQuestIds = new List<string>();
        public List<Npc> npcs = new List<Npc>();
        public List<Quest> quests = new List<Quest>();
        public List<XpRule> rules = new List<XpRule>
        { new XpRule { prefab = "Boar", xp = 10 }, new XpRule { prefab = "Troll", xp = 100 }, new XpRule { prefab = "Eikthyr", xp = 500 } };
    }
    [Serializable] public class Progress
    {
        public string quest = "";
        public bool active;
        /// <summary>
        /// The quest as it stood when accepted. Event and Ready read this copy, not the world
        /// quest.
        /// </summary>
        public Quest snapshot;
        public int completions;
        /// <summary>
        /// Parallel by index to snapshot.objectives.
        /// </summary>
        public List<int> counts = new List<int>();
    }
    [Serializable] public class PlayerData
    {
        public int schema = 1;
        public int level = 1;
        public long xp;
        /// <summary>
        /// xp is progress within the current level, while totalXp keeps growing even at the maximum
        /// level.
        /// </summary>
        public long totalXp;
        public int points;
        public List<Progress> progress = new List<Progress>();
    }
    public static class Rules
    {
        /// <summary>
        /// Stores a clone, so later edits to the draft do not reach the world. Creating assigns a
        /// new 32-hex-digit GUID and regenerates it on collision. Updating replaces the entry with
        /// the same ID.
        /// </summary>
        public static Npc SaveNpc(WorldData w, Npc draft, bool create)
        {
            if (draft == null) throw new ArgumentNullException("draft");
            Npc saved = JsonCodec.Clone(draft);
            if (create)
            {
                if (!string.IsNullOrEmpty(saved.id)) throw new InvalidOperationException("New NPC draft already has an ID.");
                do { saved.id = Guid.NewGuid().ToString("N"); } while (w.npcs.Any(n => n.id == saved.id));
                w.npcs.Add(saved);
            }
            else
            {
                if (string.IsNullOrEmpty(saved.id)) throw new InvalidOperationException("Missing NPC ID.");
                int found = w.npcs.FindIndex(n => n.id == saved.id);
                if (found < 0) throw new InvalidOperationException("NPC no longer exists.");
                w.npcs[found] = saved;
            }
            return saved;
        }

        /// <summary>
        /// A null or empty npcId yields no quests instead of matching quests whose giver is empty.
        /// </summary>
        public static IEnumerable<Quest> QuestsFor(WorldData w, string npcId) { return !string.IsNullOrEmpty(npcId) ? w.quests.Where(q => q.giver == npcId) : Enumerable.Empty<Quest>(); }

        public static bool ReferencesNpc(Quest q, string id)
        {
            // An NPC is referenced as giver, as turn-in, or as the target of a Talk objective.
            return q != null && (q.giver == id || q.turnIn == id || q.objectives.Any(o => o.type == "Talk" && o.target == id));
        }

        /// <summary>
        /// Starts from quests that reference the NPC. It then keeps adding any quest whose
        /// prerequisites include an affected quest until a full pass adds nothing. For example, if
        /// NPC gives A, B requires A and C requires B, the result is {A, B, C}.
        /// </summary>
        public static HashSet<string> NpcDeletionQuests(WorldData w, string id)
        {
            var affected = new HashSet<string>(w.quests.Where(q => ReferencesNpc(q, id)).Select(q => q.id), StringComparer.Ordinal);
            bool changed;
            do
            {
                changed = false;
                foreach (Quest q in w.quests)
                    if (q.requires.Any(affected.Contains) && affected.Add(q.id)) changed = true;
            } while (changed);
            return affected;
        }

        public static WorldData WithoutNpc(WorldData w, string id, IEnumerable<string> reviewedQuestIds)
        {
            if (string.IsNullOrEmpty(id) || !w.npcs.Any(n => n.id == id)) throw new InvalidOperationException("NPC no longer exists.");
            HashSet<string> affected = NpcDeletionQuests(w, id);
            // The caller passes the set it showed for confirmation. If the dependencies changed
            // since then, deletion is refused.
            if (!affected.SetEquals(reviewedQuestIds)) throw new InvalidOperationException("Quest dependencies changed. Review deletion again.");
            // Works on a clone and returns it, so w itself is never modified.
            WorldData updated = JsonCodec.Clone(w);
            updated.npcs.RemoveAll(n => n.id == id);
            updated.quests.RemoveAll(q => affected.Contains(q.id));
            // Each ID is recorded once so that CancelRetiredProgress can later deactivate player
            // records that still point at it.
            if (!updated.retiredNpcIds.Contains(id)) updated.retiredNpcIds.Add(id);
            foreach (string questId in affected) if (!updated.retiredQuestIds.Contains(questId)) updated.retiredQuestIds.Add(questId);
            return updated;
        }

        /// <summary>Deactivates active progress that refers to retired quests or NPCs.</summary>
        /// <returns>Number of active quests cancelled.</returns>
        public static int CancelRetiredProgress(WorldData w, PlayerData p)
        {
            var retiredNpcs = new HashSet<string>(w.retiredNpcIds, StringComparer.Ordinal);
            var retiredQuests = new HashSet<string>(w.retiredQuestIds, StringComparer.Ordinal);
            int cancelled = 0;
            // Only active records are checked. Apart from the record's own quest ID, the checks
            // read the accepted snapshot, so a null snapshot is judged by that ID alone.
            foreach (Progress record in p.progress.Where(r => r.active))
            {
                Quest q = record.snapshot;
                bool directlyRemoved = retiredQuests.Contains(record.quest) || (q != null && (retiredQuests.Contains(q.id) ||
                    retiredNpcs.Contains(q.giver) || retiredNpcs.Contains(q.turnIn)));
                bool referencesRemovedNpc = q != null && q.objectives.Any(o => o.type == "Talk" && retiredNpcs.Contains(o.target));
                bool missingPrerequisite = q != null && q.requires.Any(retiredQuests.Contains);
                if (!directlyRemoved && !referencesRemovedNpc && !missingPrerequisite) continue;
                record.active = false;
                cancelled++;
            }
            return cancelled;
        }
        /// <summary>
        /// Computes baseXp times growth to the power (level - 1), rounded and clamped to between 1
        /// and one billion. With the defaults, level 1 needs 100, level 2 needs 115, and level 3
        /// needs round(132.25) = 132.
        /// </summary>
        public static int Need(WorldData w, int level) { return (int)Math.Min(1000000000.0, Math.Max(1, Math.Round(w.baseXp * Math.Pow(w.growth, Math.Max(0, level - 1))))); }
        public static void Grant(WorldData w, PlayerData p, int amount)
        {
            if (amount <= 0) return;
            // totalXp saturates at long.MaxValue instead of overflowing.
            p.totalXp = Math.Min(long.MaxValue - amount, p.totalXp) + amount;
            if (p.level >= w.maxLevel) return;
            p.xp += amount;
            // One grant can raise several levels, with Need recomputed each step. From level 1
            // with 0 XP, a grant of 250 reaches level 2 with 150, then level 3 with 35.
            while (p.level < w.maxLevel && p.xp >= Need(w, p.level))
            { p.xp -= Need(w, p.level); p.level++; p.points = (int)Math.Min(int.MaxValue, (long)p.points + w.pointsPerLevel); }
            // Leftover XP is discarded once the maximum level is reached.
            if (p.level >= w.maxLevel) p.xp = 0;
        }
        public static Progress Find(PlayerData p, string id) { return p.progress.FirstOrDefault(x => x.quest == id); }
        public static bool Available(WorldData w, PlayerData p, Quest q)
        {
            // Every prerequisite needs at least one completion. A quest already active is
            // unavailable, and a non-repeatable quest is unavailable after its first completion.
            return q.enabled && p.level >= q.minLevel && q.requires.All(id => (Find(p, id)?.completions ?? 0) > 0) &&
                   !(Find(p, q.id)?.active ?? false) && (q.repeat || (Find(p, q.id)?.completions ?? 0) == 0);
        }
        public static void Accept(PlayerData p, Quest q)
        {
            Progress r = Find(p, q.id);
            // Reusing an existing record keeps its completions count for repeatable quests.
            if (r == null) { r = new Progress { quest = q.id }; p.progress.Add(r); }
            r.active = true;
            r.snapshot = JsonCodec.Clone(q);
            // Resets counts to one zero per objective, which keeps them aligned with the new
            // snapshot.
            r.counts = q.objectives.Select(x => 0).ToList();
        }
        public static void Event(PlayerData p, string type, string target)
        {
            foreach (Progress r in p.progress.Where(x => x.active && x.snapshot != null))
                for (int i = 0; i < r.snapshot.objectives.Count; i++)
                {
                    Objective o = r.snapshot.objectives[i];
                    // Each event advances every matching objective in every active quest by one,
                    // never past its amount.
                    if (o.type == type && o.target == target && r.counts[i] < o.amount) r.counts[i]++;
                }
        }

        /// <summary>Quantities have one meaning for every item objective: required count and consumed count.</summary>
        public sealed class ItemRequirement
        {
            public string key;
            public string prefab;
            public int required;
            public int consume;
        }

        /// <summary>
        /// Groups Collect and Deliver objectives by keyFor(target) and sums amounts that share a
        /// key. Only objectives with consume set add to the consumed count. For example, Collect 5
        /// consumed plus Deliver 3 unconsumed of the same item gives required 8 and consume 5.
        /// </summary>
        public static List<ItemRequirement> ItemRequirements(Quest q, Func<string, string> keyFor)
        {
            return q.objectives.Where(o => o.type == "Collect" || o.type == "Deliver")
                .GroupBy(o => keyFor(o.target))
                .Select(g => new ItemRequirement
                {
                    key = g.Key,
                    prefab = g.First().target,
                    required = g.Sum(o => o.amount),
                    consume = g.Where(o => o.consume).Sum(o => o.amount)
                }).ToList();
        }

        public static bool ItemsReady(Quest q, Func<string, string> keyFor, Func<string, int> count)
        {
            // Counts by the first target in each group, since that is the prefab stored for the
            // group.
            return ItemRequirements(q, keyFor).All(x => count(x.prefab) >= x.required);
        }
        /// <summary>
        /// Ready takes precedence over available, so a quest that is both shows "?".
        /// </summary>
        public static string Marker(bool available, bool active, bool ready) { return ready ? "?" : (available ? "!" : (active ? "?" : "")); }
        /// <summary>
        /// A counts list whose length differs from the objective list counts as not ready, instead
        /// of being indexed out of range.
        /// </summary>
        public static bool Ready(Progress r) { return r != null && r.active && r.snapshot != null && r.counts.Count == r.snapshot.objectives.Count && r.snapshot.objectives.Select((o, i) => r.counts[i] >= o.amount).All(x => x); }
        public static string Validate(WorldData w, Quest q)
        {
            if (string.IsNullOrWhiteSpace(q.name) || !w.npcs.Any(n => n.id == q.giver) || !w.npcs.Any(n => n.id == q.turnIn)) return "Choose a name, giver and turn-in NPC.";
            // A Talk objective must name an existing NPC and require exactly 1.
            if (q.objectives.Count == 0 || q.objectives.Any(o => o.amount < 1 || string.IsNullOrWhiteSpace(o.target) || !new[] { "Kill", "Talk", "Collect", "Deliver" }.Contains(o.type) || (o.type == "Talk" && (!w.npcs.Any(n => n.id == o.target) || o.amount != 1)))) return "Invalid objective.";
            if (q.minLevel < 1 || q.minLevel > w.maxLevel || q.xp < 0 || q.points < 0 || q.itemAmount < 0 || q.skillLevels < 0 || q.skillLevels > 100) return "Invalid rewards or level.";
            string reward = RewardRules.Validate(q);
            if (reward != null) return reward;
            // A prerequisite must already exist in the world and may not be the quest itself.
            if (q.requires.Any(x => x == q.id || !w.quests.Any(a => a.id == x))) return "Invalid prerequisite.";
            // The edited quest replaces its stored version so the cycle check sees the unsaved
            // prerequisites. ToDictionary throws if two of the other quests share an ID.
            var map = w.quests.Where(x => x.id != q.id).Concat(new[] { q }).ToDictionary(x => x.id);
            var path = new HashSet<string>(); var done = new HashSet<string>();
            Func<string, bool> visit = null;
            // Depth-first search: path holds the IDs on the current chain, and meeting one again
            // means a cycle. done records IDs already proven acyclic, and an unknown ID fails the
            // check.
            visit = id => { if (path.Contains(id)) return false; if (done.Contains(id)) return true; if (!map.ContainsKey(id)) return false;
                path.Add(id); foreach (string r in map[id].requires) if (!visit(r)) return false; path.Remove(id); done.Add(id); return true; };
            return visit(q.id) ? null : "Quest chain contains a cycle or missing prerequisite.";
        }
    }
    internal static class JsonCodec
    {
        /// <summary>
        /// Replace makes deserialization overwrite default-filled lists, such as the default
        /// objective and XP rules, instead of appending to them. Type names are neither written nor
        /// read.
        /// </summary>
        internal static readonly JsonSerializerSettings Settings = new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace, TypeNameHandling = TypeNameHandling.None };
        /// <summary>
        /// The round trip copies only serialized members, so position survives through
        /// PositionJson.
        /// </summary>
        public static T Clone<T>(T value) { return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(value, Settings), Settings); }
    }
    public static class Disk
    {
        public static T Load<T>(string file) where T : new()
        {
            if (!System.IO.File.Exists(file))
            {
                // A missing save next to an existing backup throws instead of quietly returning
                // defaults that a later save would write over.
                if (System.IO.File.Exists(file + ".bak")) throw new System.IO.IOException("Save missing but backup exists: " + file);
                return new T();
            }
            T value = JsonConvert.DeserializeObject<T>(System.IO.File.ReadAllText(file), JsonCodec.Settings);
            // A file containing JSON null deserializes to null and is treated as invalid.
            if (value == null) throw new System.IO.IOException("Invalid save: " + file);
            return value;
        }
        public static void Save<T>(string file, T value)
        {
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file));
            string tmp = file + ".tmp";
            // Writes to a temporary file first so a failure while writing leaves the existing save
            // untouched. The previous version is then kept as .bak, and the first save just moves
            // the temporary file into place.
            System.IO.File.WriteAllText(tmp, JsonConvert.SerializeObject(value, Newtonsoft.Json.Formatting.Indented, JsonCodec.Settings));
            if (System.IO.File.Exists(file)) System.IO.File.Replace(tmp, file, file + ".bak");
            else System.IO.File.Move(tmp, file);
        }
    }
}

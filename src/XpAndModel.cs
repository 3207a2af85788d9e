/*
 * Assigns creature and prefab names to browse categories by lowercase substring keywords, and
 * filters them by category, search text and a greeting flag. It also proposes trophy item names
 * for a model. CustomGreetingRules puts a fixed set of custom greeting names, with display labels
 * and their own category, in front of those browse rules. EnemyXpRules merges a name catalog with
 * the prefabs of existing XP rules, then filters and sorts them through BrowseRules.Matches. It
 * also applies text XP edits to a rule list, checking every edit before building the new list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace QuestForge
{
	static class BrowseRules {
		public static readonly string[] Categories = {
			"All","Meadows","Black Forest","Swamp","Mountains","Plains","Mistlands","Ocean","Deep North","Ashlands",
			"Traders / NPC","Human / Viking","Boss / Special","Other / Modded"
		};
		/// <summary>
		/// Order decides ties: the first group with any matching key wins. "GoblinKing" hits the
		/// boss key "goblinking" before the Plains key "goblin", and "blobfrost" lands in Deep
		/// North before the Swamp key "blob" is tried.
		/// </summary>
		static readonly (string name,string[] keys) [] Groups={
			("Boss / Special",new[]{"eikthyr","gdking","gd_king","theelder","bonemass","dragonqueen","moder","goblinking","yagluth","seekerqueen","thequeen","fader","fimbulbringer","kall","boss","brenna","geirrhafa","zill","thungr","frav"}),
			("Traders / NPC",new[]{"haldor","hildir","bogwitch","bog_witch","trader","hugin","munin","dvergrtrader"}),
			("Deep North",new[]{"deepnorth","deep_north","deep north","gammeltroll","barka","elaking","eyeless","fallenwarrior","fallen_warrior","hexen","krigen","writhan","frysling","pulp","moose","seal","blobfrost","blob_frost","frostblob","frost_blob","icegiant","frostgiant","frostwolf","north","nord"}),
			("Ashlands",new[]{"ashlands","charred","bloblava","blob_lava","lavablob","lordreto","ashcrow","asksvin","morgen","bonemaw","fallenvalkyrie","valkyrie","volture","surtling_ash","lava","charredarcher","charredmelee"}),
			("Mistlands",new[]{"mistlands","seeker","gjall","tick","dverger","dvergr","hare","jotunpuff","magecap"}),
			("Plains",new[]{"plains","goblin","fuling","deathsquito","lox","growth","tarblob","vile"}),
			("Swamp",new[]{"swamp","kvastur","draugr","abomination","blob","oozer","leech","wraith","surtling"}),
			("Mountains",new[]{"mountain","fenring","cultist","ulv","hatchling","drake","wolf","stonegolem","bat"}),
			("Black Forest",new[]{"blackforest","black_forest","darkforest","dark_forest","greydwarf","greydwarfbrute","greydwarfshaman","troll","bjorn","bear","skeleton","ghost","rancidremains"}),
			("Ocean",new[]{"ocean","serpent","leviathan","fish"}),
			("Meadows",new[]{"meadows","boar","deer","neck","greyling","chicken","hen","bird","gull","crow"})
		};
		/// <summary>
		/// Null is treated as empty, and empty contains no key, so it falls through to "Other /
		/// Modded". The exact player label is checked before any keyword group.
		/// </summary>
		public static string Category(string name){
			string lower=(name??"").ToLowerInvariant();
			if(lower=="viking (player)")return "Human / Viking";
			foreach(var group in Groups)if(group.keys.Any(k=>lower.Contains(k)))return group.name;
			return "Other / Modded";
		}
		/// <summary>
		/// A name counts as a greeting if it contains any listed word anywhere, so "Haldor_wave"
		/// qualifies.
		/// </summary>
		public static bool Greeting(string name){string lower=(name??"").ToLowerInvariant();return new[]{"greet","hello","talk","welcome","laugh","bye","yea","wave","farewell"}.Any(k=>lower.Contains(k));}
		/// <summary>
		/// "All" skips the category test. A null or empty query matches every name, because IndexOf
		/// of an empty string returns 0.
		/// </summary>
		public static bool Matches(string name,string category,string query,bool greetingsOnly){
			if(category!="All" && Category(name)!=category)return false;
			if(greetingsOnly && !Greeting(name))return false;
			return (name??"").IndexOf(query??"",StringComparison.OrdinalIgnoreCase)>=0;
		}
		/// <summary>
		/// Lazily yields up to two names: an exact mapping for a few known models, matched
		/// case-insensitively, then "Trophy" plus the model exactly as given. "gd_king" yields
		/// "TrophyTheElder" and then "Trophygd_king". Null or empty yields nothing.
		/// </summary>
		public static System.Collections.Generic.IEnumerable<string> TrophyCandidates(string model) {
			string n=model??"";
			string exact=null;
			switch(n.ToLowerInvariant()) {
				case "greydwarf_elite":exact="TrophyGreydwarfBrute";break;
				case "greydwarf_shaman":exact="TrophyGreydwarfShaman";break;
				case "skeleton_poison":exact="TrophySkeletonPoison";break;
				case "hatchling":exact="TrophyHatchling";break;
				case "dragon":exact="TrophyDragonQueen";break;
				case "gd_king":exact="TrophyTheElder";break;
				case "draugr_elite":exact="TrophyDraugrElite";break;
				case "seekerbrute":exact="TrophySeekerBrute";break;
				case "blobfrost":exact="TrophyBlob_Frost";break;
				case "bloblava":exact="TrophyBlob_Lava";break;
				case "bjorn_sleeping":exact="TrophyBjorn";break;
			}
			if(exact!=null)yield return exact;
			if(n.Length>0)yield return "Trophy"+n;
		}
	}

	static class CustomGreetingRules {
		public const string Category="Custom Greetings";
		/// <summary>
		/// Keys use ordinal comparison, so lookups are case-sensitive.
		/// </summary>
		static readonly Dictionary<string,string> Labels=new Dictionary<string,string>(StringComparer.Ordinal){{ "custom_greeting_bandit","Bandit" },{ "custom_greeting_british_male","What can I do for you? (British male)" },{ "custom_greeting_wizard","Wizard greeting" },{ "custom_greeting_npc","NPC greeting" },{ "custom_greeting_wow_demon_hunter_night_elf_female","WoW - Demon Hunter Night Elf (Female) 04" },{ "custom_greeting_wow_demon_hunter_night_elf_male","WoW - Demon Hunter Night Elf (Male) 02" },{ "custom_greeting_wow_draenei_male","WoW - Draenei (Male) 01" },{ "custom_greeting_wow_dwarf_female","WoW - Dwarf (Female) 02" },{ "custom_greeting_wow_dwarf_male","WoW - Dwarf (Male) 03" },{ "custom_greeting_wow_gnome_female","WoW - Gnome (Female) 02" },{ "custom_greeting_wow_human_male","WoW - Human (Male) 01" },{ "custom_greeting_wow_night_elf_female","WoW - Night Elf (Female) 03" },{ "custom_greeting_wow_gilnean_female","WoW - Gilnean (Female) 02" },{ "custom_greeting_wow_worgen_female","WoW - Worgen (Female) 01" },{ "custom_greeting_wow_worgen_male","WoW - Worgen (Male) 02" }};
		public static IEnumerable<string> Names{get{return Labels.Keys;}}
		public static bool IsCustom(string name){return name!=null&&Labels.ContainsKey(name);}
		public static string Display(string name){return IsCustom(name)?Labels[name]:name??"";}
		/// <summary>
		/// A non-custom name never matches in the Custom Greetings category and otherwise follows
		/// BrowseRules. A custom name appears only under "All" or Custom Greetings, and the query
		/// is tested against both its label and its raw name.
		/// </summary>
		public static bool Matches(string name,string category,string query,bool greetingsOnly){if(!IsCustom(name))return category!=Category&&BrowseRules.Matches(name,category,query,greetingsOnly);if(category!="All"&&category!=Category)return false;return Display(name).IndexOf(query??"",StringComparison.OrdinalIgnoreCase)>=0||name.IndexOf(query??"",StringComparison.OrdinalIgnoreCase)>=0;}
	}

    static class EnemyXpRules {
        internal static string[] Filter(IEnumerable<string> catalog,IEnumerable<XpRule> rules,string category,string search,bool customOnly){
            var custom=new HashSet<string>(rules.Select(r=>r.prefab),StringComparer.Ordinal);
            // Blank names are dropped and exact duplicates are merged. The greeting flag is always
            // false here. Sorting is case-insensitive, with an ordinal tiebreak so "Boar" and
            // "boar" keep a fixed order.
            return catalog.Concat(custom).Where(n=>!string.IsNullOrWhiteSpace(n)).Distinct(StringComparer.Ordinal)
               .Where(n=>(!customOnly||custom.Contains(n))&&BrowseRules.Matches(n,category,search,false))
               .OrderBy(n=>n,StringComparer.OrdinalIgnoreCase).ThenBy(n=>n,StringComparer.Ordinal).ToArray();
        }
        /// <summary>
        /// Parsing uses the invariant culture and integer style only, so "1,000" and "-5" are
        /// rejected, and so are values above one billion.
        /// </summary>
        internal static bool TryValue(string value,out int xp){
            return int.TryParse(value,NumberStyles.Integer,CultureInfo.InvariantCulture,out xp)&&xp>=0&&xp<=1000000000;
        }
        /// <summary>
        /// A null edit value removes the rule for that prefab. All edits are validated first, so
        /// one bad value throws before anything is built. For existing {Boar:10, Deer:5} and edits
        /// {Boar:"20", Deer:null}, the result is [Boar:20].
        /// </summary>
        internal static List<XpRule> Apply(IEnumerable<XpRule> existing,IReadOnlyDictionary<string,string> edits){
            foreach(var edit in edits)if(string.IsNullOrWhiteSpace(edit.Key)||(edit.Value!=null&&!TryValue(edit.Value,out _)))throw new ArgumentException("Invalid XP for "+edit.Key+". Enter 0–1000000000.");
            // Every edited prefab is dropped here, so a changed value replaces the old rule rather
            // than adding a duplicate.
            var rules=existing.Where(r=>!edits.ContainsKey(r.prefab)).ToList();
            // This parse always succeeds, because the first loop already checked every non-null
            // value.
            foreach(var edit in edits)if(edit.Value!=null){TryValue(edit.Value,out int value);rules.Add(new XpRule{prefab=edit.Key,xp=value});}
            return rules;
        }
    }
}

using System;
using System.Collections.Generic;

namespace QuestForge
{
    [Serializable] public class RewardItem
    {
        public string prefab = "";
        public int amount = 1;
    }
    public static class RewardRules
    {
        public static bool IsGold(string prefab) => throw new NotImplementedException("issue 4");
        public static List<RewardItem> Resolve(Quest q, int choice) => throw new NotImplementedException("issue 4");
        public static List<RewardItem> Items(Quest q) => throw new NotImplementedException("issue 4");
        public static long Gold(Quest q) => throw new NotImplementedException("issue 4");
        public static bool NeedsChoice(Quest q) => throw new NotImplementedException("issue 4");
        public static void NormalizeDraft(Quest q) => throw new NotImplementedException("issue 4");
        public static string Validate(Quest q) => throw new NotImplementedException("issue 4");
    }
    public static class QuestIdentity
    {
        public static bool AssignMissing(WorldData w) => throw new NotImplementedException("issue 4");
        public static void AssignForSave(WorldData w, Quest q) => throw new NotImplementedException("issue 4");
        public static string Caption(Quest q) => throw new NotImplementedException("issue 4");
        public static string Code(Quest q) => throw new NotImplementedException("issue 4");
        public static bool Matches(Quest q, string filter) => throw new NotImplementedException("issue 4");
    }
    public static class TalkTurnInRules
    {
        public static string Destination(Quest q) => throw new NotImplementedException("issue 4");
        public static void Normalize(WorldData w, Quest q) => throw new NotImplementedException("issue 4");
        public static bool MigrateWorld(WorldData w) => throw new NotImplementedException("issue 4");
        public static bool MigratePlayer(WorldData w, PlayerData p) => throw new NotImplementedException("issue 4");
    }
    public static class QuestHelperRules
    {
        public static HashSet<string> Targets(PlayerData p, Func<Progress, bool> ready) => throw new NotImplementedException("issue 4");
    }
    public class QuestNoticeRules
    {
        public sealed class Advance { public string Quest; public int Index; }
        public void Clear() => throw new NotImplementedException("issue 4");
        public void Forget(string quest) => throw new NotImplementedException("issue 4");
        public IEnumerable<Advance> Observe(PlayerData p, Func<string, int?> itemCount, string onlyQuest) => throw new NotImplementedException("issue 4");
        public static string Format(Advance a) => throw new NotImplementedException("issue 4");
    }
}

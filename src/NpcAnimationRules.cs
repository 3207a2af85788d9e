/*
 * Ranks an animation clip name as an idle candidate. A result of -1 rejects the clip, and a higher
 * positive score is a better match.
 */
using System;

namespace QuestForge
{
    internal static class NpcAnimationRules
    {
        internal static int IdleScore(string name, bool looping)
        {
            string text = (name ?? "").ToLowerInvariant();
            foreach (string blocked in new[] { "attack", "walk", "run", "jump", "death", "dead", "die", "hit", "stagger", "sleep", "swim", "fly", "land", "turn", "combat", "alert", "aggro", "transition", "start", "end", "exit", "enter", "equip", "sit", "lie", "move", "spawn", "despawn", "roar", "taunt", "block", "dodge", "eat", "drink", "cast", "throw", "crouch", "sneak", "tpose", "t-pose" })
                if (text.Replace("breath", "").Contains(blocked)) return -1;
            int score = text.Contains("idle") ? 100 : text.Contains("breath") ? 80 : text.Contains("stand") ? 60 : text.Contains("rest") ? 40 : -1;
            if (score < 0) return -1;
            // For example, "Idle_Loop" lowercases to "idle_loop". It scores 100 plus 15, and plus
            // 30 if looping, for 145.
            if (text == "idle" || text == "idle_loop") score += 15;
            return score + (looping ? 30 : 0);
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;

namespace QuestForge
{
	public static class VikingRules {
		static readonly string[] Poses={"Sit","Kneel","Wave","Cheer","Dance"};
		/// <summary>
		/// TickVikingMovement walks Follow player toward the player, Patrol and Guard to and fro,
		/// and any other moving behaviour (Wander) to random points.
		/// </summary>
		static readonly string[] Moving={"Patrol","Guard","Follow player","Wander"};
		public static bool IsViking(Npc n)=>n.model=="Viking (Player)";
		/// <summary>
		/// The editor's 2–12 m, so a hand-edited save never walks further from home.
		/// </summary>
		public static float Radius(int radius)=>Math.Max(2,Math.Min(12,radius));
		public static bool Moves(string behaviour)=>Moving.Contains(behaviour);
		/// <summary>
		/// "Idle" is the plain idle rule. "Walk" and poses need their word in the clip name and
		/// no turning, sneaking or one-off word: a looping "Walk" scores 100 + 15 + 30 = 145.
		/// </summary>
		public static int ClipScore(string clip,bool looping,string wanted){
			if(wanted=="Idle")return NpcAnimationRules.IdleScore(clip,looping);
			string text=(clip??"").ToLowerInvariant(),key=(wanted??"").ToLowerInvariant();
			if(wanted!="Walk"&&!Poses.Contains(wanted)||!text.Contains(key))return -1;
			if(new[]{"attack","hit","death","back","left","right","crouch","sneak","swim","start","end","exit"}.Any(text.Contains))return -1;
			return 100+(text==key?15:0)+(looping?30:0);
		}
		public static IEnumerable<string> Behaviours=>new[]{"Idle"}.Concat(Poses).Concat(Moving);
	}
}

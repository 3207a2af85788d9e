using System;
using System.Collections.Generic;

namespace QuestForge
{
	static class VikingRules {
		public static bool IsViking(Npc n)=>throw new NotImplementedException("issue 6");
		public static float Radius(int radius)=>throw new NotImplementedException("issue 6");
		public static bool Moves(string behaviour)=>throw new NotImplementedException("issue 6");
		public static int ClipScore(string clip,bool looping,string wanted)=>throw new NotImplementedException("issue 6");
		public static IEnumerable<string> Behaviours=>throw new NotImplementedException("issue 6");
	}
}

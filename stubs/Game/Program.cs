// Stand-in game's entry point: `dotnet run --project stubs/Game -- [--data DIR] [--world NAME] [--player NAME] [--host PORT | --join PORT]`,
// then one command a line, typed or piped in.
using System;

namespace GameHost {
static class Program {
  static int Main(string[] args) {
    string data = "gamedata", world = "Meadowvale", player = "Viking", link = null;
    for (int i = 0; i < args.Length; i += 2) {
      string value = i + 1 < args.Length ? args[i + 1] : null;
      if (value != null && args[i] == "--data") data = value; else if (value != null && args[i] == "--world") world = value; else if (value != null && args[i] == "--player") player = value;
      else if (value != null && (args[i] == "--host" || args[i] == "--join")) link = args[i].Substring(2) + " " + value;
      else { Console.Error.WriteLine("Usage: Game [--data DIR] [--world NAME] [--player NAME] [--host PORT | --join PORT]"); return 2; }
    }
    if (link != null) ZNet.s_link = link + " " + player;
    using var game = new GameSession(data, world, player, Console.Out);
    if (link != null) game.KeepRealTime();
    bool piped = Console.IsInputRedirected;
    while (!game.Ended) {
      if (!piped) Console.Write("> ");
      string line = Console.ReadLine(); if (line == null) break;
      if (piped) Console.WriteLine("> " + line);
      game.Run(line);
    }
    return 0;
  }
}
}

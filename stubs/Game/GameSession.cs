// Stand-in game's start: sets BepInEx's paths under the data folder, installs and loads the plug-in
// through the chainloader, makes the world and runs frames between typed commands.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace GameHost {
/// <summary>One running game; Run takes one command line and returns what it printed.</summary>
public sealed class GameSession : IDisposable {
  public const float Frame = 1 / 30f;
  readonly StringBuilder all = new(), now = new();
  readonly TextWriter echo, error = Console.Error;
  readonly WorldMaker world;
  public string DataDir { get; }
  /// <summary>Everything printed since the start, log lines included.</summary>
  public string Output => all.ToString();
  public bool Ended { get; private set; }
  bool realTime;
  Player Me => world.Player;

  public GameSession(string dataDir, string worldName = "Meadowvale", string playerName = "Viking", TextWriter echo = null) {
    this.echo = echo; DataDir = Path.GetFullPath(dataDir);
    Engine.Reset(); GUIManager.BlockInput(false);
    Game.Output = ManualLogSource.Listener = Print; Console.SetError(new Lines(Print));
    // BepInEx's own Paths properties have private setters. This stub lets the host assign them, so
    // the chainloader and every config file work under this data folder instead of the game's
    // install folder.
    Paths.ConfigPath = Path.Combine(DataDir, "BepInEx", "config"); Paths.PluginPath = Path.Combine(DataDir, "BepInEx", "plugins");
    Directory.CreateDirectory(Paths.ConfigPath);
    string here = Path.GetDirectoryName(typeof(GameSession).Assembly.Location);
    if (!File.Exists(Path.Combine(here, "QuestForge.dll"))) throw new FileNotFoundException("QuestForge.dll is not beside Game.dll; build stubs/Game");
    foreach (var f in Directory.GetFiles(here, "QuestForge.*").Concat(Directory.Exists(Path.Combine(here, "sounds")) ? Directory.GetFiles(Path.Combine(here, "sounds")) : new string[0]))
    { string to = Path.Combine(Paths.PluginPath, Path.GetRelativePath(here, f)); Directory.CreateDirectory(Path.GetDirectoryName(to)); File.Copy(f, to, true); }
    Chainloader.Start();
    world = new WorldMaker(DataDir, worldName, playerName);
    Print("World " + worldName + " loaded; " + playerName + " stands at (0, 0).");
    Steps(30);
  }

  /// <summary>A linked start keeps time as the game does: a frame each 1/30 s of real time, between commands too, and `wait` lasts real seconds.</summary>
  public void KeepRealTime() {
    realTime = true; var clock = System.Diagnostics.Stopwatch.StartNew();
    new Thread(() => { for (long frames = 0; !Ended; Thread.Sleep(10)) lock (ZNet.Sync) for (; !Ended && frames < clock.Elapsed.TotalSeconds / Frame; frames++) Engine.Step(Frame); }) { IsBackground = true }.Start();
  }
  void Print(string line) { all.AppendLine(line); now.AppendLine(line); echo?.WriteLine(line); }
  void Steps(int frames) { for (int i = 0; i < frames; i++) Engine.Step(Frame); }
  static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
  static string Name(Component c) => c.gameObject.name.Replace("(Clone)", "");
  static string Norm(string s) => string.Join(" ", (s ?? "").Split((char[])null, StringSplitOptions.RemoveEmptyEntries)).ToLowerInvariant();
  Vector3 Ground(string x, string z) { var p = new Vector3(F(x), 0, F(z)); ZoneSystem.instance.GetGroundHeight(p, out p.y); return p; }

  /// <summary>Holds the network's lock (see ZNet.Sync) while the command runs.</summary>
  public string Run(string command) { lock (ZNet.Sync) return Command(command); }
  string Command(string command) {
    now.Clear();
    if (Ended) { Print("The game has ended"); return now.ToString(); }
    var a = (command ?? "").Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
    string rest = a.Length > 1 ? command.Trim().Substring(a[0].Length).Trim() : "";
    try {
      switch (a.Length == 0 ? "" : a[0].ToLowerInvariant()) {
        case "": break;
        case "screen": Show(); break;
        case "key": Key(rest); break;
        case "click": Click(rest); break;
        case "drag": Drag(string.Join(" ", a[1..^2]), F(a[^2]), F(a[^1])); break;
        case "scroll": Scroll(F(a[1])); break;
        case "look": Look(); break;
        case "type": Type(rest); break;
        case "wait": if (realTime) Monitor.Wait(ZNet.Sync, TimeSpan.FromSeconds(Math.Max(0, F(a[1])))); else Steps((int)Math.Round(F(a[1]) / Frame)); break;
        case "move": Me.transform.position = Ground(a[1], a[2]); GameCamera.instance.Follow(); Engine.Step(Frame); break;
        case "face": { var d = Ground(a[1], a[2]) - Me.transform.position; Me.transform.rotation = Quaternion.Euler(0, MathF.Atan2(d.x, d.z) * Mathf.Rad2Deg, 0); GameCamera.instance.Follow(); Engine.Step(Frame); break; }
        case "spawn": Spawn(a); break;
        case "attack": Attack(a[1], a.Length > 3 && a[2] == "as" ? ZNet.instance.GetPlayerCharacter(a[3]) : Me); break;
        case "give": Give(a[1], a.Length > 2 ? int.Parse(a[2]) : 1); break;
        case "inventory": foreach (var i in Me.m_inventory.m_inventory) Print(i.m_stack + " x " + Localization.instance.Localize(i.m_shared.m_name) + " (" + i.m_dropPrefab?.name + ")"); Print(Me.m_inventory.m_inventory.Count + " / " + Me.m_inventory.m_width * Me.m_inventory.m_height + " slots used"); break;
        case "skills": foreach (var s in Me.m_skills.m_skillData) Print(s.Key + " " + s.Value); if (Me.m_skills.m_skillData.Count == 0) Print("No skills raised"); break;
        case "pins": foreach (var p in Minimap.instance.m_pins) Print(p.m_type + " \"" + p.m_name + "\" at (" + p.m_pos.x + ", " + p.m_pos.z + ")"); if (Minimap.instance.m_pins.Count == 0) Print("No pins"); break;
        // Unity's AudioSource has no Played list; only this stub records each source that plays,
        // which is how this command can list sounds and then empty the list.
        case "sounds": foreach (var s in AudioSource.Played) Print("played " + s.clip + (s.spatialBlend > 0 ? " at " + s.position : " flat")); if (AudioSource.Played.Count == 0) Print("Nothing played"); AudioSource.Played.Clear(); break;
        case "quit": Dispose(); break;
        default: Print("Unknown command: " + a[0] + " (commands: screen, key, click, type, drag, scroll, wait, move, face, spawn, attack, look, give, inventory, skills, pins, sounds, quit)"); break;
      }
    } catch (Exception e) when (e is IndexOutOfRangeException or FormatException or OverflowException) { Print("Bad arguments: " + command); }
    // As the engine does, an exception thrown by what a command triggers (a click handler, say) is logged.
    catch (Exception e) { Print("Exception: " + e); }
    return now.ToString();
  }

  void Key(string name) {
    bool shift = name.StartsWith("Shift+", StringComparison.OrdinalIgnoreCase);
    if (!Enum.TryParse(shift ? name.Substring(6) : name, true, out KeyCode key) || key == KeyCode.None) { Print("Unknown key: " + name); return; }
    if (shift) Engine.Hold(KeyCode.LeftShift, true);
    Engine.Press(key); Engine.Step(Frame); Engine.Hold(KeyCode.LeftShift, false);
  }
  void Spawn(string[] a) {
    if (!world.Has(a[1])) { Print("Unknown prefab: " + a[1]); return; }
    var g = world.Spawn(a[1], Ground(a[2], a[3]));
    if (g.GetComponent<Character>() is Character c) { if (a.Length > 4) c.m_level = int.Parse(a[4]); c.m_tamed = a.Contains("tamed"); }
    g.SetActive(true); Print("Spawned " + a[1] + " at (" + a[2] + ", " + a[3] + ")"); Engine.Step(Frame);
  }
  /// <summary>One 25-damage hit by the player, or a joined player's character, every half second until the nearest such creature dies.</summary>
  void Attack(string prefab, Character by) {
    if (by == null) { Print("No such player has joined"); return; }
    var target = Character.s_characters.Where(c => c != null && c != Me && !c.IsDead() && c.gameObject.activeInHierarchy && Name(c) == prefab)
      .OrderBy(c => Vector3.Distance(c.transform.position, by.transform.position)).FirstOrDefault();
    if (target == null) { Print("No living " + prefab + " here"); return; }
    int hits = 0;
    while (target != null && !target.IsDead() && hits < 1000) { target.RPC_Damage(0, new HitData { m_damage = 25, m_attacker = by }); hits++; Steps(15); }
    Print("Hit " + prefab + " " + hits + " time(s)");
  }
  void Give(string prefab, int amount) {
    var p = ObjectDB.instance.GetItemPrefab(prefab);
    if (p == null || amount < 1) { Print("Unknown item: " + prefab); return; }
    var template = p.GetComponent<ItemDrop>().m_itemData; var inv = Me.m_inventory;
    if (!inv.CanAddItem(template, amount)) { Print("Inventory full"); return; }
    for (int left = amount; left > 0;) { var d = template.Clone(); d.m_stack = Math.Min(left, template.m_shared.m_maxStackSize); d.m_dropPrefab = p; left -= d.m_stack; inv.AddItem(d); }
    Print("Added " + amount + " x " + prefab); Engine.Step(Frame);
  }

  /// <summary>What the UI shows, in order: a "[button]", a "> input", or a text; buttons side by side share a line.</summary>
  record Shown(string Kind, string Text, Component Part, string Row);
  List<Shown> Screen() {
    var list = new List<Shown>(); var front = GUIManager.CustomGUIFront;
    if (front == null || !front.activeInHierarchy) return list;
    var menu = new List<Shown>(); Walk(front.transform, list, menu); menu.AddRange(list); return menu;
  }
  /// <summary>A subtree named "Menu" draws over the rest, so it is listed first.</summary>
  void Walk(Transform t, List<Shown> list, List<Shown> menu) {
    if (t.name == "Menu") list = menu;
    var g = t.gameObject; var r = t as RectTransform;
    string row = r == null ? null : t.parent.GetInstanceID() + ":" + r.anchorMin.y + ":" + r.anchorMax.y + ":" + r.offsetMin.y + ":" + r.offsetMax.y;
    if (g.GetComponent<Button>() is Button b && b.isActiveAndEnabled) {
      string label = string.Join(" ", g.GetComponentsInChildren<Text>().Where(x => x.enabled && x.text.Trim() != "").Select(x => x.text.Trim()));
      if (label != "") list.Add(new("button", label, b, row));
      return;
    }
    if (g.GetComponent<InputField>() is InputField f && f.isActiveAndEnabled) { list.Add(new("input", f.text, f, row)); return; }
    if (g.GetComponent<Text>() is Text x && x.isActiveAndEnabled && x.text.Trim() != "") list.Add(new("text", x.text, x, row));
    if (g.GetComponent<ScrollRect>() is ScrollRect s && s.content != null && s.viewport != null && s.content.rect.height > s.viewport.rect.height + 1)
      list.Add(new("text", "(scrolled " + Mathf.RoundToInt((1 - s.verticalNormalizedPosition) * 100) + "% down)", s, null));
    foreach (Transform c in t) if (c.gameObject.activeSelf) Walk(c, list, menu);
  }
  void Show() {
    var lines = new List<string>(); Shown last = null;
    foreach (var s in Screen()) {
      string text = s.Kind == "button" ? "[" + s.Text + "]" : s.Kind == "input" ? "> " + s.Text : s.Text;
      if (s.Kind == "button" && last?.Kind == "button" && s.Row == last.Row) lines[^1] += " " + text; else lines.Add(text);
      last = s;
    }
    if (GUIManager.InputBlocked) lines.Add("(game input is blocked)");
    if (Menu.IsVisible()) lines.Add("(the game's pause menu is open)");
    if (Minimap.IsOpen()) lines.Add("(the game's map is open)");
    foreach (var l in lines.DefaultIfEmpty("(nothing on screen)")) Print(l);
  }
  /// <summary>"LABEL" or "LABEL #N" for the Nth of several with that label.</summary>
  void Click(string label) {
    int n = 1, hash = label.LastIndexOf(" #"); if (hash > 0 && int.TryParse(label.Substring(hash + 2), out n)) label = label.Substring(0, hash); else n = 1;
    var b = Screen().Where(s => s.Kind == "button" && Norm(s.Text) == Norm(label)).Skip(n - 1).FirstOrDefault()?.Part as Button;
    if (b == null || !b.interactable) { Print("No button labelled " + label); return; }
    EventSystem.current?.SetSelectedGameObject(b.gameObject); b.OnPointerClick(new PointerEventData(EventSystem.current)); Engine.Step(Frame);
  }
  /// <summary>A pointer drag of DX,DY pixels from the button labelled, or the object named, LABEL; the handlers are found upward from it.</summary>
  void Drag(string label, float dx, float dy) {
    var front = GUIManager.CustomGUIFront;
    var start = Screen().FirstOrDefault(s => s.Kind == "button" && Norm(s.Text) == Norm(label))?.Part.gameObject
      ?? front?.GetComponentsInChildren<Transform>().FirstOrDefault(t => t.name == label)?.gameObject;
    if (start == null) { Print("Nothing named " + label); return; }
    T On<T>() where T : class { for (var t = start.transform; t != null; t = t.parent) if (t.gameObject.GetComponents<MonoBehaviour>().OfType<T>().FirstOrDefault() is T h) return h; return null; }
    var e = new PointerEventData(EventSystem.current) { delta = new Vector2(dx, dy) };
    if (On<IDragHandler>() == null) { Print("Nothing to drag at " + label); return; }
    On<IBeginDragHandler>()?.OnBeginDrag(e); On<IDragHandler>()?.OnDrag(e); On<IEndDragHandler>()?.OnEndDrag(e); Engine.Step(Frame);
  }
  /// <summary>N wheel notches (up is positive) over the open menu, else over the first scroll view.</summary>
  void Scroll(float notches) {
    var all = GUIManager.CustomGUIFront?.GetComponentsInChildren<MonoBehaviour>().OfType<IScrollHandler>().Cast<MonoBehaviour>().ToList();
    var view = all?.FirstOrDefault(m => InMenu(m.transform)) ?? all?.FirstOrDefault();
    if (view == null) { Print("Nothing to scroll"); return; }
    ((IScrollHandler)view).OnScroll(new PointerEventData(EventSystem.current) { scrollDelta = new Vector2(0, notches) }); Engine.Step(Frame);
  }
  static bool InMenu(Transform t) { for (; t != null; t = t.parent) if (t.name == "Menu") return true; return false; }
  /// <summary>What stands within 40 m: position, facing, the meshes shown, the pose of its animated joint, health.</summary>
  void Look() {
    foreach (var g in Engine.Objects.Where(g => g.activeSelf && g != Me.gameObject && g.GetComponentsInChildren<Renderer>().Length > 0 && Vector3.Distance(g.transform.position, Me.transform.position) <= 40)) {
      var joint = g.GetComponentsInChildren<Transform>().FirstOrDefault(t => t.name == "Visual" && t.childCount > 0)?.GetChild(0);
      var c = g.GetComponent<Character>();
      Print(g.name + " at " + g.transform.position + " facing " + Mathf.RoundToInt(g.transform.eulerAngles.y) + ": "
        + string.Join(", ", g.GetComponentsInChildren<Renderer>().Select(r => (r as SkinnedMeshRenderer)?.sharedMesh ?? r.GetComponent<MeshFilter>()?.sharedMesh).Where(m => m != null).Select(m => m.name).Distinct())
        + (joint == null ? "" : "; pose " + joint.localPosition.y.ToString("F3", CultureInfo.InvariantCulture)) + (c == null ? "" : "; health " + c.m_health + ", level " + c.m_level + (c.m_tamed ? ", tamed" : "")));
    }
  }
  /// <summary>Fills the first input field below the longest label that starts the line ("LABEL #N TEXT": the Nth such label); "\n" types a new line.</summary>
  void Type(string rest) {
    var shown = Screen(); var label = shown.Where(s => s.Kind == "text" && (Norm(rest) + " ").StartsWith(Norm(s.Text) + " ")).OrderByDescending(s => Norm(s.Text).Length).FirstOrDefault();
    string text = label == null ? "" : rest.Substring(Regex.Match(rest, @"^(\s*\S+){" + Norm(label.Text).Split(' ').Length + @"}\s*").Length);
    var nth = Regex.Match(text, @"^#(\d+)\s*");
    if (label != null && nth.Success) { label = shown.Where(s => s.Kind == "text" && Norm(s.Text) == Norm(label.Text)).ElementAtOrDefault(int.Parse(nth.Groups[1].Value) - 1); text = text.Substring(nth.Length); }
    var field = label == null ? null : shown.Skip(shown.IndexOf(label)).FirstOrDefault(s => s.Kind == "input")?.Part as InputField;
    if (field == null) { Print("No input field under " + rest); return; }
    EventSystem.current?.SetSelectedGameObject(field.gameObject); field.text = text.Replace("\\n", "\n"); Engine.Step(Frame);
  }

  /// <summary>Saves the game's files, then ends the world: plug-ins first, then everything else.</summary>
  public void Dispose() { lock (ZNet.Sync) End(); }
  void End() {
    if (Ended) return; Ended = true;
    world?.Save();
    foreach (var p in Chainloader.Plugins) if (p != null) UnityEngine.Object.DestroyImmediate(p.gameObject);
    Engine.Reset(); GUIManager.CustomGUIFront = null; GUIManager.BlockInput(false);
    Game.Output = ManualLogSource.Listener = null; Console.SetError(error);
  }
  sealed class Lines : TextWriter {
    readonly Action<string> line; readonly StringBuilder b = new();
    public Lines(Action<string> line) { this.line = line; }
    public override Encoding Encoding => Encoding.UTF8;
    public override void Write(char c) { if (c == '\n') { line(b.ToString().TrimEnd('\r')); b.Clear(); } else b.Append(c); }
  }
}
}

// Stand-in game's world: the scene objects, the prefabs the plug-in names, the local player, and
// the game's own world and character files under the data folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Jotunn.Managers;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.EventSystems;
using ItemType = ItemDrop.ItemData.ItemType;

namespace GameHost {
sealed class WorldMaker {
  /// <summary>Item prefabs as name:type:max stack.</summary>
  const string Items = "Coins:Misc:999 Wood:Material:50 Stone:Material:50 Resin:Material:50 LeatherScraps:Material:50 RawMeat:Consumable:20 "
    + "HelmetLeather:Helmet HelmetBronze:Helmet ArmorLeatherChest:Chest ArmorBronzeChest:Chest ArmorRagsChest:Chest ArmorLeatherLegs:Legs ArmorBronzeLegs:Legs ArmorRagsLegs:Legs "
    + "CapeDeerHide:Shoulder CapeTrollHide:Shoulder SwordBronze:OneHandedWeapon AxeBronze:OneHandedWeapon Club:OneHandedWeapon Battleaxe:TwoHandedWeapon Sledge:TwoHandedWeapon "
    + "KnuckleClaws:TwoHandedWeaponLeft Bow:Bow BowFineWood:Bow Hammer:Tool Hoe:Tool Torch:Torch ShieldWood:Shield ShieldBronzeBuckler:Shield "
    + "Hair1:Customization Hair2:Customization Beard1:Customization Beard2:Customization "
    + "TrophyBoar:Trophy:20 TrophyNeck:Trophy:20 TrophyGreydwarf:Trophy:20 TrophyTroll:Trophy:20 TrophyEikthyr:Trophy:20 TrophyDverger:Trophy:20 TrophySkeleton:Trophy:20 TrophyGoblin:Trophy:20";
  /// <summary>Creatures as name:health:humanoid.</summary>
  const string Creatures = "Boar:20: Neck:15: Greydwarf:40:h Skeleton:60:h Troll:400:h Goblin:80:h Eikthyr:500: Dverger:100:h";
  const string Sounds = "sfx_haldor_greet sfx_hildir_greet sfx_bogwitch_hello sfx_dverger_hello sfx_boar_idle sfx_troll_idle sfx_rock_hit";
  static readonly string[] Bones = { "Hips", "Spine", "Head" };
  readonly Dictionary<string, Func<GameObject>> makers = new();
  /// <summary>
  /// Unity's Shader has no public constructor and is got through Shader.Find; this stub builds one
  /// directly, and every material here shares it.
  /// </summary>
  readonly Shader shader = new() { name = "Standard" };
  readonly string worldFile, characterFile;
  readonly GameObject prefabs = new("_Prefabs");
  public readonly Player Player;

  public WorldMaker(string data, string worldName, string playerName) {
    prefabs.SetActive(false);
    var main = new GameObject("_GameMain");
    main.AddComponent<Game>(); main.AddComponent<ZoneSystem>(); main.AddComponent<Menu>(); main.AddComponent<Minimap>();
    var scene = main.AddComponent<ZNetScene>(); var db = main.AddComponent<ObjectDB>(); var net = main.AddComponent<ZNet>();
    foreach (var e in Items.Split(' ').Select(s => s.Split(':'))) Add(e[0], () => Item(e[0], Enum.Parse<ItemType>(e[1]), e.Length > 2 ? int.Parse(e[2]) : 1));
    foreach (var e in Creatures.Split(' ').Select(s => s.Split(':'))) Add(e[0], () => Creature(e[0], float.Parse(e[1]), e[2] == "h"));
    foreach (var (name, stock) in new[] { ("Haldor", "HelmetLeather:1:80: Torch:5:20: ShieldWood:1:60: BowFineWood:1:400:defeated_eikthyr"), ("Hildir", "CapeDeerHide:1:150: HelmetBronze:1:300:"), ("BogWitch", "Resin:10:30:") })
      Add(name, () => Trader(name, stock));
    foreach (var name in Sounds.Split(' ')) Add(name, () => Sound(name));
    Add("Player", MakePlayer); Add("Rock", Rock);
    foreach (var name in makers.Keys) {
      var g = makers[name](); g.transform.SetParent(prefabs.transform, false); g.SetActive(true);
      (name.StartsWith("sfx_") ? scene.m_nonNetViewPrefabs : scene.m_prefabs).Add(g); scene.m_namedPrefabs[name.GetHashCode()] = g;
      if (g.GetComponent<ItemDrop>() != null) { db.m_items.Add(g); g.GetComponent<ItemDrop>().m_itemData.m_dropPrefab = g; }
    }
    Game.instance.m_playerPrefab = scene.GetPrefab("Player");
    Directory.CreateDirectory(Path.Combine(data, "worlds")); Directory.CreateDirectory(Path.Combine(data, "characters"));
    // Valheim stores worlds as .fwl and .db files and characters as binary .fch files. This stub
    // writes JSON holding only the world uid and the character's id, inventory and skills.
    worldFile = Path.Combine(data, "worlds", worldName + ".json"); characterFile = Path.Combine(data, "characters", playerName + ".json");
    var saved = File.Exists(worldFile) ? JsonConvert.DeserializeObject<WorldSave>(File.ReadAllText(worldFile)) : new WorldSave { Uid = System.Random.Shared.NextInt64(1, long.MaxValue) };
    net.m_world = new World { m_name = worldName, m_uid = saved.Uid };
    var cam = new GameObject("GameCamera", typeof(Camera)) { tag = "MainCamera" }; cam.AddComponent<GameCamera>().m_camera = cam.GetComponent<Camera>();
    new GameObject("EventSystem", typeof(EventSystem));
    var character = File.Exists(characterFile) ? JsonConvert.DeserializeObject<CharacterSave>(File.ReadAllText(characterFile)) : new CharacterSave { Id = System.Random.Shared.NextInt64(1, long.MaxValue) };
    var body = Spawn("Player", Vector3.zero); Player = body.GetComponent<Player>(); Player.m_playerID = character.Id;
    foreach (var s in character.Items) if (db.GetItemPrefab(s.Prefab) is GameObject p) { var d = p.GetComponent<ItemDrop>().m_itemData.Clone(); d.m_stack = s.Stack; d.m_quality = s.Quality; d.m_durability = s.Durability; Player.m_inventory.m_inventory.Add(d); }
    foreach (var s in character.Skills) Player.m_skills.m_skillData[Enum.Parse<Skills.SkillType>(s.Key)] = s.Value;
    Player.m_localPlayer = Player; body.SetActive(true);
    var gui = Stretched("GUI", null); GUIManager.CustomGUIFront = Stretched("CustomGUIFront", gui.transform);
    Save();
  }
  static GameObject Stretched(string name, Transform parent) {
    var g = new GameObject(name, typeof(RectTransform)); var r = (RectTransform)g.transform; r.SetParent(parent, false);
    r.anchorMin = Vector2.zero; r.anchorMax = Vector2.one; r.sizeDelta = Vector2.zero; return g;
  }
  void Add(string name, Func<GameObject> make) => makers[name] = make;
  public bool Has(string prefab) => makers.ContainsKey(prefab);
  /// <summary>A new copy of a prefab, named as the game names copies; it wakes when the caller activates it.</summary>
  public GameObject Spawn(string prefab, Vector3 at) { var g = makers[prefab](); g.name = prefab + "(Clone)"; g.transform.position = at; return g; }

  public void Save() {
    File.WriteAllText(worldFile, JsonConvert.SerializeObject(new WorldSave { Uid = ZNet.instance.GetWorldUID() }));
    File.WriteAllText(characterFile, JsonConvert.SerializeObject(new CharacterSave {
      Id = Player.m_playerID, Skills = Player.m_skills.m_skillData.ToDictionary(x => x.Key.ToString(), x => x.Value),
      Items = Player.m_inventory.m_inventory.Where(i => i.m_dropPrefab != null).Select(i => new ItemSave { Prefab = i.m_dropPrefab.name, Stack = i.m_stack, Quality = i.m_quality, Durability = i.m_durability }).ToList() }, Formatting.Indented));
  }
  class WorldSave { public long Uid; }
  class ItemSave { public string Prefab; public int Stack, Quality; public float Durability; }
  class CharacterSave { public long Id; public List<ItemSave> Items = new(); public Dictionary<string, float> Skills = new(); }

  /// <summary>Prefab roots start inactive so nothing wakes until they are placed.</summary>
  static GameObject Root(string name) { var g = new GameObject(name); g.SetActive(false); return g; }
  static Transform Child(string name, Transform parent) { var t = new GameObject(name).transform; t.SetParent(parent, false); return t; }
  Material Material(string name, params string[] props) {
    var m = new Material(shader) { name = name }; m.SetColor("_Color", Color.white); m.SetTexture("_MainTex", new Texture2D(4, 4));
    foreach (var p in props) if (p.EndsWith("Color")) m.SetColor(p, Color.white); else m.SetTexture(p, null);
    return m;
  }
  static Mesh Mesh(string name, float height) => new() { name = name, bounds = new Bounds(new Vector3(0, height / 2, 0), new Vector3(height / 3, height, height / 3)) };
  /// <summary>A skinned body over a small skeleton (Hips/Spine/Head) under parent.</summary>
  SkinnedMeshRenderer Skinned(Transform parent, string name, float height, Material material) {
    var bones = new List<Transform>(); var at = parent;
    foreach (var b in Bones) { at = Child(b, at); at.localPosition = new Vector3(0, height / 3, 0); bones.Add(at); }
    var r = Child("body", parent).gameObject.AddComponent<SkinnedMeshRenderer>();
    r.sharedMesh = Mesh(name, height); r.bones = bones.ToArray(); r.rootBone = parent; r.sharedMaterials = new[] { material }; return r;
  }
  /// <summary>Each clip raises the visual's first child a little over its length, so a sampled pose shows.</summary>
  static void Animated(Transform visual, params string[] clips) {
    var joint = visual.GetChild(0); float y = joint.localPosition.y;
    // In Unity, AnimationClip.length and RuntimeAnimatorController.animationClips are read-only,
    // and the controller is not created with new. This stub assigns the clips and sets each clip's
    // length by hand.
    visual.gameObject.AddComponent<Animator>().runtimeAnimatorController = new RuntimeAnimatorController { animationClips = clips.Select(c => {
      var clip = new AnimationClip { name = c, length = c == "Idle" ? 2 : 1, isLooping = c is "Idle" or "Walk" or "Sit" };
      clip.SetCurve(joint.name, typeof(Transform), "localPosition.y", AnimationCurve.Linear(0, y, clip.length, y + (c == "Idle" ? .05f : .2f))); return clip; }).ToArray() };
  }
  GameObject Item(string name, ItemType type, int stack) {
    var g = Root(name); var d = g.AddComponent<ItemDrop>().m_itemData;
    bool gear = type >= ItemType.OneHandedWeapon && type != ItemType.Trophy && type != ItemType.Misc && type != ItemType.Customization, armor = type is ItemType.Chest or ItemType.Legs or ItemType.Shoulder;
    d.m_shared = new ItemDrop.ItemData.SharedData { m_name = "$item_" + name.ToLowerInvariant(), m_itemType = type, m_maxStackSize = stack, m_useDurability = gear,
      m_icons = new[] { Sprite.Create(new Texture2D(64, 64), new Rect(0, 0, 64, 64), new Vector2(.5f, .5f)) }, m_armorMaterial = armor ? Material(name) : null };
    Localization.instance.m_words[d.m_shared.m_name.Substring(1)] = Regex.Replace(name, "(?<=[a-z])(?=[A-Z0-9])", " ");
    var attach = Child(armor ? "attach_skin" : "attach", g.transform);
    if (armor) Skinned(attach, name, 1.2f, Material(name));
    else { var m = Child(name + "_mesh", attach).gameObject; m.AddComponent<MeshFilter>().sharedMesh = Mesh(name, .3f); m.AddComponent<MeshRenderer>().sharedMaterials = new[] { Material(name, "_HairColor") }; }
    return g;
  }
  GameObject Creature(string name, float health, bool humanoid) {
    var g = Root(name); var c = humanoid ? g.AddComponent<Humanoid>() : g.AddComponent<Character>(); c.m_health = health; g.AddComponent<ZNetView>();
    var visual = Child("Visual", g.transform);
    if (humanoid) Skinned(visual, name, 1.8f, Material(name));
    else { var b = Child("body", visual).gameObject; b.AddComponent<MeshFilter>().sharedMesh = Mesh(name, 1f); b.AddComponent<MeshRenderer>().sharedMaterials = new[] { Material(name) }; }
    Animated(visual, "Idle", "Walk", "Attack"); return g;
  }
  /// <summary>Stock as item:stack:price:required global key ("" for none).</summary>
  GameObject Trader(string name, string stock) {
    var g = Root(name); var t = g.AddComponent<Trader>();
    foreach (var s in stock.Split(' ').Select(s => s.Split(':')))
      t.m_items.Add(new Trader.TradeItem { m_prefab = ZNetScene.instance.GetPrefab(s[0]).GetComponent<ItemDrop>(), m_stack = int.Parse(s[1]), m_price = int.Parse(s[2]), m_requiredGlobalKey = s[3] });
    var visual = Child("Visual", g.transform); Skinned(visual, name, 1.9f, Material(name)); Animated(visual, "Idle", "Talk");
    return g;
  }
  /// <summary>An obstacle: a 2 m box that physics queries hit.</summary>
  GameObject Rock() {
    var g = Root("Rock"); var c = g.AddComponent<BoxCollider>(); c.center = Vector3.up; c.size = Vector3.one * 2;
    g.AddComponent<MeshFilter>().sharedMesh = Mesh("Rock", 2); g.AddComponent<MeshRenderer>().sharedMaterials = new[] { Material("Rock") }; return g;
  }
  GameObject Sound(string name) {
    var g = Root(name); g.AddComponent<AudioSource>().playOnAwake = false;
    var clip = AudioClip.Create(name, 44100, 1, 44100, false); g.AddComponent<ZSFX>().m_audioClips = new[] { clip };
    return g;
  }
  /// <summary>The player: VisEquipment over a skinned body with attach points, two body models.</summary>
  GameObject MakePlayer() {
    var g = Root("Player"); g.AddComponent<Player>().m_health = 100; g.AddComponent<ZNetView>(); var vis = g.AddComponent<VisEquipment>();
    var visual = Child("Visual", g.transform);
    string[] skin = { "_SkinColor", "_HairColor", "_ChestTex", "_ChestBumpMap", "_ChestMetal", "_LegsTex", "_LegsBumpMap", "_LegsMetal" };
    var body = vis.m_bodyModel = Skinned(visual, "Player", 1.8f, Material("PlayerSkin", skin)); Animated(visual, "Idle", "Walk", "Run", "Sit", "Wave", "Cheer");
    Transform spine = body.bones[1], head = body.bones[2];
    vis.m_helmet = Child("Helmet_attach", head); vis.m_rightHand = Child("RightHand_Attach", spine); vis.m_leftHand = Child("LeftHand_Attach", spine); vis.m_back = Child("BackShield_attach", spine);
    vis.m_models = new[] { "Male", "Female" }.Select(n => new VisEquipment.PlayerModel { m_mesh = Mesh("Player " + n, 1.8f), m_baseMaterial = Material("PlayerSkin" + n, skin) }).ToArray();
    return g;
  }
}
}

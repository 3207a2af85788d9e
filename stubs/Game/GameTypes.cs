// Stand-in for the survival game's own types that the plug-in reaches by name (global namespace):
// network, scene, item database, items, inventory, skills, creatures, the player, trader, sounds,
// map, camera, terrain, pause menu, input and the UI helper library's GUI manager.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>A component the game keeps one of, reached through its static instance.</summary>
public abstract class Singleton<T> : MonoBehaviour where T : Singleton<T> {
  public static T instance;
  protected virtual void Awake() { instance = (T)this; }
  protected virtual void OnDestroy() { if (instance == this) instance = null; }
}

public class World { public string m_name; public long m_uid; }
public partial class ZNetPeer { public long m_uid; }
/// <summary>A non-dedicated server, local and closed unless Network.cs links it with other starts.</summary>
public partial class ZNet : Singleton<ZNet> {
  public World m_world; public bool m_openServer; public List<ZNetPeer> m_peers = new();
  public bool IsDedicated() => false;
  public List<ZNetPeer> GetPeers() => m_peers;
  public World GetWorld() => m_world;
  public long GetWorldUID() => m_world.m_uid;
}

public class ZNetScene : Singleton<ZNetScene> {
  public List<GameObject> m_prefabs = new(), m_nonNetViewPrefabs = new();
  public Dictionary<int, GameObject> m_namedPrefabs = new();
  public GameObject GetPrefab(string name) => m_namedPrefabs.TryGetValue(name.GetHashCode(), out var g) ? g : null;
}

public class ObjectDB : Singleton<ObjectDB> {
  public List<GameObject> m_items = new();
  public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(g => g.name == name);
}

public class Game : Singleton<Game> {
  public GameObject m_playerPrefab; public int m_worldLevel;
  /// <summary>Where the game's own messages go (the host's console).</summary>
  public static Action<string> Output;
  public static void Say(string text) => Output?.Invoke("[game] " + text);
}

public class Localization {
  public static Localization instance = new();
  public readonly Dictionary<string, string> m_words = new();
  /// <summary>"$item_wood" becomes its word; unknown tokens stay as they are.</summary>
  public string Localize(string text) => text != null && text.StartsWith("$") && m_words.TryGetValue(text.Substring(1), out var w) ? w : text;
}

public class ItemDrop : MonoBehaviour {
  public ItemData m_itemData = new();
  public class ItemData {
    public enum ItemType { None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Customization, Legs, Trophy, TwoHandedWeapon, Torch, Misc, Shoulder, Tool, TwoHandedWeaponLeft }
    public class SharedData { public string m_name = ""; public ItemType m_itemType; public int m_maxStackSize = 1; public bool m_useDurability; public float m_maxDurability = 100, m_durabilityPerLevel = 50; public Sprite[] m_icons = new Sprite[0]; public Material m_armorMaterial; }
    public SharedData m_shared = new();
    public GameObject m_dropPrefab;
    public int m_stack = 1, m_quality = 1, m_worldLevel;
    public float m_durability = 100;
    public bool m_equipped, m_pickedUp;
    public ItemData Clone() => (ItemData)MemberwiseClone();
    public float GetMaxDurability() => m_shared.m_maxDurability + Math.Max(0, m_quality - 1) * m_shared.m_durabilityPerLevel;
    public Sprite GetIcon() => m_shared.m_icons.FirstOrDefault();
  }
}

/// <summary>A grid of m_width x m_height slots; items of one name stack up to their max stack size.</summary>
public class Inventory {
  public int m_width = 8, m_height = 4;
  public List<ItemDrop.ItemData> m_inventory = new();
  public Action m_onChanged;
  IEnumerable<ItemDrop.ItemData> Named(string name, int quality = -1) => m_inventory.Where(i => i.m_shared.m_name == name && (quality < 0 || i.m_quality == quality));
  public int CountItems(string name, int quality = -1, bool matchWorldLevel = true) => Named(name, quality).Sum(i => i.m_stack);
  public bool CanAddItem(ItemDrop.ItemData item, int stack = -1) {
    int max = item.m_shared.m_maxStackSize;
    return (m_width * m_height - m_inventory.Count) * max + Named(item.m_shared.m_name, item.m_quality).Sum(i => Math.Max(0, max - i.m_stack)) >= (stack < 0 ? item.m_stack : stack);
  }
  /// <summary>Fills stacks of the same name first, then free slots; adds nothing without room for all.</summary>
  public bool AddItem(ItemDrop.ItemData item) {
    if (!CanAddItem(item)) return false;
    int max = item.m_shared.m_maxStackSize, left = item.m_stack;
    foreach (var i in Named(item.m_shared.m_name, item.m_quality).ToList()) { int n = Math.Min(left, Math.Max(0, max - i.m_stack)); i.m_stack += n; left -= n; }
    while (left > 0) { var s = left <= max ? item : item.Clone(); s.m_stack = Math.Min(left, max); m_inventory.Add(s); left -= s.m_stack; }
    Changed(); return true;
  }
  /// <summary>Takes from the smallest stacks first and drops emptied slots.</summary>
  public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true) {
    foreach (var i in Named(name, itemQuality).OrderBy(i => i.m_stack).ToList()) {
      if (amount <= 0) break;
      int n = Math.Min(amount, i.m_stack); i.m_stack -= n; amount -= n;
      if (i.m_stack == 0) m_inventory.Remove(i);
    }
    Changed();
  }
  void Changed() => m_onChanged?.Invoke();
}

public class Skills {
  public enum SkillType { None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, Unarmed, Pickaxes, WoodCutting, Jump, Sneak, Run, Swim, All }
  public Dictionary<SkillType, float> m_skillData = new();
  public float GetSkillLevel(SkillType type) => m_skillData.TryGetValue(type, out var v) ? v : 0;
  /// <summary>Raises a skill by name (any case) up to 100.</summary>
  public void CheatRaiseSkill(string name, float value, bool showMessage = true) {
    var type = (SkillType)Enum.Parse(typeof(SkillType), name, true);
    if (type == SkillType.None || type == SkillType.All) throw new ArgumentException("Not a skill: " + name);
    m_skillData[type] = Mathf.Clamp(GetSkillLevel(type) + value, 0, 100);
    if (showMessage) Game.Say("Skill " + type + " raised to " + m_skillData[type]);
  }
}

public class HitData { public float m_damage = 10; public Character m_attacker; public Character GetAttacker() => m_attacker; }

/// <summary>A creature with health; damage at zero health kills it.</summary>
public class Character : MonoBehaviour {
  public static readonly List<Character> s_characters = new();
  public float m_health = 100; public int m_level = 1; public bool m_tamed;
  [MethodImpl(MethodImplOptions.NoInlining)]
  protected void Awake() { s_characters.Add(this); }
  protected virtual void OnDestroy() { s_characters.Remove(this); }
  public bool IsTamed() => m_tamed;
  public int GetLevel() => m_level;
  public bool IsDead() => m_health <= 0;
  [MethodImpl(MethodImplOptions.NoInlining)]
  public void RPC_Damage(long sender, HitData hit) {
    if (IsDead()) return;
    m_health -= hit.m_damage;
    if (m_health <= 0) OnDeath();
  }
  [MethodImpl(MethodImplOptions.NoInlining)]
  protected void OnDeath() { Game.Say(name.Replace("(Clone)", "") + " died"); Destroy(gameObject); }
}
public class Humanoid : Character { }

public class Player : Humanoid {
  public static Player m_localPlayer;
  public long m_playerID; public Inventory m_inventory = new(); public Skills m_skills = new();
  public long GetPlayerID() => m_playerID;
  public Inventory GetInventory() => m_inventory;
  public Skills GetSkills() => m_skills;
  /// <summary>The local player's own input: Use reaches the nearest trader or creature within 3 m.</summary>
  void Update() {
    if (this != m_localPlayer || Jotunn.Managers.GUIManager.InputBlocked || !ZInput.GetButtonDown("Use")) return;
    var near = Resources.FindObjectsOfTypeAll<Component>().Where(c => (c is Trader || c is Character) && c != this && c.gameObject.activeInHierarchy)
      .OrderBy(c => Vector3.Distance(c.transform.position, transform.position)).FirstOrDefault(c => Vector3.Distance(c.transform.position, transform.position) <= 3);
    Game.Say(near == null ? "Use: nothing in reach" : "Use: " + near.name.Replace("(Clone)", ""));
  }
  protected override void OnDestroy() { base.OnDestroy(); if (m_localPlayer == this) m_localPlayer = null; }
}

public class Trader : MonoBehaviour {
  public List<TradeItem> m_items = new();
  public class TradeItem { public ItemDrop m_prefab; public int m_stack = 1, m_price = 100; public string m_requiredGlobalKey = ""; }
}
public class ZSFX : MonoBehaviour { public AudioClip[] m_audioClips = new AudioClip[0]; }
public class VisEquipment : MonoBehaviour {
  public SkinnedMeshRenderer m_bodyModel; public PlayerModel[] m_models = new PlayerModel[0];
  public Transform m_helmet, m_rightHand, m_leftHand, m_back;
  public class PlayerModel { public Mesh m_mesh; public Material m_baseMaterial; }
}

public class Minimap : Singleton<Minimap> {
  public enum PinType { Icon0, Icon1, Icon2, Icon3, Icon4, Death, Bed, Shout, None, Boss, Player }
  public class PinData { public string m_name; public PinType m_type; public Vector3 m_pos; public bool m_save, m_checked; public long m_ownerID; }
  public List<PinData> m_pins = new(); public bool m_large;
  public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0) { var p = new PinData { m_pos = pos, m_type = type, m_name = name, m_save = save, m_checked = isChecked, m_ownerID = ownerID }; m_pins.Add(p); return p; }
  public void RemovePin(PinData pin) => m_pins.Remove(pin);
  public static bool IsOpen() => instance != null && instance.m_large;
  public bool IsLarge() => m_large;
  /// <summary>The Map button opens and closes the large map.</summary>
  void Update() { if (!Jotunn.Managers.GUIManager.InputBlocked && ZInput.GetButtonDown("Map")) { m_large = !m_large; Game.Say(m_large ? "Map opened" : "Map closed"); } }
}

/// <summary>Follows the local player: 1.6 m up and 2.5 m behind, looking the way it faces.</summary>
public class GameCamera : Singleton<GameCamera> {
  public Camera m_camera;
  void LateUpdate() => Follow();
  public void Follow() {
    var p = Player.m_localPlayer; if (p == null || m_camera == null) return;
    m_camera.transform.rotation = p.transform.rotation;
    m_camera.transform.position = p.transform.position + Vector3.up * 1.6f - p.transform.forward * 2.5f;
  }
}

/// <summary>Flat ground at height 0 above the sea.</summary>
public class ZoneSystem : Singleton<ZoneSystem> {
  public float m_waterLevel = -1;
  public bool GetGroundHeight(Vector3 p, out float height) { height = 0; return true; }
}

/// <summary>The pause menu, opened and closed by Escape.</summary>
public class Menu : Singleton<Menu> {
  bool visible;
  public static bool IsVisible() => instance != null && instance.visible;
  [MethodImpl(MethodImplOptions.NoInlining)]
  void Update() { if (Input.GetKeyDown(KeyCode.Escape)) { visible = !visible; Game.Say(visible ? "Pause menu opened" : "Pause menu closed"); } }
}

/// <summary>Named buttons read from the keyboard.</summary>
public static class ZInput {
  static readonly Dictionary<string, KeyCode> buttons = new() { ["Use"] = KeyCode.E, ["Map"] = KeyCode.M };
  public static bool GetKey(KeyCode key, bool logWarning = true) => Input.GetKey(key);
  [MethodImpl(MethodImplOptions.NoInlining)]
  public static bool GetButtonDown(string name) => buttons.TryGetValue(name, out var k) && Input.GetKeyDown(k);
  [MethodImpl(MethodImplOptions.NoInlining)]
  public static bool GetButton(string name) => buttons.TryGetValue(name, out var k) && Input.GetKey(k);
}

namespace Jotunn.Managers {
  public static class GUIManager {
    /// <summary>An active canvas for mods' UI, made once the game's UI is up.</summary>
    public static GameObject CustomGUIFront { get; set; }
    public static bool InputBlocked { get; private set; }
    /// <summary>While blocked, the player's and the map's input is ignored.</summary>
    public static void BlockInput(bool block) => InputBlocked = block;
  }
}

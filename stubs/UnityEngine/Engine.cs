// Stand-in for Unity's engine loop, time, input, screen, cameras and physics queries. Engine is the stand-in's own frame driver (not a Unity type).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine {
/// <summary>The stand-in's own frame driver for a host program; Unity has no such class.</summary>
public static class Engine {
  internal static readonly List<Object> doomed = new();
  internal static readonly HashSet<KeyCode> holding = new(), down = new(), queued = new();
  /// <summary>Layer names by index, as a project's tag manager would define them.</summary>
  public static readonly string[] Layers = BuiltinLayers();
  static string[] BuiltinLayers() { var l = new string[32]; l[0] = "Default"; l[1] = "TransparentFX"; l[2] = "Ignore Raycast"; l[4] = "Water"; l[5] = "UI"; return l; }
  /// <summary>One frame: time advances, pending Start, Update, LateUpdate, deferred Destroy, then this frame's key presses end.</summary>
  public static void Step(float deltaTime) {
    Time.deltaTime = deltaTime; Time.time += deltaTime; Time.unscaledTime += deltaTime; Time.frameCount++;
    down.Clear(); down.UnionWith(queued); queued.Clear();
    foreach (var m in Running()) if (!m.started && m.isActiveAndEnabled) { m.started = true; Life.Call(m, "Start"); }
    foreach (var m in Running()) if (m.started && m.isActiveAndEnabled) Life.Call(m, "Update");
    foreach (var m in Running()) if (m.started && m.isActiveAndEnabled) Life.Call(m, "LateUpdate");
    while (doomed.Count > 0) { var o = doomed[0]; doomed.RemoveAt(0); Object.DestroyImmediate(o); }
    down.Clear();
  }
  static MonoBehaviour[] Running() => Object.live.OfType<MonoBehaviour>().ToArray();
  /// <summary>GetKeyDown and GetKey report the key during the next Step only.</summary>
  public static void Press(KeyCode key) => queued.Add(key);
  /// <summary>GetKey reports a held key (such as a modifier) until released.</summary>
  public static void Hold(KeyCode key, bool held) { if (held) holding.Add(key); else holding.Remove(key); }
  /// <summary>Destroys every live object at once and resets time, input, screen, layers, event system and the audio log.</summary>
  public static void Reset() {
    foreach (var g in Objects) Object.DestroyImmediate(g);
    foreach (var o in Object.live.ToArray()) Object.DestroyImmediate(o);
    doomed.Clear(); holding.Clear(); down.Clear(); queued.Clear();
    Time.time = Time.unscaledTime = Time.deltaTime = 0; Time.frameCount = 0;
    Screen.width = 1920; Screen.height = 1080;
    BuiltinLayers().CopyTo(Layers, 0);
    EventSystems.EventSystem.current = null; AudioSource.Played.Clear();
  }
  /// <summary>The live root game objects.</summary>
  public static GameObject[] Objects => Object.live.OfType<GameObject>().Where(g => g.transform.parent == null).ToArray();
}

public static class Time {
  public static float time { get; internal set; }
  public static float unscaledTime { get; internal set; }
  public static float deltaTime { get; internal set; }
  public static int frameCount { get; internal set; }
}

public static class Input {
  public static bool GetKey(KeyCode key) => Engine.holding.Contains(key) || Engine.down.Contains(key);
  public static bool GetKeyDown(KeyCode key) => Engine.down.Contains(key);
}

public enum KeyCode {
  None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
  Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
  A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
  Delete = 127, UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
  F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
  RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
  Mouse0 = 323, Mouse1, Mouse2,
}

public static class Screen {
  /// <summary>Settable by the host; 1920 x 1080 after Engine.Reset.</summary>
  public static int width { get; set; } = 1920;
  public static int height { get; set; } = 1080;
}

/// <summary>A perspective camera looking along its transform's forward axis.</summary>
public sealed class Camera : Behaviour {
  public float fieldOfView { get; set; } = 60;
  public float aspect => Screen.height == 0 ? 1 : (float)Screen.width / Screen.height;
  /// <summary>The first enabled camera tagged MainCamera, else the first enabled camera.</summary>
  public static Camera main { get { var all = Object.live.OfType<Camera>().Where(c => c.isActiveAndEnabled).ToList(); return all.FirstOrDefault(c => c.tag == "MainCamera") ?? all.FirstOrDefault(); } }
  /// <summary>x and y run 0..1 across the view; z is the distance in front of the camera.</summary>
  public Vector3 WorldToViewportPoint(Vector3 position) {
    var l = Quaternion.Inverse(transform.rotation) * (position - transform.position);
    float t = MathF.Tan(fieldOfView * Mathf.Deg2Rad / 2) * l.z;
    return new Vector3(.5f + l.x / (t * aspect) / 2, .5f + l.y / t / 2, l.z);
  }
  public Vector3 WorldToScreenPoint(Vector3 position) { var v = WorldToViewportPoint(position); return new Vector3(v.x * Screen.width, v.y * Screen.height, v.z); }
}

public struct LayerMask {
  public static int NameToLayer(string name) => Array.IndexOf(Engine.Layers, name);
  public static int GetMask(params string[] names) => names.Select(NameToLayer).Where(i => i >= 0).Aggregate(0, (m, i) => m | 1 << i);
}

/// <summary>An axis-aligned box that physics queries hit.</summary>
public class BoxCollider : Component {
  public bool enabled { get; set; } = true;
  public Vector3 center { get; set; }
  public Vector3 size { get; set; } = Vector3.one;
  public Bounds bounds => Renderer.World(transform, new Bounds(center, size));
}

public static class Physics {
  public static bool Linecast(Vector3 start, Vector3 end, int layerMask) => Raycast(start, end - start, (end - start).magnitude, layerMask);
  public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask) {
    var d = direction.normalized;
    foreach (var c in Object.live.OfType<BoxCollider>()) {
      if (!c.enabled || !c.gameObject.activeInHierarchy || (layerMask & 1 << c.gameObject.layer) == 0) continue;
      Vector3 lo = c.bounds.min, hi = c.bounds.max; float near = 0, far = maxDistance; bool hit = true;
      for (int i = 0; i < 3 && hit; i++) {
        float o = i == 0 ? origin.x : i == 1 ? origin.y : origin.z, v = i == 0 ? d.x : i == 1 ? d.y : d.z;
        float a = i == 0 ? lo.x : i == 1 ? lo.y : lo.z, b = i == 0 ? hi.x : i == 1 ? hi.y : hi.z;
        if (v == 0) { hit = o >= a && o <= b; continue; }
        float t1 = (a - o) / v, t2 = (b - o) / v;
        near = MathF.Max(near, MathF.Min(t1, t2)); far = MathF.Min(far, MathF.Max(t1, t2)); hit = near <= far;
      }
      if (hit && near > 0) return true;
    }
    return false;
  }
}
}

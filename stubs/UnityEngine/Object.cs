// Stand-in for Unity's engine: objects, game objects, components, transforms and the MonoBehaviour life cycle.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine {
public class Object {
  internal static readonly List<Object> live = new();
  static int ids;
  readonly int id = --ids;
  internal bool dead;
  string n = "";
  public Object() { live.Add(this); }
  public virtual string name { get => n; set => n = value ?? ""; }
  public int GetInstanceID() => id;
  public override string ToString() => name + " (" + GetType().FullName + ")";
  public override bool Equals(object o) => ReferenceEquals(this, o);
  public override int GetHashCode() => id;
  static bool Alive(Object o) => o is not null && !o.dead;
  /// <summary>
  /// Two distinct destroyed objects compare equal in this stub; in Unity, two objects that are both
  /// non-null references compare by instance ID, so they stay unequal.
  /// </summary>
  public static bool operator ==(Object a, Object b) => ReferenceEquals(a, b) || !Alive(a) && !Alive(b);
  public static bool operator !=(Object a, Object b) => !(a == b);
  public static implicit operator bool(Object o) => Alive(o);
  /// <summary>Destruction happens at the end of the current frame (Engine.Step).</summary>
  public static void Destroy(Object o) { if (Alive(o) && !Engine.doomed.Contains(o)) Engine.doomed.Add(o); }
  public static void DestroyImmediate(Object o) { if (Alive(o)) o.Kill(); }
  internal virtual void Kill() { dead = true; live.Remove(this); }
}

public sealed class GameObject : Object {
  internal readonly List<Component> parts = new();
  bool active = true;
  public int layer { get; set; }
  public string tag { get; set; } = "Untagged";
  public Transform transform { get; }
  public GameObject() : this("New Game Object") { }
  public GameObject(string name, params Type[] components) {
    this.name = name;
    transform = components.Any(t => typeof(RectTransform).IsAssignableFrom(t)) ? new RectTransform() : new Transform();
    transform.go = this; parts.Add(transform);
    foreach (var t in components) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
  }
  public bool activeSelf => active;
  public bool activeInHierarchy => active && (transform.p == null || transform.p.gameObject.activeInHierarchy);
  public void SetActive(bool value) { if (value != active) Transform.Change(transform, () => active = value); }
  public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
  public Component AddComponent(Type type) {
    var c = (Component)Activator.CreateInstance(type, true); c.go = this; parts.Add(c);
    if (activeInHierarchy) Life.Activate(c);
    return c;
  }
  public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
  public Component GetComponent(Type type) => parts.FirstOrDefault(c => !c.dead && type.IsInstanceOfType(c));
  public T[] GetComponents<T>() => parts.Where(c => !c.dead).OfType<T>().ToArray();
  public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.Tree().Where(t => includeInactive || t.gameObject.activeInHierarchy).SelectMany(t => t.gameObject.GetComponents<T>()).ToArray();
  internal override void Kill() {
    if (dead) return;
    foreach (var t in transform.kids.ToArray()) t.gameObject.Kill();
    bool on = activeInHierarchy;
    foreach (var c in parts.ToArray()) c.Remove(on);
    transform.p?.kids.Remove(transform); transform.p = null;
    base.Kill();
  }
}

public class Component : Object {
  internal GameObject go;
  public GameObject gameObject => go;
  public Transform transform => go?.transform;
  public override string name { get => go?.name; set => go.name = value; }
  public string tag { get => go.tag; set => go.tag = value; }
  public T GetComponent<T>() => go.GetComponent<T>();
  public Component GetComponent(Type type) => go.GetComponent(type);
  public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
  internal override void Kill() { if (this is not Transform) Remove(go.activeInHierarchy); }
  internal void Remove(bool on) {
    if (dead) return;
    if (on && this is Behaviour b && b.enabled) Life.Disable(b);
    if (this is MonoBehaviour m && m.awake) Life.Call(m, "OnDestroy");
    go.parts.Remove(this); base.Kill();
  }
}

public class Behaviour : Component {
  bool on = true;
  public bool enabled { get => on; set { if (value == on) return; on = value; if (go.activeInHierarchy) { if (value) Life.Enable(this); else Life.Disable(this); } } }
  public bool isActiveAndEnabled => on && go.activeInHierarchy;
  internal virtual void Enabled() { }
}

public class MonoBehaviour : Behaviour {
  internal bool awake, started;
}

/// <summary>Finds and calls the life-cycle methods (private or not) the way the engine does.</summary>
static class Life {
  static readonly Dictionary<(Type, string), MethodInfo> found = new();
  public static void Call(MonoBehaviour m, string name) {
    var key = (m.GetType(), name);
    if (!found.TryGetValue(key, out var mi)) {
      for (var t = m.GetType(); t != null && mi == null && t != typeof(MonoBehaviour); t = t.BaseType)
        mi = t.GetMethod(name, BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
      found[key] = mi;
    }
    // An exception thrown by a life-cycle method is printed to standard error and the caller
    // carries on; Unity writes it to its log instead.
    try { mi?.Invoke(m, null); }
    catch (TargetInvocationException e) { Console.Error.WriteLine("Exception in " + m.GetType().Name + "." + name + ": " + e.InnerException); }
  }
  public static void Activate(Component c) {
    if (c is MonoBehaviour m && !m.awake) { m.awake = true; Call(m, "Awake"); }
    if (c is Behaviour b && b.enabled && !b.dead) Enable(b);
  }
  public static void Enable(Behaviour b) { b.Enabled(); if (b is MonoBehaviour m) Call(m, "OnEnable"); }
  public static void Disable(Behaviour b) { if (b is MonoBehaviour m) Call(m, "OnDisable"); }
}

public class Transform : Component, IEnumerable {
  internal Transform p;
  internal readonly List<Transform> kids = new();
  public Vector3 localPosition { get; set; }
  public Quaternion localRotation { get; set; } = Quaternion.identity;
  public Vector3 localScale { get; set; } = Vector3.one;
  public Transform parent { get => p; set => SetParent(value); }
  public int childCount => kids.Count;
  public Transform GetChild(int index) => kids[index];
  public IEnumerator GetEnumerator() => kids.ToList().GetEnumerator();
  internal IEnumerable<Transform> Tree() => new[] { this }.Concat(kids.SelectMany(k => k.Tree()));
  public Vector3 position { get => p == null ? localPosition : p.TransformPoint(localPosition); set => localPosition = p == null ? value : p.InverseTransformPoint(value); }
  public Quaternion rotation { get => p == null ? localRotation : p.rotation * localRotation; set => localRotation = p == null ? value : Quaternion.Inverse(p.rotation) * value; }
  public Vector3 eulerAngles => rotation.eulerAngles;
  public Vector3 lossyScale => p == null ? localScale : Vector3.Scale(p.lossyScale, localScale);
  public Vector3 forward => rotation * Vector3.forward;
  public Vector3 TransformPoint(Vector3 v) { var w = localPosition + localRotation * Vector3.Scale(localScale, v); return p == null ? w : p.TransformPoint(w); }
  public Vector3 InverseTransformPoint(Vector3 v) {
    var l = Quaternion.Inverse(localRotation) * ((p == null ? v : p.InverseTransformPoint(v)) - localPosition);
    return new Vector3(Div(l.x, localScale.x), Div(l.y, localScale.y), Div(l.z, localScale.z));
  }
  static float Div(float a, float b) => b == 0 ? 0 : a / b;
  public void SetParent(Transform parent) => SetParent(parent, true);
  public void SetParent(Transform parent, bool worldPositionStays) {
    if (parent == p) return;
    for (var t = parent; t != null; t = t.p) if (t == this) return;
    Vector3 pos = position, scale = lossyScale; var rot = rotation;
    Change(this, () => { p?.kids.Remove(this); p = parent; parent?.kids.Add(this); });
    if (!worldPositionStays) return;
    position = pos; rotation = rot;
    var ps = p == null ? Vector3.one : p.lossyScale;
    localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
  }
  public void SetAsLastSibling() { if (p != null) { p.kids.Remove(this); p.kids.Add(this); } }
  /// <summary>Runs a change to the hierarchy or to active flags, then fires Awake/OnEnable/OnDisable where activeInHierarchy changed.</summary>
  internal static void Change(Transform top, Action change) {
    var before = top.Tree().Select(t => (t.gameObject, t.gameObject.activeInHierarchy)).ToList();
    change();
    foreach (var (g, was) in before) {
      if (g.dead || g.activeInHierarchy == was) continue;
      foreach (var c in g.parts.ToArray()) {
        if (c.dead) continue;
        if (!was) Life.Activate(c); else if (c is Behaviour b && b.enabled) Life.Disable(b);
      }
    }
  }
}

public sealed class RectTransform : Transform {
  public Vector2 anchorMin { get; set; } = new Vector2(.5f, .5f);
  public Vector2 anchorMax { get; set; } = new Vector2(.5f, .5f);
  public Vector2 pivot { get; set; } = new Vector2(.5f, .5f);
  public Vector2 anchoredPosition { get; set; }
  public Vector2 sizeDelta { get; set; } = new Vector2(100, 100);
  public Vector2 offsetMin {
    get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
    set { var d = value - offsetMin; sizeDelta -= d; anchoredPosition += Vector2.Scale(d, Vector2.one - pivot); }
  }
  public Vector2 offsetMax {
    get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
    set { var d = value - offsetMax; sizeDelta += d; anchoredPosition += Vector2.Scale(d, pivot); }
  }
  /// <summary>The rectangle in local space; a rect without a RectTransform parent sizes itself against the screen.</summary>
  public Rect rect {
    get {
      var outer = p is RectTransform r ? r.rect.size : new Vector2(Screen.width, Screen.height);
      var size = Vector2.Scale(outer, anchorMax - anchorMin) + sizeDelta;
      return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
    }
  }
}

public static class Resources {
  static readonly Dictionary<string, Object> builtin = new();
  /// <summary>Only the legacy UI font is built in.</summary>
  public static T GetBuiltinResource<T>(string path) where T : Object {
    if (typeof(T) != typeof(Font) || path != "LegacyRuntime.ttf") return null;
    if (!builtin.TryGetValue(path, out var o) || o == null) builtin[path] = o = new Font { name = "LegacyRuntime" };
    return (T)o;
  }
  public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.live.OfType<T>().ToArray();
}
}

// Stand-in for Unity's rendering and animation assets: renderers, meshes, materials, textures, fonts, animators and clips. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine {
public class Renderer : Component {
  Material[] mats = Array.Empty<Material>();
  public bool enabled { get; set; } = true;
  public Material[] sharedMaterials { get => (Material[])mats.Clone(); set => mats = (Material[])(value ?? Array.Empty<Material>()).Clone(); }
  internal virtual Mesh Shape => GetComponent<MeshFilter>()?.sharedMesh;
  internal virtual Transform Frame => transform;
  /// <summary>The mesh bounds carried into world space (an empty box at the transform without a mesh).</summary>
  public Bounds bounds => World(Frame, Shape?.bounds ?? default);
  internal static Bounds World(Transform t, Bounds local) {
    Vector3 lo = local.min, hi = local.max; Bounds b = new(t.TransformPoint(lo), Vector3.zero);
    for (int i = 1; i < 8; i++) b.Encapsulate(t.TransformPoint(new Vector3((i & 1) != 0 ? hi.x : lo.x, (i & 2) != 0 ? hi.y : lo.y, (i & 4) != 0 ? hi.z : lo.z)));
    return b;
  }
}
public sealed class MeshRenderer : Renderer { }
public sealed class MeshFilter : Component { public Mesh sharedMesh { get; set; } }
public sealed class SkinnedMeshRenderer : Renderer {
  Transform[] bonesList = Array.Empty<Transform>();
  public Mesh sharedMesh { get; set; }
  public Transform[] bones { get => (Transform[])bonesList.Clone(); set => bonesList = (Transform[])(value ?? Array.Empty<Transform>()).Clone(); }
  public Transform rootBone { get; set; }
  internal override Mesh Shape => sharedMesh;
  internal override Transform Frame => rootBone ?? transform;
}
public sealed class Mesh : Object { public Bounds bounds { get; set; } }

public sealed class Shader : Object { }

/// <summary>Properties exist once they are set (or copied from the source material).</summary>
public class Material : Object {
  readonly Dictionary<string, object> props = new();
  public Shader shader { get; set; }
  public Material(Shader shader) { this.shader = shader; }
  public Material(Material source) { name = source.name; shader = source.shader; foreach (var p in source.props) props[p.Key] = p.Value; }
  public bool HasProperty(string name) => props.ContainsKey(name);
  public void SetColor(string name, Color value) => props[name] = value;
  public Texture GetTexture(string name) => props.TryGetValue(name, out var v) ? v as Texture : null;
  public void SetTexture(string name, Texture value) => props[name] = value;
}

public class Texture : Object { }
/// <summary>
/// Width and height are ignored in this stub; Unity's Texture2D creates a texture of that size and
/// reports it through width and height.
/// </summary>
public sealed class Texture2D : Texture { public Texture2D(int width, int height) { } }
/// <summary>
/// Texture, rect and pivot are ignored here and every call gives a new empty sprite, unlike Unity,
/// which builds the sprite from that region of the texture.
/// </summary>
public sealed class Sprite : Object { public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new(); }
public sealed class Font : Object { }

public sealed class Animator : Behaviour {
  public RuntimeAnimatorController runtimeAnimatorController { get; set; }
  public Avatar avatar { get; set; }
  public bool applyRootMotion { get; set; }
  public bool fireEvents { get; set; } = true;
}
public class RuntimeAnimatorController : Object { public AnimationClip[] animationClips { get; set; } = Array.Empty<AnimationClip>(); }
public sealed class Avatar : Object { }
public sealed class AnimationEvent { public float time { get; set; } public string functionName { get; set; } }
public struct Keyframe { public float time, value; public Keyframe(float time, float value) { this.time = time; this.value = value; } }
/// <summary>Straight lines between keys (the engine's curves may also bend with tangents), held flat before the first and after the last.</summary>
public sealed class AnimationCurve {
  readonly Keyframe[] keys;
  public AnimationCurve(params Keyframe[] keys) { this.keys = keys.OrderBy(k => k.time).ToArray(); }
  public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd) => new(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));
  public float Evaluate(float time) {
    if (keys.Length == 0) return 0;
    int i = Array.FindIndex(keys, k => k.time > time);
    if (i <= 0) return keys[i < 0 ? ^1 : 0].value;
    Keyframe a = keys[i - 1], b = keys[i]; return a.value + (b.value - a.value) * (time - a.time) / (b.time - a.time);
  }
}
/// <summary>Length, looping and events are set by whoever builds the clip. Sampling poses the target's transforms from the
/// clip's Transform curves ("localPosition.x/y/z" at a path of child names) and records the time it was given.</summary>
public sealed class AnimationClip : Object {
  readonly List<(string path, string property, AnimationCurve curve)> curves = new();
  public float length { get; set; }
  public bool isLooping { get; set; }
  public bool humanMotion { get; set; }
  public AnimationEvent[] events { get; set; } = Array.Empty<AnimationEvent>();
  public float LastSampleTime { get; private set; } = -1;
  /// <summary>
  /// Curves for any type other than Transform are dropped without notice in this stub, whereas
  /// Unity's SetCurve on a legacy clip also animates properties of other components.
  /// </summary>
  public void SetCurve(string relativePath, Type type, string propertyName, AnimationCurve curve) { if (type == typeof(Transform)) curves.Add((relativePath, propertyName, curve)); }
  public void SampleAnimation(GameObject go, float time) {
    LastSampleTime = time;
    foreach (var (path, property, curve) in curves) {
      var t = go.transform;
      foreach (var part in path.Split('/', StringSplitOptions.RemoveEmptyEntries)) t = t?.kids.FirstOrDefault(k => k.name == part);
      if (t == null) continue;
      var p = t.localPosition; float v = curve.Evaluate(time);
      if (property == "localPosition.x") p.x = v; else if (property == "localPosition.y") p.y = v; else if (property == "localPosition.z") p.z = v; else continue;
      t.localPosition = p;
    }
  }
}
}

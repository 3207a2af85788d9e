// Stand-in for Unity's math types: vectors, quaternions, colours, rectangles, bounds and Mathf.
using System;
using System.Globalization;

namespace UnityEngine {
public struct Vector2 {
  public float x, y;
  public Vector2(float x, float y) { this.x = x; this.y = y; }
  public static Vector2 zero => new(0, 0);
  public static Vector2 one => new(1, 1);
  public float magnitude => MathF.Sqrt(x * x + y * y);
  public static Vector2 Scale(Vector2 a, Vector2 b) => new(a.x * b.x, a.y * b.y);
  public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.x + b.x, a.y + b.y);
  public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.x - b.x, a.y - b.y);
  public static Vector2 operator -(Vector2 a) => new(-a.x, -a.y);
  public static Vector2 operator *(Vector2 a, float d) => new(a.x * d, a.y * d);
  public static Vector2 operator /(Vector2 a, float d) => new(a.x / d, a.y / d);
  public static bool operator ==(Vector2 a, Vector2 b) => (a - b).magnitude < 1e-5f;
  public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);
  public static implicit operator Vector3(Vector2 v) => new(v.x, v.y, 0);
  public static implicit operator Vector2(Vector3 v) => new(v.x, v.y);
  public override bool Equals(object o) => o is Vector2 v && x == v.x && y == v.y;
  public override int GetHashCode() => HashCode.Combine(x, y);
  public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2})", x, y);
}

public struct Vector3 {
  public float x, y, z;
  public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
  public static Vector3 zero => new(0, 0, 0);
  public static Vector3 one => new(1, 1, 1);
  public static Vector3 up => new(0, 1, 0);
  public static Vector3 forward => new(0, 0, 1);
  public float magnitude => MathF.Sqrt(sqrMagnitude);
  public float sqrMagnitude => x * x + y * y + z * z;
  public Vector3 normalized { get { float m = magnitude; return m > 1e-5f ? this / m : zero; } }
  public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
  public static Vector3 Cross(Vector3 a, Vector3 b) => new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
  public static Vector3 Scale(Vector3 a, Vector3 b) => new(a.x * b.x, a.y * b.y, a.z * b.z);
  public static Vector3 Min(Vector3 a, Vector3 b) => new(MathF.Min(a.x, b.x), MathF.Min(a.y, b.y), MathF.Min(a.z, b.z));
  public static Vector3 Max(Vector3 a, Vector3 b) => new(MathF.Max(a.x, b.x), MathF.Max(a.y, b.y), MathF.Max(a.z, b.z));
  public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
  public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
  public static Vector3 operator -(Vector3 a) => new(-a.x, -a.y, -a.z);
  public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
  public static Vector3 operator *(float d, Vector3 a) => a * d;
  public static Vector3 operator /(Vector3 a, float d) => new(a.x / d, a.y / d, a.z / d);
  public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-10f;
  public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
  public override bool Equals(object o) => o is Vector3 v && x == v.x && y == v.y && z == v.z;
  public override int GetHashCode() => HashCode.Combine(x, y, z);
  public override string ToString() => ToString("F2");
  public string ToString(string format) => "(" + x.ToString(format, CultureInfo.InvariantCulture) + ", " + y.ToString(format, CultureInfo.InvariantCulture) + ", " + z.ToString(format, CultureInfo.InvariantCulture) + ")";
}

public struct Quaternion {
  public float x, y, z, w;
  public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
  public static Quaternion identity => new(0, 0, 0, 1);
  const float Rad = MathF.PI / 180;
  /// <summary>Rotates about z, then x, then y, as the engine does.</summary>
  public static Quaternion Euler(float x, float y, float z) {
    static Quaternion Axis(float a, int i) { float s = MathF.Sin(a * Rad / 2), c = MathF.Cos(a * Rad / 2); return new(i == 0 ? s : 0, i == 1 ? s : 0, i == 2 ? s : 0, c); }
    return Axis(y, 1) * Axis(x, 0) * Axis(z, 2);
  }
  public Vector3 eulerAngles {
    get {
      float sx = Math.Clamp(2 * (w * x - y * z), -1f, 1f);
      float ex = MathF.Asin(sx), ey, ez;
      if (MathF.Abs(sx) < .99999f) { ey = MathF.Atan2(2 * (x * z + w * y), 1 - 2 * (x * x + y * y)); ez = MathF.Atan2(2 * (x * y + w * z), 1 - 2 * (x * x + z * z)); }
      else { ey = MathF.Atan2(2 * (w * y - x * z) * MathF.Sign(sx), 1 - 2 * (y * y + z * z)); ez = 0; }
      static float Deg(float r) { float d = r / Rad % 360; return d < 0 ? d + 360 : d; }
      return new Vector3(Deg(ex), Deg(ey), Deg(ez));
    }
  }
  public static Quaternion Inverse(Quaternion q) { float n = q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w; return new(-q.x / n, -q.y / n, -q.z / n, q.w / n); }
  public static Quaternion operator *(Quaternion a, Quaternion b) => new(
    a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
    a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
    a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
    a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
  public static Vector3 operator *(Quaternion q, Vector3 v) {
    var u = new Vector3(q.x, q.y, q.z); var t = Vector3.Cross(u, v) * 2;
    return v + t * q.w + Vector3.Cross(u, t);
  }
  public static bool operator ==(Quaternion a, Quaternion b) => a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w > 1 - 1e-6f;
  public static bool operator !=(Quaternion a, Quaternion b) => !(a == b);
  public override bool Equals(object o) => o is Quaternion q && x == q.x && y == q.y && z == q.z && w == q.w;
  public override int GetHashCode() => HashCode.Combine(x, y, z, w);
  public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F5}, {1:F5}, {2:F5}, {3:F5})", x, y, z, w);
}

public struct Color {
  public float r, g, b, a;
  public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
  public Color(float r, float g, float b) : this(r, g, b, 1) { }
  public static Color white => new(1, 1, 1);
  /// <summary>
  /// Colours compare field by field with exact float equality here, unlike Unity, whose Color
  /// equality converts both to Vector4 and allows a tiny tolerance.
  /// </summary>
  public static bool operator ==(Color x, Color y) => x.r == y.r && x.g == y.g && x.b == y.b && x.a == y.a;
  public static bool operator !=(Color x, Color y) => !(x == y);
  public override bool Equals(object o) => o is Color c && this == c;
  public override int GetHashCode() => HashCode.Combine(r, g, b, a);
  public override string ToString() => string.Format(CultureInfo.InvariantCulture, "RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", r, g, b, a);
}

public struct Rect {
  public float x, y, width, height;
  public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
  public Vector2 size => new(width, height);
  public override string ToString() => string.Format(CultureInfo.InvariantCulture, "(x:{0:F2}, y:{1:F2}, width:{2:F2}, height:{3:F2})", x, y, width, height);
}

public struct Bounds {
  public Vector3 center, extents;
  public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * .5f; }
  public Vector3 min => center - extents;
  public Vector3 max => center + extents;
  public void Encapsulate(Vector3 p) { Vector3 lo = Vector3.Min(min, p), hi = Vector3.Max(max, p); center = (lo + hi) * .5f; extents = (hi - lo) * .5f; }
  public override string ToString() => "Center: " + center + ", Extents: " + extents;
}

public static class Mathf {
  public const float Deg2Rad = MathF.PI / 180, Rad2Deg = 180 / MathF.PI;
  public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
  public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
  public static float Clamp01(float v) => Clamp(v, 0, 1);
  public static int RoundToInt(float v) => (int)Math.Round(v);
}

/// <summary>Random is named by the plug-in (as an alias) but none of its members are called.</summary>
public static class Random { }
}

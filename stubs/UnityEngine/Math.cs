// Stand-in for Unity's math types (UnityEngine): vectors, quaternions, matrices, bounds, rays, colours, Mathf.
using System;
using System.Globalization;
using System.Linq;

namespace UnityEngine {
  public struct Vector2 {
    public float x, y;
    public Vector2(float x, float y) { this.x = x; this.y = y; }
    public static Vector2 zero => new(0, 0);
    public static Vector2 one => new(1, 1);
    public float magnitude => (float)Math.Sqrt(x * x + y * y);
    public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.x + b.x, a.y + b.y);
    public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.x - b.x, a.y - b.y);
    public static Vector2 operator *(Vector2 a, float d) => new(a.x * d, a.y * d);
    public static Vector2 operator *(Vector2 a, Vector2 b) => new(a.x * b.x, a.y * b.y);
    /// <summary>
    /// Coordinates are compared exactly here, while Unity's Vector2 equality treats two vectors
    /// whose difference has a squared length under 1e-10 as equal.
    /// </summary>
    public static bool operator ==(Vector2 a, Vector2 b) => a.x == b.x && a.y == b.y;
    public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);
    public override bool Equals(object o) => o is Vector2 v && v == this;
    public override int GetHashCode() => x.GetHashCode() ^ y.GetHashCode() << 2;
    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2})", x, y);
  }

  public struct Vector3 {
    public float x, y, z;
    public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    /// <summary>
    /// Any index other than 0 or 1 reads and writes z here, while Unity throws
    /// IndexOutOfRangeException for an index outside 0 to 2.
    /// </summary>
    public float this[int i] { get => i == 0 ? x : i == 1 ? y : z; set { if (i == 0) x = value; else if (i == 1) y = value; else z = value; } }
    public static Vector3 zero => new(0, 0, 0);
    public static Vector3 one => new(1, 1, 1);
    public static Vector3 up => new(0, 1, 0);
    public static Vector3 down => new(0, -1, 0);
    public static Vector3 right => new(1, 0, 0);
    public static Vector3 left => new(-1, 0, 0);
    public static Vector3 forward => new(0, 0, 1);
    public static Vector3 back => new(0, 0, -1);
    public float sqrMagnitude => x * x + y * y + z * z;
    public float magnitude => (float)Math.Sqrt(sqrMagnitude);
    public Vector3 normalized { get { float m = magnitude; return m > 1e-5f ? this / m : zero; } }
    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3 operator -(Vector3 a) => new(-a.x, -a.y, -a.z);
    public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
    public static Vector3 operator *(float d, Vector3 a) => a * d;
    public static Vector3 operator /(Vector3 a, float d) => new(a.x / d, a.y / d, a.z / d);
    public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-10f;
    public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
    public static implicit operator Vector2(Vector3 v) => new(v.x, v.y);
    public static implicit operator Vector3(Vector2 v) => new(v.x, v.y, 0);
    public override bool Equals(object o) => o is Vector3 v && v.x == x && v.y == y && v.z == z;
    public override int GetHashCode() => x.GetHashCode() ^ y.GetHashCode() << 2 ^ z.GetHashCode() >> 2;
    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
    public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
    public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
    public static Vector3 Cross(Vector3 a, Vector3 b) => new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
    public static Vector3 Scale(Vector3 a, Vector3 b) => new(a.x * b.x, a.y * b.y, a.z * b.z);
    public static Vector3 Min(Vector3 a, Vector3 b) => new(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));
    public static Vector3 Max(Vector3 a, Vector3 b) => new(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));
    public static float Angle(Vector3 a, Vector3 b) {
      float d = (float)Math.Sqrt(a.sqrMagnitude * b.sqrMagnitude); if (d < 1e-15f) return 0;
      return (float)(Math.Acos(Mathf.Clamp(Dot(a, b) / d, -1, 1)) * Mathf.Rad2Deg);
    }
  }

  public struct Quaternion {
    public float x, y, z, w;
    public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    public static Quaternion identity => new(0, 0, 0, 1);
    static Quaternion Axis(Vector3 axis, float degrees) { float h = degrees * Mathf.Deg2Rad * .5f, s = (float)Math.Sin(h); return new(axis.x * s, axis.y * s, axis.z * s, (float)Math.Cos(h)); }
    public static Quaternion Euler(float x, float y, float z) => Axis(Vector3.up, y) * Axis(Vector3.right, x) * Axis(Vector3.forward, z);
    public static Quaternion Euler(Vector3 e) => Euler(e.x, e.y, e.z);
    public static Quaternion operator *(Quaternion a, Quaternion b) => new(
      a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y, a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
      a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x, a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
    public static Vector3 operator *(Quaternion q, Vector3 v) {
      var u = new Vector3(q.x, q.y, q.z); var t = Vector3.Cross(u, v) * 2;
      return v + t * q.w + Vector3.Cross(u, t);
    }
    /// <summary>
    /// This stub compares the absolute dot product, so q and -q (the same rotation) are equal here.
    /// Unity compares the signed dot product with 1 - 1e-6, so there they are not equal.
    /// </summary>
    public static bool operator ==(Quaternion a, Quaternion b) => Math.Abs(Dot(a, b)) > 1 - 1e-6f;
    public static bool operator !=(Quaternion a, Quaternion b) => !(a == b);
    public override bool Equals(object o) => o is Quaternion q && q == this;
    public override int GetHashCode() => x.GetHashCode() ^ y.GetHashCode() << 2 ^ z.GetHashCode() >> 2 ^ w.GetHashCode() >> 1;
    static float Dot(Quaternion a, Quaternion b) => a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;
    public static Quaternion Inverse(Quaternion q) { float n = Dot(q, q); return new(-q.x / n, -q.y / n, -q.z / n, q.w / n); }
    public static float Angle(Quaternion a, Quaternion b) { float d = Math.Min(Math.Abs(Dot(a, b)), 1f); return d > 1 - 1e-6f ? 0 : (float)(Math.Acos(d) * 2 * Mathf.Rad2Deg); }
    public static Quaternion FromToRotation(Vector3 from, Vector3 to) {
      from = from.normalized; to = to.normalized; float d = Vector3.Dot(from, to);
      if (d > 1 - 1e-6f) return identity;
      if (d < -1 + 1e-6f) { var axis = Vector3.Cross(Vector3.right, from); if (axis.sqrMagnitude < 1e-6f) axis = Vector3.Cross(Vector3.up, from); return Axis(axis.normalized, 180); }
      var c = Vector3.Cross(from, to); return Normalize(new(c.x, c.y, c.z, 1 + d));
    }
    public static Quaternion LookRotation(Vector3 forward, Vector3 up) {
      var f = forward.normalized; var r = Vector3.Cross(up, f).normalized; if (r.sqrMagnitude < 1e-6f) r = Vector3.Cross(Vector3.forward, f).normalized;
      var u = Vector3.Cross(f, r); return Matrix4x4.Basis(r, u, f).rotation;
    }
    public static Quaternion LookRotation(Vector3 forward) => LookRotation(forward, Vector3.up);
    static Quaternion Normalize(Quaternion q) { float n = (float)Math.Sqrt(Dot(q, q)); return new(q.x / n, q.y / n, q.z / n, q.w / n); }
    /// <summary>
    /// This property is read-only here, while Unity's Quaternion.eulerAngles also has a setter.
    /// </summary>
    public Vector3 eulerAngles {
      get {
        var m = Matrix4x4.Rotate(this); float sx = Mathf.Clamp(-m.m12, -1, 1);
        float ex = (float)Math.Asin(sx), ey, ez;
        if (Math.Abs(sx) < .9999f) { ey = (float)Math.Atan2(m.m02, m.m22); ez = (float)Math.Atan2(m.m10, m.m11); }
        else { ey = (float)Math.Atan2(-m.m20, m.m00); ez = 0; }
        return new(Wrap(ex * Mathf.Rad2Deg), Wrap(ey * Mathf.Rad2Deg), Wrap(ez * Mathf.Rad2Deg));
      }
    }
    static float Wrap(float a) { a %= 360; return a < 0 ? a + 360 : a; }
    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F5}, {1:F5}, {2:F5}, {3:F5})", x, y, z, w);
  }

  public struct Matrix4x4 {
    public float m00, m01, m02, m03, m10, m11, m12, m13, m20, m21, m22, m23, m30, m31, m32, m33;
    public float this[int r, int c] {
      get => c switch { 0 => r switch { 0 => m00, 1 => m10, 2 => m20, _ => m30 }, 1 => r switch { 0 => m01, 1 => m11, 2 => m21, _ => m31 }, 2 => r switch { 0 => m02, 1 => m12, 2 => m22, _ => m32 }, _ => r switch { 0 => m03, 1 => m13, 2 => m23, _ => m33 } };
      set { switch (r * 4 + c) { case 0: m00 = value; break; case 1: m01 = value; break; case 2: m02 = value; break; case 3: m03 = value; break; case 4: m10 = value; break; case 5: m11 = value; break; case 6: m12 = value; break; case 7: m13 = value; break; case 8: m20 = value; break; case 9: m21 = value; break; case 10: m22 = value; break; case 11: m23 = value; break; case 12: m30 = value; break; case 13: m31 = value; break; case 14: m32 = value; break; default: m33 = value; break; } }
    }
    public static Matrix4x4 identity => new() { m00 = 1, m11 = 1, m22 = 1, m33 = 1 };
    internal static Matrix4x4 Basis(Vector3 r, Vector3 u, Vector3 f) => new() { m00 = r.x, m10 = r.y, m20 = r.z, m01 = u.x, m11 = u.y, m21 = u.z, m02 = f.x, m12 = f.y, m22 = f.z, m33 = 1 };
    public static Matrix4x4 Rotate(Quaternion q) => Basis(q * Vector3.right, q * Vector3.up, q * Vector3.forward);
    public static Matrix4x4 TRS(Vector3 t, Quaternion q, Vector3 s) {
      var m = Basis(q * Vector3.right * s.x, q * Vector3.up * s.y, q * Vector3.forward * s.z); m.m03 = t.x; m.m13 = t.y; m.m23 = t.z; return m;
    }
    public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b) {
      var m = new Matrix4x4();
      for (int r = 0; r < 4; r++) for (int c = 0; c < 4; c++) m[r, c] = a[r, 0] * b[0, c] + a[r, 1] * b[1, c] + a[r, 2] * b[2, c] + a[r, 3] * b[3, c];
      return m;
    }
    public Vector3 MultiplyPoint3x4(Vector3 p) => new(m00 * p.x + m01 * p.y + m02 * p.z + m03, m10 * p.x + m11 * p.y + m12 * p.z + m13, m20 * p.x + m21 * p.y + m22 * p.z + m23);
    public Vector3 MultiplyVector(Vector3 v) => new(m00 * v.x + m01 * v.y + m02 * v.z, m10 * v.x + m11 * v.y + m12 * v.z, m20 * v.x + m21 * v.y + m22 * v.z);
    public Quaternion rotation {
      get {
        var r = new Vector3(m00, m10, m20).normalized; var u = new Vector3(m01, m11, m21).normalized; var f = new Vector3(m02, m12, m22).normalized;
        float t = r.x + u.y + f.z; Quaternion q;
        if (t > 0) { float s = (float)Math.Sqrt(t + 1) * 2; q = new((u.z - f.y) / s, (f.x - r.z) / s, (r.y - u.x) / s, .25f * s); }
        else if (r.x > u.y && r.x > f.z) { float s = (float)Math.Sqrt(1 + r.x - u.y - f.z) * 2; q = new(.25f * s, (u.x + r.y) / s, (f.x + r.z) / s, (u.z - f.y) / s); }
        else if (u.y > f.z) { float s = (float)Math.Sqrt(1 + u.y - r.x - f.z) * 2; q = new((u.x + r.y) / s, .25f * s, (f.y + u.z) / s, (f.x - r.z) / s); }
        else { float s = (float)Math.Sqrt(1 + f.z - r.x - u.y) * 2; q = new((f.x + r.z) / s, (f.y + u.z) / s, .25f * s, (r.y - u.x) / s); }
        return q;
      }
    }
    public Matrix4x4 inverse {
      get {
        var a = new double[4, 8];
        for (int r = 0; r < 4; r++) { for (int c = 0; c < 4; c++) a[r, c] = this[r, c]; a[r, r + 4] = 1; }
        for (int c = 0; c < 4; c++) {
          int p = c; for (int r = c + 1; r < 4; r++) if (Math.Abs(a[r, c]) > Math.Abs(a[p, c])) p = r;
          if (Math.Abs(a[p, c]) < 1e-12) return new Matrix4x4();
          for (int k = 0; k < 8; k++) (a[c, k], a[p, k]) = (a[p, k], a[c, k]);
          double d = a[c, c]; for (int k = 0; k < 8; k++) a[c, k] /= d;
          for (int r = 0; r < 4; r++) if (r != c) { double f = a[r, c]; for (int k = 0; k < 8; k++) a[r, k] -= f * a[c, k]; }
        }
        var m = new Matrix4x4(); for (int r = 0; r < 4; r++) for (int c = 0; c < 4; c++) m[r, c] = (float)a[r, c + 4]; return m;
      }
    }
  }

  public struct Bounds {
    Vector3 c, e;
    public Bounds(Vector3 center, Vector3 size) { c = center; e = size * .5f; }
    public Vector3 center { get => c; set => c = value; }
    public Vector3 size { get => e * 2; set => e = value * .5f; }
    public Vector3 extents { get => e; set => e = value; }
    public Vector3 min => c - e;
    public Vector3 max => c + e;
    public void SetMinMax(Vector3 min, Vector3 max) { e = (max - min) * .5f; c = min + e; }
    public void Encapsulate(Vector3 p) => SetMinMax(Vector3.Min(min, p), Vector3.Max(max, p));
    public void Encapsulate(Bounds b) { Encapsulate(b.min); Encapsulate(b.max); }
    public void Expand(float amount) => e += Vector3.one * amount * .5f;
    public Vector3 ClosestPoint(Vector3 p) => Vector3.Max(min, Vector3.Min(max, p));
    public bool IntersectRay(Ray ray, out float distance) => Slab(ray.origin, ray.direction, min, max, out distance, out _);
    internal static bool Slab(Vector3 o, Vector3 d, Vector3 lo, Vector3 hi, out float distance, out int axis) {
      float near = float.NegativeInfinity, far = float.PositiveInfinity; distance = 0; axis = -1;
      for (int i = 0; i < 3; i++) {
        if (Math.Abs(d[i]) < 1e-9f) { if (o[i] < lo[i] || o[i] > hi[i]) return false; continue; }
        float t1 = (lo[i] - o[i]) / d[i], t2 = (hi[i] - o[i]) / d[i]; if (t1 > t2) (t1, t2) = (t2, t1);
        if (t1 > near) { near = t1; axis = i; }
        far = Math.Min(far, t2); if (near > far || far < 0) return false;
      }
      distance = Math.Max(0, near); if (near < 0) axis = -1; return true;
    }
    public override string ToString() => "Center: " + c + ", Extents: " + e;
  }

  public struct Ray {
    public Vector3 origin, direction;
    public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }
    public Vector3 GetPoint(float d) => origin + direction * d;
  }

  public struct Rect {
    public float x, y, width, height;
    public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    public Vector2 center => new(x + width / 2, y + height / 2);
  }

  public struct Color {
    public float r, g, b, a;
    public Color(float r, float g, float b, float a = 1) { this.r = r; this.g = g; this.b = b; this.a = a; }
    public static Color white => new(1, 1, 1);
    public static Color black => new(0, 0, 0);
    public static Color red => new(1, 0, 0);
    public static Color cyan => new(0, 1, 1);
    public static Color clear => new(0, 0, 0, 0);
    /// <summary>
    /// Channels are compared exactly here, while Unity's Color equality goes through Vector4 and
    /// treats colours whose difference has a squared length under 1e-10 as equal.
    /// </summary>
    public static bool operator ==(Color x, Color y) => x.r == y.r && x.g == y.g && x.b == y.b && x.a == y.a;
    public static bool operator !=(Color x, Color y) => !(x == y);
    public override bool Equals(object o) => o is Color c && c == this;
    public override int GetHashCode() => r.GetHashCode() ^ g.GetHashCode() << 2 ^ b.GetHashCode() >> 2 ^ a.GetHashCode() >> 1;
    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", r, g, b, a);
  }

  public static class Mathf {
    public const float PI = (float)Math.PI, Deg2Rad = PI / 180f, Rad2Deg = 180f / PI;
    public static float Min(float a, float b) => a < b ? a : b;
    /// <summary>
    /// An empty array throws InvalidOperationException here, through LINQ's Min, while Unity's
    /// Mathf.Min returns 0 for no values.
    /// </summary>
    public static float Min(params float[] values) => values.Min();
    public static float Max(float a, float b) => a > b ? a : b;
    /// <summary>
    /// An empty array throws InvalidOperationException here, through LINQ's Max, while Unity's
    /// Mathf.Max returns 0 for no values.
    /// </summary>
    public static float Max(params float[] values) => values.Max();
    public static int Min(int a, int b) => a < b ? a : b;
    public static int Max(int a, int b) => a > b ? a : b;
    public static float Abs(float v) => Math.Abs(v);
    public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
    public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
    public static float Clamp01(float v) => Clamp(v, 0, 1);
    public static float Sin(float v) => (float)Math.Sin(v);
    public static float Cos(float v) => (float)Math.Cos(v);
    public static int CeilToInt(float v) => (int)Math.Ceiling(v);
    public static int FloorToInt(float v) => (int)Math.Floor(v);
  }
}

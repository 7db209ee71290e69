// Stand-in for Unity's physics queries (UnityEngine): box, capsule and mesh colliders, ray casts, overlaps, ignored
// collision pairs, named layers, and Rigidbody values. There is no dynamics solver.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine {
  public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
  public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }
  [Flags] public enum RigidbodyConstraints { None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64, FreezeRotation = 112, FreezeAll = 126 }

  public struct RaycastHit {
    public Vector3 point, normal;
    public float distance;
    public Collider collider;
    public Rigidbody rigidbody => collider ? collider.attachedRigidbody : null;
    public Transform transform => collider ? collider.transform : null;
  }

  public abstract class Collider : Component {
    bool on = true;
    public bool enabled { get => on; set => on = value; }
    public bool isTrigger;
    public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
    internal bool Active => on && go && go.InScene;
    public Bounds bounds { get { var corners = Corners(); var b = new Bounds(corners[0], Vector3.zero); foreach (var p in corners) b.Encapsulate(p); return b; } }
    public bool Raycast(Ray ray, out RaycastHit hit, float maxDistance) {
      hit = default;
      if (!Active || !Cast(ray.origin, ray.direction, out float t, out var n) || t > maxDistance) return false;
      hit = new RaycastHit { point = ray.GetPoint(t), normal = n, distance = t, collider = this }; return true;
    }
    internal abstract bool Cast(Vector3 origin, Vector3 direction, out float distance, out Vector3 normal);
    internal abstract Vector3 Closest(Vector3 p);
    internal abstract Vector3[] Corners();
    internal virtual float Distance(Vector3 a, Vector3 b) => Geometry.SegmentTo(a, b, Closest);
    internal static Vector3 Normal(Matrix4x4 worldToLocal, Vector3 local) =>
      new Vector3(worldToLocal.m00 * local.x + worldToLocal.m10 * local.y + worldToLocal.m20 * local.z,
        worldToLocal.m01 * local.x + worldToLocal.m11 * local.y + worldToLocal.m21 * local.z,
        worldToLocal.m02 * local.x + worldToLocal.m12 * local.y + worldToLocal.m22 * local.z).normalized;
  }

  public class BoxCollider : Collider {
    public Vector3 center, size = Vector3.one;
    internal override bool Cast(Vector3 origin, Vector3 direction, out float distance, out Vector3 normal) {
      var w = transform.worldToLocalMatrix; normal = default; distance = 0;
      var o = w.MultiplyPoint3x4(origin); var d = w.MultiplyVector(direction);
      if (!Bounds.Slab(o, d, center - size * .5f, center + size * .5f, out distance, out int axis) || axis < 0) return false;
      var n = Vector3.zero; n[axis] = d[axis] > 0 ? -1 : 1; normal = Normal(w, n); return true;
    }
    internal override Vector3 Closest(Vector3 p) {
      var local = transform.InverseTransformPoint(p); var h = size * .5f;
      return transform.TransformPoint(Vector3.Max(center - h, Vector3.Min(center + h, local)));
    }
    internal override Vector3[] Corners() {
      var h = size * .5f; var list = new List<Vector3>();
      foreach (var x in new[] { -h.x, h.x }) foreach (var y in new[] { -h.y, h.y }) foreach (var z in new[] { -h.z, h.z }) list.Add(transform.TransformPoint(center + new Vector3(x, y, z)));
      return list.ToArray();
    }
  }

  public class CapsuleCollider : Collider {
    public Vector3 center;
    public float radius = .5f, height = 2;
    public int direction = 1;
    internal (Vector3 a, Vector3 b, float r) World() {
      var s = transform.lossyScale; var axis = Vector3.zero; axis[direction] = 1;
      float r = radius * Math.Max(Math.Abs(s[(direction + 1) % 3]), Math.Abs(s[(direction + 2) % 3]));
      float half = Math.Max(0, height * .5f * Math.Abs(s[direction]) - r);
      var c = transform.TransformPoint(center); var d = transform.TransformDirection(axis);
      return (c - d * half, c + d * half, r);
    }
    internal override bool Cast(Vector3 origin, Vector3 direction, out float distance, out Vector3 normal) {
      var (a, b, r) = World(); distance = float.PositiveInfinity; normal = default;
      if ((origin - Geometry.OnSegment(a, b, origin)).sqrMagnitude <= r * r) return false;
      foreach (var end in new[] { a, b }) if (Geometry.Sphere(origin, direction, end, r, out float t) && t < distance) distance = t;
      var axis = b - a; float len = axis.magnitude;
      if (len > 1e-6f) {
        axis /= len; var oc = origin - a;
        var dp = direction - axis * Vector3.Dot(direction, axis); var op = oc - axis * Vector3.Dot(oc, axis);
        float qa = dp.sqrMagnitude, qb = 2 * Vector3.Dot(dp, op), qc = op.sqrMagnitude - r * r;
        float disc = qb * qb - 4 * qa * qc;
        if (qc > 0 && qa > 1e-9f && disc >= 0) {
          float t = (-qb - (float)Math.Sqrt(disc)) / (2 * qa); float along = Vector3.Dot(oc + direction * t, axis);
          if (t >= 0 && along >= 0 && along <= len && t < distance) distance = t;
        }
      }
      if (float.IsInfinity(distance)) return false;
      var point = origin + direction * distance; normal = (point - Geometry.OnSegment(a, b, point)).normalized; return true;
    }
    internal override Vector3 Closest(Vector3 p) { var (a, b, r) = World(); var s = Geometry.OnSegment(a, b, p); var d = p - s; return d.magnitude <= r ? p : s + d.normalized * r; }
    internal override float Distance(Vector3 p, Vector3 q) { var (a, b, r) = World(); return Math.Max(0, Geometry.SegmentSegment(p, q, a, b) - r); }
    internal override Vector3[] Corners() { var (a, b, r) = World(); var e = Vector3.one * r; return new[] { a - e, a + e, b - e, b + e }; }
  }

  public class MeshCollider : Collider {
    public Mesh sharedMesh;
    /// <summary>
    /// The convex flag is never read, so casts and distances always use the individual triangles,
    /// while Unity tests a convex MeshCollider against the mesh's convex hull.
    /// </summary>
    public bool convex;
    IEnumerable<(Vector3, Vector3, Vector3)> Triangles() {
      if (!sharedMesh) yield break;
      var m = transform.localToWorldMatrix; var v = sharedMesh.vertices; var t = sharedMesh.triangles;
      for (int i = 0; i + 2 < t.Length; i += 3) yield return (m.MultiplyPoint3x4(v[t[i]]), m.MultiplyPoint3x4(v[t[i + 1]]), m.MultiplyPoint3x4(v[t[i + 2]]));
    }
    internal override bool Cast(Vector3 origin, Vector3 direction, out float distance, out Vector3 normal) {
      distance = float.PositiveInfinity; normal = default;
      foreach (var (a, b, c) in Triangles()) {
        var n = Vector3.Cross(b - a, c - a); if (Vector3.Dot(n, direction) >= 0) continue;
        if (Geometry.Triangle(origin, direction, a, b, c, out float t) && t < distance) { distance = t; normal = n.normalized; }
      }
      return !float.IsInfinity(distance);
    }
    internal override Vector3 Closest(Vector3 p) {
      Vector3 best = p; float d = float.PositiveInfinity;
      foreach (var (a, b, c) in Triangles()) { var q = Geometry.OnTriangle(p, a, b, c); float e = (q - p).sqrMagnitude; if (e < d) { d = e; best = q; } }
      return best;
    }
    internal override float Distance(Vector3 p, Vector3 q) {
      float best = float.PositiveInfinity;
      foreach (var (a, b, c) in Triangles()) best = Math.Min(best, Geometry.SegmentTo(p, q, x => Geometry.OnTriangle(x, a, b, c)));
      return best;
    }
    internal override Vector3[] Corners() { var list = Triangles().SelectMany(t => new[] { t.Item1, t.Item2, t.Item3 }).ToArray(); return list.Length > 0 ? list : new[] { transform.position }; }
  }

  public class Rigidbody : Component {
    public bool isKinematic, useGravity = true;
    /// <summary>
    /// Velocities, gravity, kinematic state and constraints are only stored: nothing integrates
    /// them, whereas Unity's simulation moves a non-kinematic body every fixed step.
    /// </summary>
    public Vector3 linearVelocity, angularVelocity;
    public RigidbodyConstraints constraints;
    public RigidbodyInterpolation interpolation;
    /// <summary>
    /// Setting the position moves the transform at once, while in Unity the transform takes the new
    /// body position only after the next physics step.
    /// </summary>
    public Vector3 position { get => transform.position; set => transform.position = value; }
    public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
    /// <summary>
    /// Empty in this stub, while Unity wakes a sleeping body here.
    /// </summary>
    public void WakeUp() { }
  }

  public static class LayerMask {
    static readonly string[] names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "effect", "character", "piece", "terrain", "item", "ghost", "character_net", "static_solid", "Default_small", "vehicle", "piece_nonsolid", "character_noenv", "viewblock", "character_ghost", "hitbox", "skybox", "WaterVolume", "smoke", "weapon", "blocker", "pathblocker", "", "", "" };
    public static int NameToLayer(string name) => Array.IndexOf(names, name);
    public static int GetMask(params string[] layers) => layers.Select(NameToLayer).Where(i => i >= 0).Aggregate(0, (m, i) => m | 1 << i);
  }

  public static class Physics {
    internal static readonly HashSet<(int, int)> ignored = new();
    static (int, int) Pair(Collider a, Collider b) => a.id < b.id ? (a.id, b.id) : (b.id, a.id);
    /// <summary>
    /// The pair is only recorded, and with no contacts simulated it changes nothing but what
    /// GetIgnoreCollision reports.
    /// </summary>
    public static void IgnoreCollision(Collider a, Collider b, bool ignore = true) { if (ignore) ignored.Add(Pair(a, b)); else ignored.Remove(Pair(a, b)); }
    public static bool GetIgnoreCollision(Collider a, Collider b) => ignored.Contains(Pair(a, b));
    /// <summary>
    /// Empty in this stub, because queries read each collider's transform when they run, while
    /// Unity copies changed transforms into its physics scene here.
    /// </summary>
    public static void SyncTransforms() { }
    /// <summary>
    /// UseGlobal always lets triggers through in this stub, while Unity follows
    /// Physics.queriesHitTriggers, which is true by default.
    /// </summary>
    static IEnumerable<Collider> Query(int mask, QueryTriggerInteraction triggers) =>
      Engine.Live<Collider>().Where(c => c.enabled && (mask & 1 << c.go.layer) != 0 && (!c.isTrigger || triggers != QueryTriggerInteraction.Ignore));
    public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = -1, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) {
      var ray = new Ray(origin, direction); var hits = new List<RaycastHit>();
      foreach (var c in Query(layerMask, queryTriggerInteraction)) if (c.Raycast(ray, out var hit, maxDistance)) hits.Add(hit);
      return hits.ToArray();
    }
    public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = -1, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
      Query(layerMask, queryTriggerInteraction).Where(c => c.Distance(position, position) <= radius).ToArray();
    public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = -1, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
      Query(layerMask, queryTriggerInteraction).Where(c => c.Distance(point0, point1) <= radius).ToArray();
  }

  static class Geometry {
    /// Distance from a segment to a convex shape given by its closest-point function: projects back and forth until the points settle.
    internal static float SegmentTo(Vector3 a, Vector3 b, Func<Vector3, Vector3> closest) {
      var q = OnSegment(a, b, closest((a + b) * .5f));
      for (int i = 0; i < 32; i++) { var next = OnSegment(a, b, closest(q)); if ((next - q).sqrMagnitude < 1e-10f) break; q = next; }
      return (closest(q) - q).magnitude;
    }
    internal static Vector3 OnSegment(Vector3 a, Vector3 b, Vector3 p) {
      var d = b - a; float l = d.sqrMagnitude; if (l < 1e-12f) return a;
      return a + d * Mathf.Clamp01(Vector3.Dot(p - a, d) / l);
    }
    internal static float SegmentSegment(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2) {
      Vector3 d1 = q1 - p1, d2 = q2 - p2, r = p1 - p2; float a = d1.sqrMagnitude, e = d2.sqrMagnitude, f = Vector3.Dot(d2, r), s, t;
      if (a < 1e-9f && e < 1e-9f) return r.magnitude;
      if (a < 1e-9f) { s = 0; t = Mathf.Clamp01(f / e); }
      else {
        float c = Vector3.Dot(d1, r);
        if (e < 1e-9f) { t = 0; s = Mathf.Clamp01(-c / a); }
        else {
          float b = Vector3.Dot(d1, d2), den = a * e - b * b;
          s = den > 1e-9f ? Mathf.Clamp01((b * f - c * e) / den) : 0; t = (b * s + f) / e;
          if (t < 0) { t = 0; s = Mathf.Clamp01(-c / a); } else if (t > 1) { t = 1; s = Mathf.Clamp01((b - c) / a); }
        }
      }
      return (p1 + d1 * s - (p2 + d2 * t)).magnitude;
    }
    internal static bool Sphere(Vector3 o, Vector3 d, Vector3 c, float r, out float t) {
      var m = o - c; float b = Vector3.Dot(m, d), q = m.sqrMagnitude - r * r; t = 0;
      if (q <= 0 || b > 0) return false;
      float disc = b * b - q; if (disc < 0) return false;
      t = -b - (float)Math.Sqrt(disc); return t >= 0;
    }
    internal static bool Triangle(Vector3 o, Vector3 d, Vector3 a, Vector3 b, Vector3 c, out float t) {
      t = 0; var e1 = b - a; var e2 = c - a; var p = Vector3.Cross(d, e2); float det = Vector3.Dot(e1, p);
      if (Math.Abs(det) < 1e-12f) return false;
      var s = o - a; float u = Vector3.Dot(s, p) / det; if (u < 0 || u > 1) return false;
      var q = Vector3.Cross(s, e1); float v = Vector3.Dot(d, q) / det; if (v < 0 || u + v > 1) return false;
      t = Vector3.Dot(e2, q) / det; return t >= 0;
    }
    internal static Vector3 OnTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c) {
      Vector3 ab = b - a, ac = c - a, ap = p - a; float d1 = Vector3.Dot(ab, ap), d2 = Vector3.Dot(ac, ap);
      if (d1 <= 0 && d2 <= 0) return a;
      var bp = p - b; float d3 = Vector3.Dot(ab, bp), d4 = Vector3.Dot(ac, bp);
      if (d3 >= 0 && d4 <= d3) return b;
      float vc = d1 * d4 - d3 * d2; if (vc <= 0 && d1 >= 0 && d3 <= 0) return a + ab * (d1 / (d1 - d3));
      var cp = p - c; float d5 = Vector3.Dot(ab, cp), d6 = Vector3.Dot(ac, cp);
      if (d6 >= 0 && d5 <= d6) return c;
      float vb = d5 * d2 - d1 * d6; if (vb <= 0 && d2 >= 0 && d6 <= 0) return a + ac * (d2 / (d2 - d6));
      float va = d3 * d6 - d5 * d4; if (va <= 0 && d4 - d3 >= 0 && d5 - d6 >= 0) return b + (c - b) * ((d4 - d3) / (d4 - d3 + d5 - d6));
      float den = 1 / (va + vb + vc); return a + ab * (vb * den) + ac * (vc * den);
    }
  }
}

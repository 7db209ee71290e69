// Stand-in for Unity's object model (UnityEngine): Object lifetime, GameObject, Component, Behaviour, MonoBehaviour,
// Transform hierarchy, Instantiate, Time and Application on a simulated clock.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine {
  public enum HideFlags { None = 0, HideInHierarchy = 1, DontSave = 52, HideAndDontSave = 61 }
  public enum FindObjectsSortMode { None, InstanceID }
  public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

  [AttributeUsage(AttributeTargets.Class)]
  public sealed class DefaultExecutionOrder : Attribute { public int order; public DefaultExecutionOrder(int order) { this.order = order; } }

  public class Object {
    static int ids;
    internal int id = ++ids;
    internal static int NextId() => ++ids;
    internal bool destroyed, doomed;
    string objectName = "";
    public virtual string name { get => objectName; set => objectName = value ?? ""; }
    public HideFlags hideFlags;
    public static implicit operator bool(Object o) => o is not null && !o.destroyed;
    public static bool operator ==(Object a, Object b) { bool x = a, y = b; return !x && !y || x && y && ReferenceEquals(a, b); }
    public static bool operator !=(Object a, Object b) => !(a == b);
    public override bool Equals(object o) => o is Object other ? this == other : o is null && !this;
    public override int GetHashCode() => id;
    public override string ToString() => name + " (" + GetType().Name + ")";
    public static void Destroy(Object o) => Engine.Destroy(o);
    /// <summary>
    /// The delay is ignored, so the object goes through the same path as an immediate Destroy,
    /// while Unity destroys it only after the given seconds.
    /// </summary>
    public static void Destroy(Object o, float delay) => Engine.Destroy(o);
    public static T Instantiate<T>(T original) where T : Object => Engine.Clone(original, null, null, null, true);
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Engine.Clone(original, null, position, rotation, true);
    public static T Instantiate<T>(T original, Transform parent) where T : Object => Engine.Clone(original, parent, null, null, false);
    public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => Engine.Clone(original, parent, null, null, worldPositionStays);
    /// <summary>
    /// The sort mode is ignored here, while Unity sorts the result by instance ID when InstanceID
    /// is passed.
    /// </summary>
    public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object => Engine.Live<T>().ToArray();
  }

  public sealed class GameObject : Object {
    internal readonly List<Component> components = new();
    internal bool asset, self = true;
    public int layer;
    public string tag = "Untagged";
    public GameObject() : this("New Game Object") { }
    public GameObject(string name) : this(name, Type.EmptyTypes) { }
    internal GameObject(string name, bool bare) { this.name = name; }
    public GameObject(string name, params Type[] components) {
      this.name = name; asset = Engine.assetScope > 0;
      var rect = components.Contains(typeof(RectTransform));
      var t = rect ? new RectTransform() : new Transform(); t.go = this; this.components.Add(t);
      Engine.objects.Add(this);
      foreach (var type in components) if (type != typeof(RectTransform) && type != typeof(Transform)) AddComponent(type);
    }
    public Transform transform => (Transform)components[0];
    public GameObject gameObject => this;
    public bool activeSelf => self;
    public bool activeInHierarchy => self && (transform.parentT == null || transform.parentT.go.activeInHierarchy);
    internal bool InScene { get { if (destroyed) return false; for (var t = transform; ; t = t.parentT) { if (!t.go.self) return false; if (t.parentT == null) return !t.go.asset; } } }
    public void SetActive(bool value) { if (self == value) return; var before = Engine.Snapshot(this); self = value; Engine.Activation(before); }
    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
    public Component AddComponent(Type type) {
      if (type == typeof(Transform) || type == typeof(RectTransform)) return transform;
      var c = (Component)Activator.CreateInstance(type, true); c.go = this; components.Add(c);
      Engine.Added(c); return c;
    }
    public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
    public Component GetComponent(Type type) => components.FirstOrDefault(c => c && type.IsInstanceOfType(c));
    public T[] GetComponents<T>() => components.Where(c => c && c is T).Cast<T>().ToArray();
    public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) {
      var list = new List<T>(); Collect(this, includeInactive, list); return list.ToArray();
    }
    static void Collect<T>(GameObject g, bool inactive, List<T> list) {
      if (!inactive && !g.activeInHierarchy) return;
      foreach (var c in g.components) if (c && c is T t) list.Add(t);
      foreach (var child in g.transform.children.ToArray()) if (child) Collect(child.go, inactive, list);
    }
    public T GetComponentInParent<T>(bool includeInactive = false) => GetComponentsInParent<T>(includeInactive).FirstOrDefault();
    public T[] GetComponentsInParent<T>(bool includeInactive = false) {
      var list = new List<T>();
      for (var t = transform; t != null; t = t.parentT) if (includeInactive || t.go.activeInHierarchy) list.AddRange(t.go.components.Where(c => c && c is T).Cast<T>());
      return list.ToArray();
    }
    /// <summary>
    /// Every primitive type gets a cube mesh and a BoxCollider here, while Unity gives each type
    /// its own mesh and a matching collider, such as a SphereCollider for Sphere or a
    /// CapsuleCollider for Capsule.
    /// </summary>
    public static GameObject CreatePrimitive(PrimitiveType type) {
      var g = new GameObject(type.ToString());
      g.AddComponent<MeshFilter>().sharedMesh = Mesh.Cube();
      g.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = "Default-Material" };
      g.AddComponent<BoxCollider>();
      return g;
    }
  }

  public class Component : Object {
    internal GameObject go;
    internal bool awoken, enabledCalled, started;
    public GameObject gameObject => go;
    public Transform transform => go.transform;
    public override string name { get => go ? go.name : base.name; set { if (go) go.name = value; } }
    public string tag { get => go.tag; set => go.tag = value; }
    public T GetComponent<T>() => go.GetComponent<T>();
    public Component GetComponent(Type type) => go.GetComponent(type);
    public T[] GetComponents<T>() => go.GetComponents<T>();
    public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
    public T GetComponentInParent<T>(bool includeInactive = false) => go.GetComponentInParent<T>(includeInactive);
    public T[] GetComponentsInParent<T>(bool includeInactive = false) => go.GetComponentsInParent<T>(includeInactive);
  }

  public class Behaviour : Component {
    bool on = true;
    public bool enabled { get => on; set { if (on == value) return; on = value; Engine.Toggled(this); } }
    public bool isActiveAndEnabled => on && go && go.activeInHierarchy;
  }

  public class Coroutine { internal readonly Stack<IEnumerator> stack = new(); internal MonoBehaviour owner; internal double until; internal Coroutine waiting; internal bool done; }
  public class YieldInstruction { }
  public sealed class WaitForSecondsRealtime : YieldInstruction { internal readonly float seconds; public WaitForSecondsRealtime(float time) { seconds = time; } }
  public sealed class WaitForSeconds : YieldInstruction { internal readonly float seconds; public WaitForSeconds(float time) { seconds = time; } }

  public class MonoBehaviour : Behaviour {
    public Coroutine StartCoroutine(IEnumerator routine) => Engine.Start(this, routine);
    public void Invoke(string method, float time) => Engine.invokes.Add(new Engine.Timed { Owner = this, Method = method, At = Time.timeAsDouble + time });
    public void InvokeRepeating(string method, float time, float repeatRate) => Engine.invokes.Add(new Engine.Timed { Owner = this, Method = method, At = Time.timeAsDouble + time, Every = repeatRate });
    public void CancelInvoke() => Engine.invokes.RemoveAll(c => c.Owner == this);
    public void CancelInvoke(string method) => Engine.invokes.RemoveAll(c => c.Owner == this && c.Method == method);
  }

  public class Transform : Component, IEnumerable {
    internal Vector3 lp, ls = Vector3.one;
    internal Quaternion lr = Quaternion.identity;
    internal Transform parentT;
    internal List<Transform> children = new();
    public Vector3 localPosition { get => lp; set => lp = value; }
    public Quaternion localRotation { get => lr; set => lr = value; }
    public Vector3 localScale { get => ls; set => ls = value; }
    public Vector3 position { get => parentT ? parentT.localToWorldMatrix.MultiplyPoint3x4(lp) : lp; set => lp = parentT ? parentT.InverseTransformPoint(value) : value; }
    public Quaternion rotation { get => parentT ? parentT.rotation * lr : lr; set => lr = parentT ? Quaternion.Inverse(parentT.rotation) * value : value; }
    public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
    public Vector3 lossyScale => parentT ? Vector3.Scale(parentT.lossyScale, ls) : ls;
    public Vector3 forward => rotation * Vector3.forward;
    public Vector3 right => rotation * Vector3.right;
    public Vector3 up => rotation * Vector3.up;
    public Transform parent { get => parentT; set => SetParent(value); }
    public Transform root => parentT ? parentT.root : this;
    public Matrix4x4 localToWorldMatrix => parentT ? parentT.localToWorldMatrix * Matrix4x4.TRS(lp, lr, ls) : Matrix4x4.TRS(lp, lr, ls);
    public Matrix4x4 worldToLocalMatrix {
      get {
        var q = Quaternion.Inverse(lr); var inv = new Vector3(1 / ls.x, 1 / ls.y, 1 / ls.z);
        var m = Matrix4x4.Basis(Vector3.Scale(q * Vector3.right, inv), Vector3.Scale(q * Vector3.up, inv), Vector3.Scale(q * Vector3.forward, inv));
        var t = -m.MultiplyVector(lp); m.m03 = t.x; m.m13 = t.y; m.m23 = t.z;
        return parentT ? m * parentT.worldToLocalMatrix : m;
      }
    }
    public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
    public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
    public Vector3 InverseTransformVector(Vector3 v) => worldToLocalMatrix.MultiplyVector(v);
    public Vector3 TransformDirection(Vector3 v) => rotation * v;
    public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
    public void LookAt(Vector3 target) { var d = target - position; if (d.sqrMagnitude > 0) rotation = Quaternion.LookRotation(d); }
    public void LookAt(Transform target) => LookAt(target.position);
    public void SetParent(Transform p) => SetParent(p, true);
    public void SetParent(Transform p, bool worldPositionStays) {
      if (p == parentT) return;
      var before = Engine.Snapshot(go);
      Vector3 wp = position, scale = lossyScale; Quaternion wr = rotation;
      parentT?.children.Remove(this); parentT = p; p?.children.Add(this);
      if (worldPositionStays) { position = wp; rotation = wr; var ps = p ? p.lossyScale : Vector3.one; ls = new Vector3(scale.x / ps.x, scale.y / ps.y, scale.z / ps.z); }
      Engine.Activation(before);
    }
    public void SetAsFirstSibling() { if (!parentT) return; parentT.children.Remove(this); parentT.children.Insert(0, this); }
    public bool IsChildOf(Transform p) { for (var t = this; t != null; t = t.parentT) if (t == p) return true; return false; }
    public Transform Find(string path) {
      var t = this;
      foreach (var part in path.Split('/')) { t = t.children.FirstOrDefault(c => c && c.go.name == part); if (t == null) return null; }
      return t;
    }
    public IEnumerator GetEnumerator() => children.Where(c => c).ToList().GetEnumerator();
  }

  public static class Time {
    internal static double now;
    /// <summary>
    /// This property is read-only and comes from the engine's fixed frame step, while Unity's
    /// Time.fixedDeltaTime can also be set.
    /// </summary>
    public static float fixedDeltaTime => Engine.FrameStep;
    public static float time => (float)now;
    public static double timeAsDouble => now;
    /// <summary>
    /// The unscaled and realtime clocks all read the same simulated time as Time.time, while in
    /// Unity realtimeSinceStartup follows wall-clock time.
    /// </summary>
    public static float unscaledTime => (float)now;
    public static float realtimeSinceStartup => (float)now;
    public static double realtimeSinceStartupAsDouble => now;
  }

  public static class Application {
    public static bool isBatchMode => Environment.GetCommandLineArgs().Contains("-batchmode");
    public static void Quit() => Quit(0);
    public static void Quit(int exitCode) { if (Engine.ExitCode != null) return; Engine.ExitCode = exitCode; foreach (var b in Engine.Live<MonoBehaviour>()) Engine.Call(b, "OnApplicationQuit"); }
  }

  public static class Resources {
    /// <summary>
    /// Only components on registered GameObjects are searched here, so asking for GameObject
    /// itself, or for any non-component type, returns an empty array, while Unity returns every
    /// loaded object of the type, including GameObjects and assets.
    /// </summary>
    public static T[] FindObjectsOfTypeAll<T>() where T : Object => Engine.objects.Where(g => g).SelectMany(g => g.components).OfType<T>().Where(c => c).ToArray();
  }
}

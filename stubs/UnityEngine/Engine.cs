// Stand-in for Unity's frame loop (UnityEngine), which Unity runs without a public name: only the stand-in has this
// class. Each Step advances the simulated clock by one fixed step and calls Start, FixedUpdate, Update, coroutines,
// Invoke, LateUpdate, then ends the frame by destroying what was destroyed during it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine {
  public static class Engine {
    public static float FrameStep = .02f;
    public static int? ExitCode;
    public static readonly List<Exception> Exceptions = new();
    internal static readonly List<GameObject> objects = new();
    internal static readonly List<MonoBehaviour> behaviours = new();
    internal static readonly List<Coroutine> routines = new();
    internal static readonly List<Timed> invokes = new();
    static readonly List<Object> doomed = new();
    internal static int assetScope;
    internal sealed class Timed { internal MonoBehaviour Owner; internal string Method; internal double At; internal float Every = -1; }

    /// Objects created inside the scope are assets (prefabs): no life cycle, no physics, not found in the scene.
    public static IDisposable AssetScope() { assetScope++; return new Scope(); }
    sealed class Scope : IDisposable { bool done; public void Dispose() { if (!done) assetScope--; done = true; } }

    public static void Step() {
      Time.now += FrameStep;
      var list = Ordered();
      foreach (var b in list) if (Live(b) && !b.started) { b.started = true; Call(b, "Start"); }
      // FixedUpdate runs exactly once per Step, with the same fixed time step each time, where
      // Unity may run it zero or several times in a frame.
      foreach (var b in list) if (Live(b)) Call(b, "FixedUpdate");
      foreach (var b in list) if (Live(b)) Call(b, "Update");
      foreach (var r in routines.ToArray()) Advance(r);
      routines.RemoveAll(r => r.done);
      foreach (var c in invokes.ToArray()) {
        if (!c.Owner) { invokes.Remove(c); continue; }
        if (c.At > Time.now || !c.Owner.isActiveAndEnabled) continue;
        if (c.Every < 0) invokes.Remove(c); else c.At += Math.Max(c.Every, FrameStep);
        Call(c.Owner, c.Method);
      }
      foreach (var b in list) if (Live(b)) Call(b, "LateUpdate");
      EndFrame(); Input.Release();
    }
    public static void Run(float seconds) { for (int i = Math.Max(1, (int)Math.Ceiling(seconds / FrameStep - 1e-4)); i > 0; i--) Step(); }

    /// Destroys every scene object and asset and clears the registries, as when the process ends.
    public static void Reset() {
      foreach (var g in objects.ToArray()) if (g && g.transform.parentT == null) Destroy(g);
      EndFrame();
      objects.Clear(); behaviours.Clear(); routines.Clear(); invokes.Clear(); doomed.Clear(); Exceptions.Clear(); ExitCode = null;
      Physics.ignored.Clear(); Input.Release();
    }

    static bool Live(MonoBehaviour b) => b && b.enabled && b.awoken && b.go.InScene;
    static List<MonoBehaviour> Ordered() {
      behaviours.RemoveAll(b => !b);
      // Behaviours with equal execution order run in the order they were added, which Unity leaves
      // undefined.
      return behaviours.Select((b, i) => (b, i)).OrderBy(x => Order(x.b.GetType())).ThenBy(x => x.i).Select(x => x.b).ToList();
    }
    static readonly Dictionary<Type, int> orders = new();
    static int Order(Type t) { if (!orders.TryGetValue(t, out int o)) orders[t] = o = t.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0; return o; }

    static readonly Dictionary<(Type, string), MethodInfo> methods = new();
    internal static void Call(Component c, string name) {
      var type = c.GetType();
      if (!methods.TryGetValue((type, name), out var m)) {
        for (var t = type; t != null && m == null; t = t.BaseType) m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
        methods[(type, name)] = m;
      }
      if (m == null) return;
      try { var result = m.Invoke(c, null); if (result is IEnumerator e && c is MonoBehaviour mb) Start(mb, e); }
      catch (TargetInvocationException e) { Report(c, name, e.InnerException); }
    }
    static void Report(Component c, string name, Exception e) { Exceptions.Add(e); System.Console.Error.WriteLine("Exception in " + c.GetType().Name + "." + name + ": " + e); }

    internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine) {
      var r = new Coroutine { owner = owner }; r.stack.Push(routine); routines.Add(r); Advance(r, true); return r;
    }
    static void Advance(Coroutine r, bool first = false) {
      if (r.done) return;
      // An owner that has left the scene only pauses its coroutine, which resumes when the object
      // is active again. Unity stops every coroutine of a deactivated object.
      if (!r.owner || !r.owner.go.InScene) { r.done = !r.owner; return; }
      if (!first && (r.until > Time.now || r.waiting != null && !r.waiting.done)) return;
      r.waiting = null;
      while (r.stack.Count > 0) {
        var top = r.stack.Peek(); bool more;
        try { more = top.MoveNext(); } catch (Exception e) { Report(r.owner, "coroutine", e); r.done = true; return; }
        if (!more) { r.stack.Pop(); continue; }
        switch (top.Current) {
          // Realtime waits count simulated time here, the same as WaitForSeconds.
          case WaitForSecondsRealtime w: r.until = Time.now + w.seconds - 1e-6; return;
          case WaitForSeconds w: r.until = Time.now + w.seconds - 1e-6; return;
          case IEnumerator nested: r.stack.Push(nested); continue;
          case Coroutine other: r.waiting = other; return;
          // Any other yield, including WaitForFixedUpdate and WaitForEndOfFrame, resumes at the
          // next Step after Update, not at the points in the frame where Unity resumes them.
          default: return;
        }
      }
      r.done = true;
    }

    // Life cycle: Awake when a component exists on an active scene object, OnEnable/OnDisable as it turns on and off.
    internal static void Added(Component c) {
      if (c is MonoBehaviour b) behaviours.Add(b);
      if (c.go.InScene) Wake(c);
    }
    static void Wake(Component c) {
      if (!c.awoken) { c.awoken = true; Call(c, "Awake"); }
      if (c is Behaviour b && b && b.enabled && !b.enabledCalled && b.go.InScene) { b.enabledCalled = true; Call(b, "OnEnable"); }
    }
    static void Sleep(Component c) { if (c is Behaviour b && b.enabledCalled) { b.enabledCalled = false; Call(b, "OnDisable"); } }
    internal static void Toggled(Behaviour b) { if (!b.go || !b.go.InScene) return; if (b.enabled) Wake(b); else Sleep(b); }
    internal static List<(GameObject, bool)> Snapshot(GameObject root) { var list = new List<(GameObject, bool)>(); Walk(root, g => list.Add((g, g.InScene))); return list; }
    internal static void Activation(List<(GameObject g, bool was)> before) {
      foreach (var (g, was) in before) {
        bool now = g.InScene; if (now == was) continue;
        foreach (var c in g.components.ToArray()) if (c) { if (now) Wake(c); else Sleep(c); }
      }
    }
    static void Walk(GameObject g, Action<GameObject> action) { action(g); foreach (var t in g.transform.children.ToArray()) if (t) Walk(t.go, action); }

    internal static void Destroy(Object o) { if (o && !o.doomed) { o.doomed = true; doomed.Add(o); } }
    static void EndFrame() {
      while (doomed.Count > 0) { var batch = doomed.ToArray(); doomed.Clear(); foreach (var o in batch) DestroyNow(o); }
    }
    internal static void DestroyNow(Object o) {
      if (!o) return;
      if (o is GameObject g) {
        foreach (var t in g.transform.children.ToArray()) DestroyNow(t.go);
        foreach (var c in g.components.ToArray()) if (c) End(c);
        g.transform.parentT?.children.Remove(g.transform); g.destroyed = true; objects.Remove(g);
      } else if (o is Component c) {
        if (c is Transform) { DestroyNow(c.go); return; }
        End(c); c.go.components.Remove(c);
      } else o.destroyed = true;
    }
    static void End(Component c) { if (c.go.InScene) Sleep(c); if (c.awoken) Call(c, "OnDestroy"); c.destroyed = true; }

    internal static List<T> Live<T>() {
      var list = new List<T>();
      foreach (var g in objects) if (g.InScene) foreach (var c in g.components) if (c is T t && c) list.Add(t);
      return list;
    }

    // Instantiate: copies the hierarchy and its components, points references into the original at the copies, then wakes the copy.
    internal static T Clone<T>(T original, Transform parent, Vector3? position, Quaternion? rotation, bool stays) where T : Object {
      if (original is not GameObject && original is not Component) throw new NotSupportedException("Instantiate of " + original?.GetType().Name);
      var source = original is Component oc ? oc.go : (GameObject)(Object)original;
      var map = new Dictionary<Object, Object>();
      var copy = Copy(source, map);
      copy.name = source.name + "(Clone)";
      copy.asset = assetScope > 0;
      foreach (var c in map.Values.OfType<Component>().ToArray()) Remap(c, map);
      if (parent) { copy.transform.parentT = parent; parent.children.Add(copy.transform); if (stays) { var t = source.transform; copy.transform.position = t.position; copy.transform.rotation = t.rotation; } }
      if (position.HasValue) copy.transform.position = position.Value;
      if (rotation.HasValue) copy.transform.rotation = rotation.Value;
      objects.AddRange(map.Values.OfType<GameObject>());
      foreach (var b in map.Values.OfType<MonoBehaviour>()) behaviours.Add(b);
      if (copy.InScene) Walk(copy, g => { if (g.InScene) foreach (var c in g.components.ToArray()) if (c) Wake(c); });
      return original is Component ? (T)map[original] : (T)(Object)copy;
    }
    static readonly MethodInfo shallow = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
    static GameObject Copy(GameObject g, Dictionary<Object, Object> map) {
      var copy = new GameObject(g.name, true);
      copy.layer = g.layer; copy.tag = g.tag; copy.self = g.self; copy.hideFlags = g.hideFlags;
      map[g] = copy;
      foreach (var c in g.components) {
        if (!c) continue;
        // MemberwiseClone copies every field, private and non-serialized ones included, where
        // Unity's Instantiate copies only serialized fields and leaves the rest at their initial
        // values.
        var d = (Component)shallow.Invoke(c, null);
        d.id = Object.NextId(); d.go = copy; d.awoken = d.enabledCalled = d.started = false; d.doomed = false;
        if (d is Transform t) { t.children = new List<Transform>(); t.parentT = null; }
        if (d is ICloneState s) s.CloneState();
        copy.components.Add(d); map[c] = d;
      }
      foreach (var child in g.transform.children) {
        if (!child) continue;
        var cc = Copy(child.go, map); cc.transform.parentT = copy.transform; copy.transform.children.Add(cc.transform);
      }
      return copy;
    }
    static void Remap(Component c, Dictionary<Object, Object> map) {
      for (var type = c.GetType(); type != null && type != typeof(Component); type = type.BaseType)
        foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)) {
          if (f.IsInitOnly && f.DeclaringType.Assembly != typeof(Engine).Assembly) continue;
          var v = f.GetValue(c);
          // Only single fields and arrays are pointed at the copies. A List of references keeps
          // pointing at the original objects, while Unity remaps serialized lists too.
          if (v is Object o && map.TryGetValue(o, out var m)) f.SetValue(c, m);
          else if (v is Object[] array && array.Any(x => x is not null && map.ContainsKey(x))) {
            var copy = (Object[])array.Clone(); for (int i = 0; i < copy.Length; i++) if (copy[i] is not null && map.TryGetValue(copy[i], out var n)) copy[i] = n; f.SetValue(c, copy);
          }
        }
    }
  }

  /// Components whose private state must not be shared between an original and its Instantiate copy.
  internal interface ICloneState { void CloneState(); }
}

// Stand-in for Valheim's network layer (assembly_valheim, global namespace): ZPackage, ZDOID, ZDO, ZDOMan, ZNet,
// ZNetPeer, ZRoutedRpc, ZNetView, ZNetScene and the transform/animation sync. One game per process: a call addressed
// to this session runs at once; a call addressed to another peer waits in ZRoutedRpc.Outbox.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

/// <summary>
/// Keeps every networked object as a ZDO in ZDOMan under hashed keys. A ZNetView's Awake either
/// adopts the ZDO that ZNetScene.CreateObject placed in m_initZDO or creates a new one.
/// ZNetScene.Update spawns a prefab for each ZDO not yet Created and drops views whose ZDO has
/// died. The server's ZNet loads the world file in Awake and writes it on quit, leaving out
/// non-persistent ZDOs and session-only keys.
/// </summary>
public struct Vector2i {
  public int x, y;
  public Vector2i(int x, int y) { this.x = x; this.y = y; }
  public override string ToString() => x + "," + y;
}

public static class StringExtensionMethods {
  public static int GetStableHashCode(this string text) {
    unchecked { int a = 5381, b = a; for (int i = 0; i < text.Length; i += 2) { a = (a << 5) + a ^ text[i]; if (i + 1 < text.Length) b = (b << 5) + b ^ text[i + 1]; } return a + b * 1566083941; }
  }
}

public class ZPackage {
  readonly MemoryStream stream = new();
  readonly BinaryWriter writer;
  readonly BinaryReader reader;
  public ZPackage() { writer = new BinaryWriter(stream, Encoding.UTF8); reader = new BinaryReader(stream, Encoding.UTF8); }
  public ZPackage(byte[] data) : this() { writer.Write(data); stream.Position = 0; }
  public void Write(int v) => writer.Write(v);
  public void Write(long v) => writer.Write(v);
  public void Write(float v) => writer.Write(v);
  public void Write(bool v) => writer.Write(v);
  public void Write(string v) => writer.Write(v ?? "");
  public void Write(ZDOID v) { writer.Write(v.UserID); writer.Write(v.ID); }
  public void Write(Vector3 v) { writer.Write(v.x); writer.Write(v.y); writer.Write(v.z); }
  public int ReadInt() => reader.ReadInt32();
  public long ReadLong() => reader.ReadInt64();
  public float ReadSingle() => reader.ReadSingle();
  public bool ReadBool() => reader.ReadBoolean();
  public string ReadString() => reader.ReadString();
  public ZDOID ReadZDOID() => new(reader.ReadInt64(), reader.ReadUInt32());
  public Vector3 ReadVector3() => new(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
  public byte[] GetArray() => stream.ToArray();
  public int GetPos() => (int)stream.Position;
  public int Size() => (int)stream.Length;
}

public struct ZDOID : IEquatable<ZDOID> {
  public long UserID; public uint ID;
  public static readonly ZDOID None = default;
  public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
  public static bool operator ==(ZDOID a, ZDOID b) => a.UserID == b.UserID && a.ID == b.ID;
  public static bool operator !=(ZDOID a, ZDOID b) => !(a == b);
  public bool Equals(ZDOID other) => this == other;
  public override bool Equals(object o) => o is ZDOID z && z == this;
  public override int GetHashCode() => UserID.GetHashCode() ^ ID.GetHashCode();
  public override string ToString() => UserID + ":" + ID;
}

public static class ZDOVars {
  public static readonly int s_follow = "follow".GetStableHashCode(), s_tamedName = "TamedName".GetStableHashCode(), s_tamedNameAuthor = "TamedNameAuthor".GetStableHashCode(),
    s_creator = "creator".GetStableHashCode(), s_creatorIndex = "creatorIndex".GetStableHashCode(), s_health = "health".GetStableHashCode(), s_maxHealth = "max_health".GetStableHashCode(),
    s_playerID = "playerID".GetStableHashCode(), s_playerName = "playerName".GetStableHashCode(), s_tamed = "tamed".GetStableHashCode(), s_pregnant = "pregnant".GetStableHashCode(),
    s_sleeping = "sleeping".GetStableHashCode(), s_enabled = "enabled".GetStableHashCode(), s_permitted = "permitted".GetStableHashCode(), s_items = "items".GetStableHashCode(),
    s_inUse = "InUse".GetStableHashCode(), s_haveSaddleHash = "HaveSaddle".GetStableHashCode(), s_tameLastFeeding = "TameLastFeeding".GetStableHashCode(),
    s_level = "level".GetStableHashCode(), s_spawnTime = "spawntime".GetStableHashCode(), s_rider = "user".GetStableHashCode();
}

public class ZDO {
  public ZDOID m_uid;
  public bool Created;
  internal readonly Dictionary<int, object> values = new();
  internal readonly HashSet<int> session = new();
  internal bool alive = true, persistent = true;
  long owner; int prefab; Vector3 position; Quaternion rotation = Quaternion.identity;
  public ZDO(ZDOID id) { m_uid = id; }
  public bool IsValid() => alive;
  T Get<T>(int hash, T fallback) => values.TryGetValue(hash, out var v) && v is T t ? t : fallback;
  public string GetString(string key, string defaultValue = "") => Get(key.GetStableHashCode(), defaultValue);
  public string GetString(int hash, string defaultValue = "") => Get(hash, defaultValue);
  public int GetInt(string key, int defaultValue = 0) => Get(key.GetStableHashCode(), defaultValue);
  public int GetInt(int hash, int defaultValue = 0) => Get(hash, defaultValue);
  public long GetLong(string key, long defaultValue = 0) => Get(key.GetStableHashCode(), defaultValue);
  public long GetLong(int hash, long defaultValue = 0) => Get(hash, defaultValue);
  public float GetFloat(string key, float defaultValue = 0) => Get(key.GetStableHashCode(), defaultValue);
  public float GetFloat(int hash, float defaultValue = 0) => Get(hash, defaultValue);
  public bool GetBool(string key, bool defaultValue = false) => Get(key.GetStableHashCode(), defaultValue);
  public bool GetBool(int hash, bool defaultValue = false) => Get(hash, defaultValue);
  public Vector3 GetVec3(string key, Vector3 defaultValue) => Get(key.GetStableHashCode(), defaultValue);
  public Vector3 GetVec3(int hash, Vector3 defaultValue) => Get(hash, defaultValue);
  public ZDOID GetZDOID(string key) => Get(key.GetStableHashCode(), ZDOID.None);
  public byte[] GetByteArray(string key, byte[] defaultValue = null) => Get(key.GetStableHashCode(), defaultValue);
  public byte[] GetByteArray(int hash, byte[] defaultValue = null) => Get(hash, defaultValue);
  void Put(int hash, object value) { values[hash] = value; }
  public void Set(string key, string value) => Put(key.GetStableHashCode(), value);
  public void Set(string key, int value) => Put(key.GetStableHashCode(), value);
  public void Set(string key, long value) => Put(key.GetStableHashCode(), value);
  public void Set(string key, float value) => Put(key.GetStableHashCode(), value);
  public void Set(string key, bool value) => Put(key.GetStableHashCode(), value);
  public void Set(string key, Vector3 value) => Put(key.GetStableHashCode(), value);
  public void Set(string key, ZDOID value) => Put(key.GetStableHashCode(), value);
  public void Set(string key, byte[] value) => Put(key.GetStableHashCode(), value);
  public void Set(int hash, string value) => Put(hash, value);
  public void Set(int hash, int value, bool okForNotOwner = false) => Put(hash, value);
  public void Set(int hash, long value) => Put(hash, value);
  public void Set(int hash, float value) => Put(hash, value);
  public void Set(int hash, bool value) => Put(hash, value);
  public void Set(int hash, Vector3 value) => Put(hash, value);
  public void Set(int hash, byte[] value) => Put(hash, value);
  /// Marks a value as belonging to this session only: it is not written when the world is saved.
  public void AddSessionHash(int hash) => session.Add(hash);
  public Vector3 GetPosition() => position;
  public void SetPosition(Vector3 p) => position = p;
  public Quaternion GetRotation() => rotation;
  public void SetRotation(Quaternion r) => rotation = r;
  public int GetPrefab() => prefab;
  public void SetPrefab(int hash) => prefab = hash;
  public long GetOwner() => owner;
  public void SetOwner(long uid) => owner = uid;
  public bool IsOwner() => owner == ZDOMan.GetSessionID();

  internal void Save(BinaryWriter w) {
    w.Write(prefab); w.Write(position.x); w.Write(position.y); w.Write(position.z); w.Write(rotation.x); w.Write(rotation.y); w.Write(rotation.z); w.Write(rotation.w);
    var kept = values.Where(v => !session.Contains(v.Key)).ToArray(); w.Write(kept.Length);
    foreach (var (key, value) in kept.Select(x => (x.Key, x.Value))) {
      w.Write(key);
      switch (value) {
        case string s: w.Write((byte)0); w.Write(s); break;
        case int i: w.Write((byte)1); w.Write(i); break;
        case long l: w.Write((byte)2); w.Write(l); break;
        case float f: w.Write((byte)3); w.Write(f); break;
        case bool b: w.Write((byte)4); w.Write(b); break;
        case Vector3 v: w.Write((byte)5); w.Write(v.x); w.Write(v.y); w.Write(v.z); break;
        case ZDOID z: w.Write((byte)6); w.Write(z.UserID); w.Write(z.ID); break;
        case byte[] a: w.Write((byte)7); w.Write(a.Length); w.Write(a); break;
      }
    }
  }
  internal void Load(BinaryReader r) {
    prefab = r.ReadInt32(); position = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()); rotation = new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
    for (int n = r.ReadInt32(); n > 0; n--) {
      int key = r.ReadInt32();
      values[key] = r.ReadByte() switch {
        0 => r.ReadString(), 1 => r.ReadInt32(), 2 => r.ReadInt64(), 3 => r.ReadSingle(), 4 => r.ReadBoolean(),
        5 => new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()), 6 => new ZDOID(r.ReadInt64(), r.ReadUInt32()), _ => (object)r.ReadBytes(r.ReadInt32())
      };
    }
  }
}

public struct SimulationDistance {
  public int Area, Distant;
  public SimulationDistance(int area, int distant, bool includeEdges) { Area = area; Distant = distant; }
}

public class ZDOMan {
  public static ZDOMan instance;
  static long m_sessionID;
  uint next;
  readonly Dictionary<ZDOID, ZDO> m_objectsByID = new();
  readonly Dictionary<ZDOID, long> m_deadZDOs = new();
  public Action<ZDO> m_onZDODestroyed;
  public ZDOMan(long sessionID) { m_sessionID = sessionID; instance = this; }
  public static long GetSessionID() => m_sessionID;
  public ZDO CreateNewZDO(Vector3 position, int prefabHash) {
    var z = new ZDO(new ZDOID(m_sessionID, ++next)); z.SetPosition(position); z.SetPrefab(prefabHash); z.SetOwner(m_sessionID);
    m_objectsByID[z.m_uid] = z; return z;
  }
  public ZDO GetZDO(ZDOID id) => id != ZDOID.None && m_objectsByID.TryGetValue(id, out var z) ? z : null;
  public void DestroyZDO(ZDO z) {
    if (z == null || !m_objectsByID.Remove(z.m_uid)) return;
    z.alive = false; m_deadZDOs[z.m_uid] = ZNet.instance ? ZNet.instance.GetTime().Ticks : 0;
    m_onZDODestroyed?.Invoke(z);
  }
  /// Sends the object's current values to a peer. In one process every peer reads the same ZDO, so nothing travels.
  public void ForceSendZDO(long peerID, ZDOID id) { }
  public void FindSectorObjects(Vector2i sector, SimulationDistance area, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects) {
    foreach (var z in m_objectsByID.Values) {
      var zone = ZoneSystem.GetZone(z.GetPosition()); int d = Math.Max(Math.Abs(zone.x - sector.x), Math.Abs(zone.y - sector.y));
      if (d <= area.Area) sectorObjects.Add(z); else if (d <= area.Area + area.Distant) distantSectorObjects?.Add(z);
    }
  }
  public void Save(BinaryWriter writer) {
    var saved = m_objectsByID.Values.Where(z => z.persistent).ToArray(); writer.Write(saved.Length);
    foreach (var z in saved) z.Save(writer);
  }
  /// Reads a saved world as after a restart: the saved objects come back under new ids and get new instances.
  [MethodImpl(MethodImplOptions.NoInlining)]
  public void Load(BinaryReader reader, int version) {
    foreach (var z in m_objectsByID.Values.Where(z => z.persistent).ToArray()) { m_objectsByID.Remove(z.m_uid); z.alive = false; }
    if (ZNetScene.instance) ZNetScene.instance.RemoveDeadInstances();
    loading.Clear();
    for (int n = reader.ReadInt32(); n > 0; n--) { var z = new ZDO(new ZDOID(m_sessionID, ++next)); z.Load(reader); z.SetOwner(m_sessionID); loading.Add(z); }
    LoadChunks();
  }
  readonly List<ZDO> loading = new();
  [MethodImpl(MethodImplOptions.NoInlining)]
  public void LoadChunks() { foreach (var z in loading) m_objectsByID[z.m_uid] = z; loading.Clear(); }
  internal IEnumerable<ZDO> All => m_objectsByID.Values;
}

public class ZNetPeer { public long m_uid; public ZDOID m_characterID; }

public enum OnlineBackendType { Steamworks, PlayFab, CustomSocket }

public class ZNet : MonoBehaviour {
  public static ZNet instance;
  public static OnlineBackendType m_onlineBackend;
  static bool m_isServer = true;
  static World m_world;
  List<ZNetPeer> m_peers = new();
  Vector3 reference;
  static readonly DateTime epoch = new(2026, 1, 1);
  /// <summary>
  /// Only the server flag and the world are kept. The open, public, name and password arguments are
  /// ignored in this stub, while Valheim's stores them for hosting.
  /// </summary>
  public static void SetServer(bool server, bool openServer, bool publicServer, string serverName, string password, World world) { m_isServer = server; m_world = world; }
  public static void ResetServerHost() { }
  void Awake() {
    instance = this; m_world ??= new World("World", "seed");
    new ZDOMan(DateTime.Now.Ticks & 0x7fffffffffff | 1); new ZRoutedRpc(m_isServer);
    if (m_isServer && File.Exists(WorldFile)) using (var reader = new BinaryReader(File.OpenRead(WorldFile))) ZDOMan.instance.Load(reader, reader.ReadInt32());
  }
  string WorldFile => Path.Combine(Utils.GetSaveDataPath(m_world.m_fileSource), "worlds_local", m_world.m_name + ".db");
  /// The server writes its world's objects to the save folder when the game quits.
  void OnApplicationQuit() {
    if (!m_isServer || ZDOMan.instance == null) return;
    m_world.SaveMeta();
    using var writer = new BinaryWriter(File.Create(WorldFile)); writer.Write(1); ZDOMan.instance.Save(writer);
  }
  void Start() => Jotunn.Managers.SynchronizationManager.Synchronize();
  void OnDestroy() { if (instance == this) { instance = null; ZDOMan.instance = null; ZRoutedRpc.instance = null; } }
  public bool IsServer() => m_isServer;
  /// <summary>
  /// Always false in this stub, where Valheim's reports whether the game runs as a dedicated
  /// server.
  /// </summary>
  public bool IsDedicated() => false;
  public long GetWorldUID() => m_world?.m_uid ?? 0;
  public DateTime GetTime() => epoch.AddTicks((long)(Time.timeAsDouble * TimeSpan.TicksPerSecond));
  public ZNetPeer GetServerPeer() => m_isServer ? null : m_peers.FirstOrDefault();
  public ZNetPeer GetPeer(long uid) => m_peers.FirstOrDefault(p => p.m_uid == uid);
  public List<ZNetPeer> GetPeers() => m_peers;
  /// <summary>
  /// Only stores the position, which nothing here reads; in Valheim it decides which zones around
  /// it stay active.
  /// </summary>
  public void SetReferencePosition(Vector3 position) => reference = position;
}

public class ZRoutedRpc {
  public const long Everybody = 0;
  public static ZRoutedRpc instance;
  readonly Dictionary<int, Action<long, object[]>> m_functions = new();
  readonly Dictionary<int, string> names = new();
  /// Only the stand-in has this: what this process addressed to other peers, in order, for a test to read and deliver.
  public readonly List<(long target, string method, object[] parameters)> Outbox = new();
  /// <summary>
  /// The server flag is ignored in this stub, while Valheim's keeps it to route calls through the
  /// server.
  /// </summary>
  public ZRoutedRpc(bool server) { instance = this; }
  public void Register(string name, Action<long> f) => Add(name, (s, a) => f(s));
  public void Register<T>(string name, Action<long, T> f) => Add(name, (s, a) => f(s, (T)a[0]));
  void Add(string name, Action<long, object[]> f) { m_functions[name.GetStableHashCode()] = f; names[name.GetStableHashCode()] = name; }
  public void InvokeRoutedRPC(string method, params object[] parameters) => InvokeRoutedRPC(Everybody, method, parameters);
  public void InvokeRoutedRPC(long targetPeerID, string method, params object[] parameters) {
    long self = ZDOMan.GetSessionID();
    if (targetPeerID != self) Outbox.Add((targetPeerID, method, Copy(parameters)));
    if (targetPeerID == self || targetPeerID == Everybody) Deliver(self, method, parameters);
  }
  /// Only the stand-in has this: a call arriving from the given sender runs the handler registered under its name.
  public void Deliver(long sender, string method, params object[] parameters) {
    if (m_functions.TryGetValue(method.GetStableHashCode(), out var f)) f(sender, Copy(parameters));
  }
  static object[] Copy(object[] parameters) => parameters.Select(p => p is ZPackage z ? new ZPackage(z.GetArray()) : p).ToArray();
}

public class ZNetView : MonoBehaviour, ICloneState {
  public const long Everybody = 0;
  internal static ZDO m_initZDO;
  public bool m_persistent = true;
  ZDO m_zdo;
  Dictionary<string, Action<long, object[]>> functions = new();
  void ICloneState.CloneState() => functions = new();
  [MethodImpl(MethodImplOptions.NoInlining)]
  void Awake() {
    if (!ZNetScene.instance || ZDOMan.instance == null) return;
    if (m_initZDO != null) { m_zdo = m_initZDO; m_initZDO = null; transform.SetPositionAndRotation(m_zdo.GetPosition(), m_zdo.GetRotation()); }
    else { m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode()); m_zdo.SetRotation(transform.rotation); m_zdo.persistent = m_persistent; }
    m_zdo.Created = true; ZNetScene.instance.AddInstance(m_zdo, this);
  }
  void OnDestroy() { if (m_zdo != null && ZNetScene.instance) ZNetScene.instance.RemoveInstance(m_zdo, this); }
  public ZDO GetZDO() => m_zdo;
  public bool IsValid() => m_zdo != null && m_zdo.IsValid();
  public bool IsOwner() => IsValid() && m_zdo.IsOwner();
  public void ResetZDO() => m_zdo = null;
  public void Register(string name, Action<long> f) => functions[name] = (s, a) => f(s);
  public void Register<T>(string name, Action<long, T> f) => functions[name] = (s, a) => f(s, (T)a[0]);
  public void InvokeRPC(string method, params object[] parameters) => InvokeRPC(m_zdo?.GetOwner() ?? Everybody, method, parameters);
  /// Runs the view's handler when addressed to this session or to everybody; a call for another peer waits in ZRoutedRpc.Outbox.
  public void InvokeRPC(long targetID, string method, params object[] parameters) {
    long self = ZDOMan.GetSessionID();
    if (targetID != self) ZRoutedRpc.instance?.Outbox.Add((targetID, m_zdo?.m_uid + "/" + method, parameters));
    if ((targetID == self || targetID == Everybody) && functions.TryGetValue(method, out var f)) f(self, parameters);
  }
  /// Only the stand-in has this: a call on this view arriving from another peer.
  public void Deliver(long sender, string method, params object[] parameters) { if (functions.TryGetValue(method, out var f)) f(sender, parameters); }
}

public class ZNetScene : MonoBehaviour {
  public static ZNetScene instance;
  public List<GameObject> m_prefabs = new();
  readonly Dictionary<ZDO, ZNetView> m_instances = new();
  void Awake() {
    instance = this;
    m_prefabs.AddRange(Prefabs.Catalog);
    foreach (var p in Jotunn.Managers.PrefabManager.Instance.Custom) if (!m_prefabs.Contains(p)) m_prefabs.Add(p);
  }
  void OnDestroy() { Shutdown(); if (instance == this) instance = null; }
  [MethodImpl(MethodImplOptions.NoInlining)]
  public void Shutdown() { foreach (var v in m_instances.Values.ToArray()) if (v) UnityEngine.Object.Destroy(v.gameObject); m_instances.Clear(); }
  public GameObject GetPrefab(int hash) => m_prefabs.FirstOrDefault(p => p && p.name.GetStableHashCode() == hash);
  public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(p => p && p.name == name);
  public GameObject FindInstance(ZDOID id) { var z = ZDOMan.instance?.GetZDO(id); return z != null && m_instances.TryGetValue(z, out var v) && v ? v.gameObject : null; }
  internal void AddInstance(ZDO z, ZNetView v) => m_instances[z] = v;
  internal void RemoveInstance(ZDO z, ZNetView v) { if (m_instances.TryGetValue(z, out var current) && current == v) { m_instances.Remove(z); z.Created = false; } }
  public void Destroy(GameObject go) {
    var view = go.GetComponent<ZNetView>();
    if (view && view.IsValid()) {
      var z = view.GetZDO(); m_instances.Remove(z); view.ResetZDO(); ZDOMan.instance.DestroyZDO(z);
    }
    UnityEngine.Object.Destroy(go);
  }
  GameObject CreateObject(ZDO zdo) {
    var prefab = GetPrefab(zdo.GetPrefab()); if (!prefab) return null;
    ZNetView.m_initZDO = zdo; try { return Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation()); } finally { ZNetView.m_initZDO = null; }
  }
  internal void RemoveDeadInstances() { foreach (var pair in m_instances.ToArray()) if (!pair.Key.IsValid()) { m_instances.Remove(pair.Key); if (pair.Value) { pair.Value.ResetZDO(); UnityEngine.Object.Destroy(pair.Value.gameObject); } } }
  void Update() {
    RemoveDeadInstances();
    if (ZDOMan.instance == null) return;
    foreach (var z in ZDOMan.instance.All.Where(z => !z.Created && GetPrefab(z.GetPrefab())).ToArray()) CreateObject(z);
  }
}

public class ZSyncTransform : MonoBehaviour {
  ZNetView m_nview;
  void Awake() => m_nview = GetComponent<ZNetView>();
  void FixedUpdate() => CustomFixedUpdate(Time.fixedDeltaTime);
  public void CustomFixedUpdate(float fixedDeltaTime) { if (!m_nview || !m_nview.IsValid()) return; if (m_nview.IsOwner()) OwnerSync(); else ClientSync(fixedDeltaTime); }
  [MethodImpl(MethodImplOptions.NoInlining)]
  void OwnerSync() { var z = m_nview.GetZDO(); z.SetPosition(transform.position); z.SetRotation(transform.rotation); }
  [MethodImpl(MethodImplOptions.NoInlining)]
  void ClientSync(float dt) { var z = m_nview.GetZDO(); transform.SetPositionAndRotation(z.GetPosition(), z.GetRotation()); }
  public void SyncNow() { if (m_nview && m_nview.IsValid() && m_nview.IsOwner()) OwnerSync(); }
}

public class ZSyncAnimation : MonoBehaviour {
  const int offset = 438569;
  ZNetView m_nview; Animator m_animator;
  void Awake() { m_nview = GetComponent<ZNetView>(); m_animator = GetComponentInChildren<Animator>(); }
  void FixedUpdate() => CustomFixedUpdate(Time.fixedDeltaTime);
  [MethodImpl(MethodImplOptions.NoInlining)]
  public void CustomFixedUpdate(float fixedDeltaTime) {
    if (!m_nview || !m_nview.IsValid() || !m_animator || m_nview.IsOwner()) return;
    var z = m_nview.GetZDO();
    foreach (var p in m_animator.parameters)
      if (p.type == AnimatorControllerParameterType.Float) m_animator.SetFloat(p.nameHash, z.GetFloat(offset + p.nameHash, 0));
      else if (p.type == AnimatorControllerParameterType.Bool) m_animator.SetBool(p.nameHash, z.GetInt(offset + p.nameHash, 0) != 0);
  }
  public void SetFloat(int hash, float value) { if (m_animator) m_animator.SetFloat(hash, value); if (m_nview && m_nview.IsOwner()) m_nview.GetZDO().Set(offset + hash, value); }
  public void SetBool(int hash, bool value) { if (m_animator) m_animator.SetBool(hash, value); if (m_nview && m_nview.IsOwner()) m_nview.GetZDO().Set(offset + hash, value ? 1 : 0, false); }
  public void SetBool(string name, bool value) => SetBool(Animator.StringToHash(name), value);
}

public class ZoneSystem : MonoBehaviour {
  public static ZoneSystem instance;
  public float m_waterLevel = 30;
  void Awake() => instance = this;
  public static Vector2i GetZone(Vector3 point) => new(Mathf.FloorToInt((point.x + 32) / 64), Mathf.FloorToInt((point.z + 32) / 64));
}

public static class ZInput {
  public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Input.GetKeyDown(key);
}

// Stand-in for Valheim's building pieces, boats, containers and items (assembly_valheim, global namespace): Piece,
// WearNTear, Ship, Container, Inventory, ItemDrop, PrivateArea, Heightmap and the sea level.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Piece : MonoBehaviour {
  public string m_name = "", m_description = "";
  public bool m_canBeRemoved = true;
  long m_creator;
  int m_creatorPlatformUserIDIndex;
  ZNetView m_nview;
  void Awake() { m_nview = GetComponent<ZNetView>(); if (m_nview && m_nview.IsValid()) m_creator = m_nview.GetZDO().GetLong(ZDOVars.s_creator, 0); }
  public long GetCreator() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_creator, m_creator) : m_creator;
  public int GetCreatorPlatformUserIdIndex() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetInt(ZDOVars.s_creatorIndex, m_creatorPlatformUserIDIndex) : m_creatorPlatformUserIDIndex;
  public void SetCreator(long uid) { m_creator = uid; if (m_nview && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_creator, uid); }
}

public class WearNTear : MonoBehaviour, ICloneState {
  public GameObject m_new;
  public bool m_noSupportWear = true, m_noRoofWear = true, m_supports = true;
  public float m_health = 400;
  float m_createTime, nextWear;
  internal Action m_onDestroyed;
  void ICloneState.CloneState() => m_onDestroyed = null;
  ZNetView m_nview;
  void Awake() { m_nview = GetComponent<ZNetView>(); m_createTime = Time.time; if (m_nview.IsValid()) m_nview.Register<bool>("RPC_Remove", RPC_Remove); }
  void Update() { if (Time.time >= nextWear) { nextWear = Time.time + 1; UpdateWear(Time.time); } }
  /// A piece with support wear (the game's m_noSupportWear) that stands on nothing solid loses a tenth of its health each second.
  [MethodImpl(MethodImplOptions.NoInlining)]
  public void UpdateWear(float time) {
    if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner() || !m_noSupportWear || time - m_createTime < 2 || HaveSupport()) return;
    ApplyDamage(m_health * .1f);
  }
  /// The owner takes the damage off the piece's health; at zero the piece is destroyed.
  public void ApplyDamage(float damage) {
    if (!m_nview.IsValid() || !m_nview.IsOwner()) return;
    float health = m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) - damage;
    m_nview.GetZDO().Set(ZDOVars.s_health, health);
    if (health <= 0) Destroy(false);
  }
  bool HaveSupport() {
    var own = GetComponentsInChildren<Collider>().Where(c => c.enabled).ToArray(); if (own.Length == 0) return true;
    var b = own[0].bounds; foreach (var c in own) b.Encapsulate(c.bounds);
    return Physics.RaycastAll(new Vector3(b.center.x, b.min.y + .1f, b.center.z), Vector3.down, .4f, LayerMask.GetMask("Default", "static_solid", "piece", "terrain"), QueryTriggerInteraction.Ignore).Any(h => !h.collider.transform.IsChildOf(transform));
  }
  public float GetHealthPercentage() => m_nview && m_nview.IsValid() ? Mathf.Clamp01(m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) / m_health) : 1;
  void RPC_Remove(long sender, bool blockDrop) { if (m_nview.IsValid() && m_nview.IsOwner()) Destroy(blockDrop); }
  /// What registered for it (a ship: its wreck) runs first, then the contents drop and the piece and its ZDO are destroyed.
  void Destroy(bool blockDrop) {
    m_onDestroyed?.Invoke();
    var container = GetComponentInChildren<Container>();
    if (!blockDrop && container && !GetComponent<Ship>()) container.DropAll();
    ZNetScene.instance.Destroy(gameObject);
  }
}

public class Ship : MonoBehaviour {
  public enum Speed { Stop, Back, Slow, Half, Full }
  Speed m_speed = Speed.Stop;
  ZNetView m_nview; Rigidbody m_body;
  [MethodImpl(MethodImplOptions.NoInlining)]
  void Awake() { m_nview = GetComponent<ZNetView>(); m_body = GetComponent<Rigidbody>(); var wear = GetComponent<WearNTear>(); if (wear) wear.m_onDestroyed += OnDestroyed; }
  /// A free boat rides the sea surface; a kinematic one stays where it is put.
  void FixedUpdate() { if (m_body && !m_body.isKinematic && m_nview && m_nview.IsOwner()) { var p = transform.position; p.y = Floating.GetLiquidLevel(p); transform.position = p; } }
  [MethodImpl(MethodImplOptions.NoInlining)]
  public void OnDestroyed() { }
}

public enum LiquidType { Water, Tar, All = 10 }
public static class Floating {
  /// <summary>
  /// Ignores the wave factor and liquid type and returns the flat sea level, or 30 when there is no
  /// ZoneSystem, unlike the game, which adds the wave height of the water volume at that point.
  /// </summary>
  public static float GetLiquidLevel(Vector3 p, float waveFactor = 1, LiquidType type = LiquidType.All) => ZoneSystem.instance ? ZoneSystem.instance.m_waterLevel : 30;
}

/// <summary>
/// An empty component in this stub, unlike the game's Heightmap, which holds a zone's terrain
/// heights.
/// </summary>
public class Heightmap : MonoBehaviour { }

public class PrivateArea : MonoBehaviour {
  static readonly List<PrivateArea> m_allAreas = new();
  public float m_radius = 32;
  ZNetView m_nview; Piece m_piece;
  void Awake() { m_nview = GetComponent<ZNetView>(); m_piece = GetComponent<Piece>(); m_allAreas.Add(this); }
  void OnDestroy() => m_allAreas.Remove(this);
  bool IsEnabled() => m_nview && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_enabled, false);
  public bool IsInside(Vector3 point, float radius) => Utils.DistanceXZ(transform.position, point) < m_radius + radius;
  internal static bool CheckAccess(Vector3 point, long playerID) => !m_allAreas.Any(a => a && a.IsEnabled() && a.IsInside(point, 0) && !a.IsPermitted(playerID));
  bool IsPermitted(long playerID) {
    var z = m_nview.GetZDO(); if (m_piece && m_piece.GetCreator() == playerID) return true;
    for (int i = 0; i < z.GetInt(ZDOVars.s_permitted, 0); i++) if (z.GetLong("pu_id" + i, 0) == playerID) return true;
    return false;
  }
}

public class ItemDrop : MonoBehaviour {
  public class ItemData {
    public class SharedData { public string m_name = ""; public int m_maxStackSize = 50; }
    public SharedData m_shared = new();
    public int m_stack = 1, m_quality = 1;
    public GameObject m_dropPrefab;
    public Vector2i m_gridPos;
    public ItemData Clone() { var c = (ItemData)MemberwiseClone(); return c; }
  }
  public ItemData m_itemData = new();
}

public class Inventory {
  readonly string m_name; readonly int m_width, m_height;
  readonly List<ItemDrop.ItemData> m_inventory = new();
  public Action m_onChanged;
  public Inventory(string name, Sprite bkg, int w, int h) { m_name = name; m_width = w; m_height = h; }
  public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
  /// <summary>
  /// The quality argument is ignored in this stub, so stacks of every quality are summed, unlike
  /// the game, which counts only the given quality when it is zero or more.
  /// </summary>
  public int CountItems(string name, int quality = -1) => m_inventory.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);
  /// Adds a stack of the item prefab of that name: it fills stacks of the same item first, then free slots.
  public bool AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, bool pickedUp = false, bool silent = false) {
    var prefab = Prefabs.Find(name)?.GetComponent<ItemDrop>(); if (!prefab) return false;
    var item = prefab.m_itemData.Clone(); item.m_stack = stack; item.m_quality = quality; item.m_dropPrefab = prefab.gameObject;
    return AddItem(item);
  }
  public bool AddItem(ItemDrop.ItemData item) {
    int left = item.m_stack;
    foreach (var same in m_inventory.Where(i => i.m_shared.m_name == item.m_shared.m_name && i.m_stack < i.m_shared.m_maxStackSize)) { int n = Math.Min(left, same.m_shared.m_maxStackSize - same.m_stack); same.m_stack += n; left -= n; }
    while (left > 0) {
      var slot = FreeSlot(); if (slot == null) { Changed(); return false; }
      var add = item.Clone(); add.m_stack = Math.Min(left, item.m_shared.m_maxStackSize); add.m_gridPos = slot.Value; m_inventory.Add(add); left -= add.m_stack;
    }
    Changed(); return true;
  }
  Vector2i? FreeSlot() { for (int y = 0; y < m_height; y++) for (int x = 0; x < m_width; x++) if (!m_inventory.Any(i => i.m_gridPos.x == x && i.m_gridPos.y == y)) return new Vector2i(x, y); return null; }
  public bool RemoveItem(ItemDrop.ItemData item, int amount) {
    if (!m_inventory.Contains(item) || item.m_stack < amount) return false;
    item.m_stack -= amount; if (item.m_stack <= 0) m_inventory.Remove(item); Changed(); return true;
  }
  public void RemoveAll() { m_inventory.Clear(); Changed(); }
  /// Moves a whole stack into another inventory; it stays here when the other has no room.
  internal void MoveTo(Inventory to, ItemDrop.ItemData item) { if (to.AddItem(item.Clone())) RemoveItem(item, item.m_stack); }
  void Changed() => m_onChanged?.Invoke();
  internal void Save(ZPackage p) { p.Write(m_inventory.Count); foreach (var i in m_inventory) { p.Write(Utils.GetPrefabName(i.m_dropPrefab)); p.Write(i.m_stack); p.Write(i.m_quality); p.Write(i.m_gridPos.x); p.Write(i.m_gridPos.y); } }
  internal void Load(ZPackage p) {
    m_inventory.Clear();
    for (int n = p.ReadInt(); n > 0; n--) {
      var prefab = Prefabs.Find(p.ReadString())?.GetComponent<ItemDrop>(); int stack = p.ReadInt(), quality = p.ReadInt(); var pos = new Vector2i(p.ReadInt(), p.ReadInt());
      if (!prefab) continue; var item = prefab.m_itemData.Clone(); item.m_stack = stack; item.m_quality = quality; item.m_gridPos = pos; item.m_dropPrefab = prefab.gameObject; m_inventory.Add(item);
    }
  }
}

public class Container : MonoBehaviour, Hoverable, Interactable {
  public string m_name = "Container";
  public int m_width = 3, m_height = 2;
  public bool m_checkGuardStone, m_autoDestroyEmpty;
  ZNetView m_nview; Inventory m_inventory; bool m_inUse, loading; byte[] loaded;
  void Awake() {
    m_nview = GetComponentInParent<ZNetView>();
    m_inventory = new Inventory(m_name, null, m_width, m_height); m_inventory.m_onChanged = Save;
    if (!m_nview || !m_nview.IsValid()) return;
    m_nview.Register<long>("RequestOpen", RPC_RequestOpen); m_nview.Register<long>("RequestStack", RPC_RequestStack); m_nview.Register<long>("RequestTakeAll", RPC_RequestTakeAll);
    m_nview.Register<bool>("RPC_OpenResponse", RPC_OpenResponse);
    Load();
  }
  void Update() { if (m_nview && m_nview.IsValid()) Load(); }
  public Inventory GetInventory() => m_inventory;
  public bool IsInUse() => m_inUse;
  internal void SetInUse(bool inUse) { m_inUse = inUse; if (m_nview && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_inUse, inUse ? 1 : 0, false); }
  public string GetHoverName() => Localization.instance.Localize(m_name);
  public string GetHoverText() => GetHoverName() + "\n[$KEY_Use] Open";
  public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
  /// Asks the container's owner to open it for this player; the answer opens it in the inventory screen.
  public bool Interact(Humanoid character, bool hold, bool alt) {
    if (hold || character is not Player p) return false;
    if (m_checkGuardStone && !PrivateArea.CheckAccess(transform.position, p.GetPlayerID())) return false;
    m_nview.InvokeRPC("RequestOpen", p.GetPlayerID()); return true;
  }
  [MethodImpl(MethodImplOptions.NoInlining)]
  void RPC_RequestOpen(long uid, long playerID) { if (!m_nview.IsOwner()) return; m_nview.InvokeRPC(uid, "RPC_OpenResponse", !IsInUse()); }
  void RPC_OpenResponse(long uid, bool granted) { if (granted && InventoryGui.instance && Player.m_localPlayer) InventoryGui.instance.Show(this); }
  /// Moves the player's items that the container already holds into it.
  [MethodImpl(MethodImplOptions.NoInlining)]
  void RPC_RequestStack(long uid, long playerID) {
    var p = Player.GetPlayer(playerID); if (!m_nview.IsOwner() || !p) return;
    foreach (var item in p.GetInventory().GetAllItems().Where(i => m_inventory.CountItems(i.m_shared.m_name) > 0).ToArray()) p.GetInventory().MoveTo(m_inventory, item);
  }
  /// Moves everything in the container into the player's inventory.
  [MethodImpl(MethodImplOptions.NoInlining)]
  void RPC_RequestTakeAll(long uid, long playerID) {
    var p = Player.GetPlayer(playerID); if (!m_nview.IsOwner() || !p) return;
    foreach (var item in m_inventory.GetAllItems().ToArray()) m_inventory.MoveTo(p.GetInventory(), item);
  }
  void Load() {
    var data = m_nview.GetZDO().GetByteArray(ZDOVars.s_items); if (data == null || ReferenceEquals(data, loaded)) return;
    loading = true; try { m_inventory.Load(new ZPackage(data)); loaded = data; } finally { loading = false; }
  }
  void Save() {
    if (loading || !m_nview || !m_nview.IsValid()) return;
    var p = new ZPackage(); m_inventory.Save(p); loaded = p.GetArray(); m_nview.GetZDO().Set(ZDOVars.s_items, loaded);
  }
  /// <summary>
  /// Only empties the inventory in this stub, unlike the game's container, which spawns each item
  /// into the world as a drop.
  /// </summary>
  internal void DropAll() => m_inventory.RemoveAll();
}

// Stand-in for Taming (Ellavex.Taming), a companion mod of Beastferry's author: saddlebags on saddled mounts, opened as
// a real container in the inventory screen under a lease kept in the animal's ZDO; the animals' sex (zf_sex_v1 in the
// ZDO: 1 male, 2 female, given at birth) and the body it gives them, kept with the Asksvin's coat when a juvenile
// grows up; the map's markers of tamed mounts.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Ellavex.Taming {
  [BepInPlugin("Ellavex.Taming", "Taming", "0.1.35")]
  public class TamingPlugin : BaseUnityPlugin {
    float nextMap; readonly Harmony harmony = new("Ellavex.Taming");
    void Awake() => harmony.PatchAll(typeof(TamingPlugin).Assembly);
    void OnDestroy() => harmony.UnpatchAll(harmony.Id);
    void Update() { if (Time.time < nextMap) return; nextMap = Time.time + 1; MountMarkers.Refresh(); }
  }

  public static class MountPacks {
    internal static readonly FieldInfo Current = typeof(InventoryGui).GetField("m_currentContainer", BindingFlags.Instance | BindingFlags.NonPublic);
    /// The animal's saddlebags.
    public static MountPackStorage Bind(Character animal) {
      if (!animal || !animal.GetComponent<ZNetView>()) return null;
      var bags = animal.GetComponent<MountPackStorage>(); return bags ? bags : animal.gameObject.AddComponent<MountPackStorage>();
    }
    /// The screen may keep showing a mount's saddlebags while the local player holds their lease.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool ValidGui(InventoryGui gui) {
      var open = gui ? Current.GetValue(gui) as Container : null; var bags = open ? open.GetComponentInParent<MountPackStorage>() : null;
      return bags && bags.Equipped && Player.m_localPlayer && bags.Holder() == Player.m_localPlayer.GetPlayerID();
    }
  }

  public class MountPackStorage : MonoBehaviour {
    public const string Lease = "taming_pack_lease", Until = "taming_pack_until";
    const double LeaseSeconds = 10;
    ZNetView m_nview; Container bags;
    public bool Equipped => GetComponentInChildren<Sadle>(true);
    void Awake() {
      m_nview = GetComponent<ZNetView>();
      var holder = new GameObject("Saddlebags"); holder.transform.SetParent(transform, false);
      bags = holder.AddComponent<Container>(); bags.m_name = "Saddlebags";
      m_nview.Register<long>("Taming_RequestPacks", RPC_RequestPacks); m_nview.Register<bool>("Taming_PacksResponse", RPC_PacksResponse);
    }
    /// Asks the animal's owner for the lease; the answer opens the bags in the inventory screen.
    public void RequestOpen(InventoryGui gui) { if (gui && Equipped && Player.m_localPlayer) m_nview.InvokeRPC("Taming_RequestPacks", Player.m_localPlayer.GetPlayerID()); }
    /// The requesting player may open the bags unless another player holds a live lease.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Sender(long player) { long holder = Holder(); return player != 0 && (holder == 0 || holder == player); }
    internal long Holder() { var z = m_nview.GetZDO(); return ZNet.instance && z.GetLong(Until, 0) > ZNet.instance.GetTime().Ticks ? z.GetLong(Lease, 0) : 0; }
    void Hold(long player) { var z = m_nview.GetZDO(); z.Set(Lease, player); z.Set(Until, player == 0 ? 0 : ZNet.instance.GetTime().Ticks + TimeSpan.FromSeconds(LeaseSeconds).Ticks); }
    void RPC_RequestPacks(long sender, long player) {
      if (!m_nview.IsOwner()) return;
      bool granted = Sender(player); if (granted) Hold(player);
      m_nview.InvokeRPC(sender, "Taming_PacksResponse", granted);
    }
    void RPC_PacksResponse(long sender, bool granted) { if (granted && InventoryGui.instance) InventoryGui.instance.Show(bags); }
    /// While the screen shows the bags and still may, the lease is renewed; otherwise the screen closes and the lease ends.
    void Update() {
      var gui = InventoryGui.instance; long me = Player.m_localPlayer ? Player.m_localPlayer.GetPlayerID() : 0;
      if (me == 0 || Holder() != me) return;
      bool shown = gui && InventoryGui.IsVisible() && ReferenceEquals(MountPacks.Current.GetValue(gui), bags);
      if (shown && MountPacks.ValidGui(gui)) { Hold(me); return; }
      if (shown) gui.Hide();
      Hold(0);
    }
  }

  public enum SexMode { Disabled, Binary }
  public enum AnimalSex { Unknown, Male, Female }

  public static class AnimalSexState {
    /// Animals that breed have a sex.
    public static SexMode Mode(Component animal) => animal && animal.GetComponentInParent<Procreation>() ? SexMode.Binary : SexMode.Disabled;
    public static AnimalSex Read(Component animal) {
      var view = animal ? animal.GetComponentInParent<ZNetView>() : null;
      return (view && view.IsValid() ? view.GetZDO().GetInt("zf_sex_v1", 0) : 0) switch { 1 => AnimalSex.Male, 2 => AnimalSex.Female, _ => AnimalSex.Unknown };
    }
  }

  /// An animal's body as its sex makes it: males a tenth larger than their kind, females as their kind.
  public class SexBody : MonoBehaviour {
    public static SexBody Bind(Character animal) { if (!animal) return null; var body = animal.GetComponent<SexBody>(); return body ? body : animal.gameObject.AddComponent<SexBody>(); }
    public void Refresh() {
      var kind = ZNetScene.instance ? ZNetScene.instance.GetPrefab(Utils.GetPrefabName(gameObject)) : null;
      if (kind) transform.localScale = kind.transform.localScale * (AnimalSexState.Read(this) == AnimalSex.Male ? 1.1f : 1);
    }
  }

  /// A breeding animal comes into the world male or female (by its identity's parity) and its body follows.
  [HarmonyPatch(typeof(Character), "Awake")]
  static class Born {
    static void Postfix(Character __instance) {
      var view = __instance.GetComponent<ZNetView>();
      if (!view || !view.IsValid() || !view.IsOwner() || AnimalSexState.Mode(__instance) != SexMode.Binary || view.GetZDO().GetInt("zf_sex_v1", 0) != 0) return;
      view.GetZDO().Set("zf_sex_v1", 1 + (int)(view.GetZDO().m_uid.ID % 2)); SexBody.Bind(__instance).Refresh();
    }
  }

  /// The adult that replaces a juvenile keeps its sex and coat, and its body follows them.
  [HarmonyPatch(typeof(Growup), "GrowUpdate")]
  static class GrownTraits {
    static readonly string[] Traits = { "zf_sex_v1", "zf_asksvin_coat_v1" };
    static void Prefix(Growup __instance, out (int[] traits, int known) __state) {
      var view = __instance.GetComponent<ZNetView>();
      __state = (view && view.IsValid() ? Traits.Select(t => view.GetZDO().GetInt(t, 0)).ToArray() : null, Character.GetAllCharacters().Count);
    }
    static void Postfix((int[] traits, int known) __state) {
      if (__state.traits == null) return;
      foreach (var adult in Character.GetAllCharacters().Skip(__state.known).Where(c => c && c.GetComponent<ZNetView>().IsValid()).ToArray()) {
        for (int i = 0; i < Traits.Length; i++) if (__state.traits[i] != 0) adult.GetComponent<ZNetView>().GetZDO().Set(Traits[i], __state.traits[i]);
        SexBody.Bind(adult).Refresh();
      }
    }
  }

  public static class MountMarkers {
    public class Marker { public string Name; public Vector3 Position; }
    /// The markers the map shows, read each second from the loaded tamed mounts.
    public static readonly List<Marker> Shown = new();
    internal static void Refresh() {
      Shown.Clear();
      foreach (var c in Character.GetAllCharacters()) { var view = c ? c.GetComponent<ZNetView>() : null; var marker = view && view.IsValid() ? Read(view.GetZDO()) : null; if (marker != null) Shown.Add(marker); }
    }
    /// A tamed saddled animal's marker: its name and place.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static Marker Read(ZDO z) {
      var prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(z.GetPrefab()) : null;
      if (!z.GetBool(ZDOVars.s_tamed, false) || !prefab || !prefab.GetComponentInChildren<Sadle>(true)) return null;
      string name = z.GetString(ZDOVars.s_tamedName, "");
      return new Marker { Name = name.Length > 0 ? name : Localization.instance.Localize(prefab.GetComponent<Character>().m_name), Position = z.GetPosition() };
    }
  }
}

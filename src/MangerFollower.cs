/*
 * Ties a manger object to a boat through the ZDOID stored under Food.Association. While it is
 * linked, LateUpdate pins the manger to a deck point captured when the link is first seen, and
 * mirrors Food.Visible. It also has only the owner write the pose to the ZDO on a timer and turns
 * off collisions with the hull. When it is unlinked, or the server has lacked the boat's ZDO for
 * 10 seconds, Salvage searches outward for dry, gently sloped ground and moves it there. Harmony
 * prefixes pause wear while it is linked and gate container RPCs and the open inventory window on
 * boat access and a 10-unit distance.
 */
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Ellavex.Beastferry;

/// Keeps the manger on the boat's deck while the boat owns the manger-object link, with the
/// follow and container/wear authority gates.
[DefaultExecutionOrder(11000)]
internal sealed class MangerFollower : MonoBehaviour
{
    ZNetView view;
    Renderer[] hiddenRenderers = Array.Empty<Renderer>();
    Collider[] hiddenColliders = Array.Empty<Collider>();
    /// <summary>
    /// A missingSince of -1 means no missing-boat timer is running.
    /// </summary>
    float nextSync, nextContacts, missingSince = -1f;
    ZDOID following;
    /// <summary>
    /// Boat-local offset, captured once for each new boat link.
    /// </summary>
    Vector3 deckPosition;
    bool hidden;
    bool needsSalvage;
    float nextSalvage;

    internal void ApplyVisibility(bool visible)
    {
        // Returning when already in the requested state keeps a second hide from replacing the
        // saved lists with components it has just disabled.
        if (hidden == !visible) return;
        if (!visible)
        {
            // Only components enabled at hide time are saved, so showing again leaves originally
            // disabled ones off.
            hiddenRenderers = GetComponentsInChildren<Renderer>(true).Where(r => r.enabled).ToArray();
            hiddenColliders = GetComponentsInChildren<Collider>(true).Where(c => c.enabled).ToArray();
            foreach (var r in hiddenRenderers) r.enabled = false;
            foreach (var c in hiddenColliders) c.enabled = false;
        }
        else
        {
            // Null checks skip components destroyed while hidden.
            foreach (var r in hiddenRenderers) if (r) r.enabled = true;
            foreach (var c in hiddenColliders) if (c) c.enabled = true;
            hiddenRenderers = Array.Empty<Renderer>(); hiddenColliders = Array.Empty<Collider>();
        }
        hidden = !visible;
    }

    void Awake() => view = GetComponent<ZNetView>();
    void Start()
    {
        if (view && view.IsValid() && view.GetZDO().GetZDOID(Food.Association) == ZDOID.None)
            Salvage();
    }

    internal void Salvage()
    {
        // The retry is armed before the authority check, so callers without authority just wait
        // and LateUpdate calls again after 5 seconds.
        needsSalvage = true;
        nextSalvage = Time.realtimeSinceStartup + 5f;
        if (!view || !view.IsValid() || !ZNet.instance || (!ZNet.instance.IsServer() && !view.IsOwner())) return;
        Vector3 feet = transform.position; Vector3? fallback = null, shore = null;
        int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
        for (float d = 0f; d <= Plugin.ShoreRange.Value && !shore.HasValue; d += 2f)
        {
            // Ring d gets clamp(ceil(2d),12,48) samples: d=2 gives 12, d=10 gives 20, d=30 gives
            // 48. d=0 is a single sample at the feet.
            int count = d == 0f ? 1 : Mathf.Clamp(Mathf.CeilToInt(d * 2f), 12, 48);
            for (int n = 0; n < count && !shore.HasValue; n++)
            {
                float angle = n * Mathf.PI * 2f / count;
                // Hits are sorted nearest first, and the unconditional break below means only the
                // highest usable surface per sample is judged.
                foreach (RaycastHit hit in Physics.RaycastAll(feet + new Vector3(Mathf.Cos(angle) * d, 25f, Mathf.Sin(angle) * d), Vector3.down, 100f, mask, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
                {
                    if (!hit.collider || hit.collider.GetComponentInParent<MangerFollower>() || hit.collider.GetComponentInParent<Ship>() || hit.collider.GetComponentInParent<Character>()) continue;
                    if (Vector3.Angle(hit.normal, Vector3.up) > Plugin.MaxSlope.Value) continue;
                    if (!hit.collider.GetComponentInParent<Heightmap>() && !hit.collider.GetComponentInParent<Piece>()) continue;
                    Vector3 point = hit.point + Vector3.up * .05f;
                    // Ground more than 0.1 above the liquid level counts as shore. A submerged hit
                    // is kept only at d=0, as the fallback.
                    if (point.y > Floating.GetLiquidLevel(point) + .1f) { shore = point; break; }
                    if (d == 0f) fallback = point; break;
                }
            }
        }
        // If nothing is found, needsSalvage stays true and the search repeats after the 5-second
        // delay.
        if ((shore ?? fallback) is not Vector3 land) return;
        view.GetZDO().SetOwner(ZDOMan.GetSessionID());
        // Keeps only yaw, so the manger lands upright.
        transform.SetPositionAndRotation(land, Quaternion.Euler(0, transform.eulerAngles.y, 0));
        view.GetZDO().SetPosition(transform.position); view.GetZDO().SetRotation(transform.rotation);
        following = ZDOID.None; needsSalvage = false;
    }

    void LateUpdate()
    {
        if (!view || !view.IsValid() || !ZNet.instance) return;
        ZDOID boatID = view.GetZDO().GetZDOID(Food.Association);
        if (boatID == ZDOID.None)
        {
            ApplyVisibility(true);
            // A link that disappears while following schedules a move to land.
            if (following != ZDOID.None) { following = ZDOID.None; needsSalvage = true; }
            if (needsSalvage && Time.realtimeSinceStartup >= nextSalvage) Salvage();
            return;
        }
        Ship boat = Native.Boat(boatID);
        if (!boat)
        {
            // Only the server, and only when the boat's ZDO is truly gone, counts toward
            // detaching. An unloaded boat that still exists resets the timer.
            if (ZNet.instance.IsServer() && ZDOMan.instance.GetZDO(boatID) == null)
            {
                if (missingSince < 0) missingSince = Time.realtimeSinceStartup;
                if (Time.realtimeSinceStartup - missingSince >= 10f) { PersistentLinks.DetachTrough(view.GetZDO()); Salvage(); }
            }
            else missingSince = -1f;
            return; // client keeps last pose until the server's ZDO release lands
        }
        missingSince = -1f;
        ApplyVisibility(Food.Visible(boat));
        if (following != boatID) { following = boatID; deckPosition = Food.Position(boat); }
        transform.SetPositionAndRotation(boat.transform.TransformPoint(deckPosition), boat.transform.rotation);
        if (view.IsOwner() && Time.realtimeSinceStartup >= nextSync)
        {
            nextSync = Time.realtimeSinceStartup + .5f;
            view.GetZDO().SetPosition(transform.position); view.GetZDO().SetRotation(transform.rotation);
        }
        // Collision ignoring repeats once per second so it also covers colliders that appear
        // later.
        if (Time.unscaledTime < nextContacts) return;
        nextContacts = Time.unscaledTime + 1f;
        foreach (Collider mine in GetComponentsInChildren<Collider>(true))
            foreach (Collider hull in boat.GetComponentsInChildren<Collider>(true))
                if (mine && hull) Physics.IgnoreCollision(mine, hull, true);
    }
}

[HarmonyPatch(typeof(WearNTear), "UpdateWear")]
internal static class MangerSeaWear
{
    /// <summary>
    /// Skips wear updates for mangers linked to a boat. Other pieces and unlinked mangers run
    /// normally.
    /// </summary>
    [HarmonyPrefix]
    static bool Prefix(WearNTear __instance)
    {
        MangerFollower m = __instance.GetComponent<MangerFollower>();
        if (!m) return true;
        ZNetView view = __instance.GetComponent<ZNetView>();
        return !view || !view.IsValid() || view.GetZDO().GetZDOID(Food.Association) == ZDOID.None;
    }
}

[HarmonyPatch]
internal static class MangerPermission
{
    [HarmonyTargetMethods]
    static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> Targets()
    { foreach (string n in new[] { "RPC_RequestOpen", "RPC_RequestStack", "RPC_RequestTakeAll" }) yield return AccessTools.Method(typeof(Container), n); }
    /// <summary>
    /// Priority 900 puts this ahead of normal-priority prefixes. A denied request gets a negative
    /// RPC_OpenResponse and the original handler is skipped.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPriority(900)]
    static bool Prefix(Container __instance, long uid, long playerID)
    {
        MangerFollower m = __instance.GetComponent<MangerFollower>();
        if (!m) return true;
        ZNetView view = __instance.GetComponent<ZNetView>();
        Ship boat = Native.Boat(view.GetZDO().GetZDOID(Food.Association));
        Player player = Player.GetPlayer(playerID);
        if (view.GetZDO().GetZDOID(Food.Association) == ZDOID.None) return true;
        // The sender must own the player's ZDO, and that player must be alive, within 10 units and
        // have access to a loaded boat.
        bool allowed = boat && player && player.GetComponent<ZNetView>().GetZDO().GetOwner() == uid &&
                       !player.IsDead() && Vector3.Distance(player.transform.position, __instance.transform.position) < 10f &&
                       Integrations.BoatAccess(boat, playerID, true);
        if (!allowed) view.InvokeRPC(uid, "RPC_OpenResponse", false);
        return allowed;
    }
}

[HarmonyPatch]
internal static class MangerGuiPermission
{
    [HarmonyTargetMethods]
    static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> Targets()
    {
        foreach (string n in new[] { "UpdateContainer", "OnSelectedItem", "OnTakeAll", "OnStackAll" })
            yield return AccessTools.Method(typeof(InventoryGui), n);
    }
    /// <summary>
    /// Runs on the client for each listed window method. A linked manger whose boat is not loaded,
    /// or whose local player lacks access or is 10 or more units away, gets its window closed and
    /// the method skipped.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPriority(900)]
    static bool Prefix(InventoryGui __instance)
    {
        Container c = Native.Current.Invoke(__instance);
        if (!c || !c.GetComponent<MangerFollower>()) return true;
        ZNetView view = c.GetComponent<ZNetView>();
        Ship boat = view && view.IsValid() ? Native.Boat(view.GetZDO().GetZDOID(Food.Association)) : null;
        Player p = Player.m_localPlayer;
        if (view && view.IsValid() && view.GetZDO().GetZDOID(Food.Association) == ZDOID.None) return true;
        if (boat && p && Integrations.BoatAccess(boat, p.GetPlayerID(), true) && Vector3.Distance(p.transform.position, c.transform.position) < 10f) return true;
        AccessTools.Method(typeof(InventoryGui), "CloseContainer").Invoke(__instance, Array.Empty<object>());
        return false;
    }
}

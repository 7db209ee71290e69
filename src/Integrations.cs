/*
 * Bridges optional plugins found at runtime through the BepInEx chainloader: an access-policy
 * method, an anchoring toggle, and the saddlebag and sex-state methods of a taming plugin, each
 * held as a reflected handle in a static field. Initialize must run before the access, anchor,
 * pack and sex helpers, because they read those fields and fall back to owner and ward rules when
 * a plugin is absent. Ward checks loaded ward objects and WardRecords checks raw ZDO records, and
 * BoatAccess, AnimalAccess and RecordAccess layer the access policy over them. Patch adds Harmony
 * postfixes to the taming plugin so its bag and marker code respect boat access and show the boat
 * a passenger rides.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace Ellavex.Beastferry
{
    internal static class Integrations
    {
        /// <summary>
        /// Reflected handles, null until Initialize resolves them; every caller tests for null
        /// before invoking.
        /// </summary>
        private static MethodInfo access, packBind, packOpen, sexRead, sexMode;
        /// <summary>
        /// Kept apart from the handles so that a plugin which is installed but whose API was not
        /// found denies access instead of falling back to owner rules.
        /// </summary>
        private static bool accessInstalled, anchorInstalled;
        /// <summary>
        /// The value of the anchoring plugin's static Anchoring field, whose boolean is read
        /// through anchorValue at each check so a runtime change takes effect.
        /// </summary>
        private static object anchorEnabled;
        private static PropertyInfo anchorValue;
        /// <summary>
        /// ZDO key names for the taming plugin's bag lease owner and expiry, copied from its
        /// constants by Patch; while PackLease is empty, InventoryBusy skips the lease check.
        /// </summary>
        internal static string PackLease = "", PackUntil = "";

        internal static void Initialize()
        {
            // Clears earlier handles so a repeated call cannot keep methods from a plugin that is
            // no longer found.
            sexMode = sexRead = packOpen = packBind = access = null;
            anchorEnabled = null;
            anchorValue = null;
            // TryGetValue leaves sac null when the plugin is absent, so the null test below also
            // serves as the installed check.
            accessInstalled = Chainloader.PluginInfos.TryGetValue("ellavex.simpleaccesscontrol", out PluginInfo sac);
            if (sac != null)
            {
                Type t = sac.Instance.GetType().Assembly.GetType("SimpleAccessControl.AccessPolicy");
                // The last parameter is a by-ref string, so the signature needs MakeByRefType for
                // AccessTools to match it.
                access = AccessTools.Method(t, "Evaluate", new[] { typeof(Piece), typeof(ZDO), typeof(long), typeof(string).MakeByRefType() });
            }
            anchorInstalled = Chainloader.PluginInfos.TryGetValue("Ellavex.VikingSeafarer", out PluginInfo vs);
            if (vs != null)
            {
                anchorEnabled = AccessTools.Field(vs.Instance.GetType(), "Anchoring")?.GetValue(null);
                anchorValue = anchorEnabled?.GetType().GetProperty("Value");
            }
            if (Chainloader.PluginInfos.TryGetValue("Ellavex.Taming", out PluginInfo taming))
            {
                Assembly a = taming.Instance.GetType().Assembly;
                packBind = AccessTools.Method(a.GetType("Ellavex.Taming.MountPacks"), "Bind", new[] { typeof(Character) });
                packOpen = AccessTools.Method(a.GetType("Ellavex.Taming.MountPackStorage"), "RequestOpen", new[] { typeof(InventoryGui) });
                sexRead = AccessTools.Method(a.GetType("Ellavex.Taming.AnimalSexState"), "Read", new[] { typeof(Component) });
                sexMode = AccessTools.Method(a.GetType("Ellavex.Taming.AnimalSexState"), "Mode", new[] { typeof(Component) });
            }
            // Logs found/installed pairs, so a plugin that is present without the expected API
            // shows as False/True.
            Plugin.Instance.Logger.LogInfo($"Adapters: SAC={access != null}/{accessInstalled}; anchor={anchorValue != null}/{anchorInstalled}; Taming bags={packBind != null && packOpen != null}; sex={sexRead != null}");
        }

        /// <summary>
        /// Returns false when the point lies inside an enabled ward that the player neither created
        /// nor is permitted in; a ward without a Piece is never treated as the player's own.
        /// IsInside is given a zero extra radius.
        /// </summary>
        internal static bool Ward(long player, Vector3 point)
        {
            foreach (PrivateArea area in (List<PrivateArea>)AccessTools.Field(typeof(PrivateArea), "m_allAreas").GetValue(null))
                if (area && (bool)AccessTools.Method(typeof(PrivateArea), "IsEnabled").Invoke(area, Array.Empty<object>()))
                    if ((bool)AccessTools.Method(typeof(PrivateArea), "IsInside").Invoke(area, new object[] { point, 0f }) && (!area.GetComponent<Piece>() || area.GetComponent<Piece>().GetCreator() != player) &&
                        !(bool)AccessTools.Method(typeof(PrivateArea), "IsPermitted").Invoke(area, new object[] { player })) return false;
            return true;
        }

        /// <summary>
        /// Checks run in order: ward, then a valid ZDO, then either the owner fallback or the
        /// access plugin's policy. With the plugin installed, a missing policy method or Piece
        /// denies access, and an exception from the policy is logged and also denies.
        /// </summary>
        internal static bool BoatAccess(Ship ship, long player, bool manipulate = true)
        {
            if (!ship || !ship.GetComponent<ZNetView>() || !Ward(player, ship.transform.position)) return false;
            Piece piece = ship.GetComponent<Piece>();
            ZDO z = ship.GetComponent<ZNetView>().GetZDO();
            if (z == null) return false;
            // Example: with OwnerOnly on, manipulate true, player 5 and creator 7 this gives
            // false; with manipulate false it gives true.
            if (!accessInstalled) return !manipulate || !Plugin.OwnerOnly.Value || piece && piece.GetCreator() == player;
            if (access == null || !piece) return false;
            // The out reason goes into an array slot and is discarded; InnerException is unwrapped
            // because Invoke wraps the policy's own exception.
            try { return (bool)access.Invoke(null, new object[] { piece, z, player, "" }); } catch (Exception ex) { Plugin.Instance.Logger.LogWarning("Access adapter failed: " + (ex.InnerException ?? ex).Message); return false; }
        }

        /// <summary>
        /// Animals are open to anyone past the ward unless their ZDO holds a nonzero sac_mode, in
        /// which case the policy decides; an animal without a valid ZNetView counts as
        /// unrestricted.
        /// </summary>
        internal static bool AnimalAccess(Character c, long player)
        {
            if (!c || !Ward(player, c.transform.position)) return false;
            Piece p = c.GetComponent<Piece>();
            ZNetView z = c.GetComponent<ZNetView>();
            if (!(z && z.IsValid() && z.GetZDO().GetInt("sac_mode", 0) != 0)) return true;
            if (!p || access == null) return false;
            try { return (bool)access.Invoke(null, new object[] { p, z.GetZDO(), player, "" }); } catch (Exception ex) { Plugin.Instance.Logger.LogWarning("Access adapter failed: " + (ex.InnerException ?? ex).Message); return false; }
        }

        /// <summary>
        /// Returns an empty string when the ship counts as still, otherwise a reason key: missing,
        /// anchor_api, anchor, profile or moving. The anchor test applies only when RequireAnchor
        /// is set and the anchoring plugin is loaded, and then only while its toggle is on.
        /// </summary>
        internal static string Stationary(Ship ship)
        {
            if (!ship) return "missing";
            if (Plugin.RequireAnchor.Value && anchorInstalled)
            {
                if (anchorValue == null) return "anchor_api";
                bool on = (bool)anchorValue.GetValue(anchorEnabled);
                if (on && !ship.GetComponent<ZNetView>().GetZDO().GetBool("VS_anchored", false)) return "anchor";
            }
            Rigidbody body = ship.GetComponent<Rigidbody>();
            if (!body) return "profile";
            Vector3 linear = body.linearVelocity;
            // Vertical velocity is dropped, so bobbing on waves does not count as movement.
            linear.y = 0f;
            Ship.Speed cruise = (Ship.Speed)AccessTools.Field(typeof(Ship), "m_speed").GetValue(ship);
            // All three must hold: sail speed at Stop, horizontal speed at most MaxSpeed, spin at
            // most MaxAngular. Example: with MaxSpeed 0.5, a velocity of (0.3, 2, 0.4) flattens to
            // magnitude 0.5 and passes.
            return cruise == Ship.Speed.Stop && linear.magnitude <= Plugin.MaxSpeed.Value && body.angularVelocity.magnitude <= Plugin.MaxAngular.Value ? "" : "moving";
        }

        /// <summary>
        /// True only when the anchoring plugin is loaded, its Value property was found and the
        /// toggle is on.
        /// </summary>
        internal static bool AnchorRequired => anchorInstalled && anchorValue != null && (bool)anchorValue.GetValue(anchorEnabled);

        /// <summary>
        /// ZDO-only counterpart of BoatAccess and AnimalAccess, for objects that may not be loaded.
        /// The policy gets the prefab's Piece rather than an instance's. The owner is sac_owner, or
        /// the creator when that is zero, and a nonzero owner equal to player passes without
        /// calling the policy.
        /// </summary>
        internal static bool RecordAccess(ZDO z, long player, bool boat)
        {
            if (!WardRecords(player, z.GetPosition())) return false;
            // With boat false, or OwnerOnly off, anyone who passes the ward records is admitted.
            if (!accessInstalled) return !boat || !Plugin.OwnerOnly.Value || z.GetLong(ZDOVars.s_creator, 0) == player;
            if (!boat && z.GetInt("sac_mode", 0) == 0) return true;
            GameObject prefab = ZNetScene.instance.GetPrefab(z.GetPrefab());
            Piece p = prefab ? prefab.GetComponent<Piece>() : null;
            if (access == null || !p) return false;
            long owner = z.GetLong("sac_owner", 0), creator = z.GetLong(ZDOVars.s_creator, 0);
            if (owner == 0) owner = creator;
            if (owner != 0 && owner == player) return true;
            try { return (bool)access.Invoke(null, new object[] { p, z, player, "" }); } catch (Exception ex) { Plugin.Instance.Logger.LogWarning("Access adapter failed: " + (ex.InnerException ?? ex).Message); return false; }
        }

        internal static bool WardRecords(long player, Vector3 point)
        {
            // Prefabs that share a name hash keep their largest ward radius; this map is rebuilt
            // on every call.
            Dictionary<int, float> radii = ZNetScene.instance.m_prefabs.Where(p => p && p.GetComponent<PrivateArea>()).GroupBy(p => p.name.GetStableHashCode()).ToDictionary(g => g.Key, g => g.Max(p => p.GetComponent<PrivateArea>().m_radius));
            if (radii.Count == 0) return true;
            List<ZDO> near = new(), far = new();
            // The sector reach is the largest radius divided by 64, rounded up, plus one: a
            // largest radius of 32 gives 1 + 1 = 2.
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(point), new SimulationDistance(Mathf.CeilToInt(radii.Values.Max() / 64f) + 1, 0, false), near, far);
            foreach (ZDO area in near.Concat(far))
                if (radii.TryGetValue(area.GetPrefab(), out float radius) && area.GetBool(ZDOVars.s_enabled, false) && Utils.DistanceXZ(area.GetPosition(), point) < radius && area.GetLong(ZDOVars.s_creator, 0) != player)
                {
                    int n = area.GetInt(ZDOVars.s_permitted, 0);
                    // Permitted ids are stored as pu_id0 up to pu_id(n-1); the clamp makes a
                    // negative count scan nothing and caps the scan at 4096 slots.
                    bool permitted = Enumerable.Range(0, Mathf.Clamp(n, 0, 4096)).Any(i => area.GetLong("pu_id" + i, 0) == player);
                    if (!permitted) return false;
                }
            return true;
        }

        /// <summary>
        /// Busy while the lease key holds a nonzero owner whose expiry tick is still ahead of
        /// network time, or while any container under the character, inactive ones included, is in
        /// use.
        /// </summary>
        internal static bool InventoryBusy(Character c)
        {
            ZDO z = c.GetComponent<ZNetView>().GetZDO();
            if (PackLease.Length > 0 && z.GetLong(PackLease, 0) != 0 && ZNet.instance && z.GetLong(PackUntil, 0) > ZNet.instance.GetTime().Ticks) return true;
            return c.GetComponentsInChildren<Container>(true).Any(x => x.IsInUse());
        }

        /// <summary>
        /// Needs both bag methods, a local player, the inventory GUI and AnimalAccess for the local
        /// player. An Equipped property that is false aborts, while a missing property does not.
        /// </summary>
        internal static bool OpenPacks(Character c)
        {
            if (packBind == null || packOpen == null || !Player.m_localPlayer || !InventoryGui.instance || !AnimalAccess(c, Player.m_localPlayer.GetPlayerID())) return false;
            try
            {
                object bag = packBind.Invoke(null, new object[] { c });
                if (bag == null) return false;
                object equipped = AccessTools.Property(bag.GetType(), "Equipped")?.GetValue(bag);
                if (equipped is bool b && !b) return false;
                InventoryGui.instance.Show(null, 1);
                packOpen.Invoke(bag, new object[] { InventoryGui.instance });
                return true;
            }
            catch (Exception ex) { Plugin.Instance.Logger.LogWarning("Saddlebag adapter failed: " + ex.GetType().Name); return false; }
        }

        /// <summary>
        /// Matches the taming plugin's values by their string names. Hermaphrodite returns ⚥
        /// without calling Read, and Read then picks ♂ or ♀. Disabled, any other value, a missing
        /// method or an exception all give an empty string and white.
        /// </summary>
        internal static string Sex(Character c, out Color color)
        {
            color = Color.white;
            if (sexRead == null || sexMode == null) return "";
            try
            {
                string mode = sexMode.Invoke(null, new object[] { c })?.ToString();
                if (mode == "Disabled") return "";
                if (mode == "Hermaphrodite") { color = new(.7f, .4f, 1f); return "⚥"; }
                string read = sexRead.Invoke(null, new object[] { c })?.ToString() ?? "";
                if (read == "Male") { color = new(.35f, .65f, 1f); return "♂"; }
                if (read == "Female") { color = new(1f, .45f, .65f); return "♀"; }
            }
            catch { }
            return "";
        }

        /// <summary>
        /// Does nothing unless the taming plugin is loaded. Each postfix is added only if its
        /// target method is found, so a missing method disables just that feature.
        /// </summary>
        internal static void Patch(Harmony harmony)
        {
            if (!Chainloader.PluginInfos.TryGetValue("Ellavex.Taming", out PluginInfo taming)) return;
            Assembly a = taming.Instance.GetType().Assembly;
            Type runtime = a.GetType("Ellavex.Taming.MountPackStorage");
            // A missing field, or a constant that is not a string, leaves the key empty.
            PackLease = AccessTools.Field(runtime, "Lease")?.GetRawConstantValue() as string ?? "";
            PackUntil = AccessTools.Field(runtime, "Until")?.GetRawConstantValue() as string ?? "";
            MethodInfo markerRead = AccessTools.Method(a.GetType("Ellavex.Taming.MountMarkers"), "Read", new[] { typeof(ZDO) });
            if (markerRead != null) harmony.Patch(markerRead, postfix: new HarmonyMethod(typeof(Integrations), nameof(MapRecord)));
            MethodInfo sender = AccessTools.Method(runtime, "Sender");
            if (sender != null) harmony.Patch(sender, postfix: new HarmonyMethod(typeof(Integrations), nameof(BagSender)));
            MethodInfo gui = AccessTools.Method(a.GetType("Ellavex.Taming.MountPacks"), "ValidGui");
            if (gui != null) harmony.Patch(gui, postfix: new HarmonyMethod(typeof(Integrations), nameof(BagGui)));
        }

        /// <summary>
        /// Only narrows an allowed result, and only for animals aboard a boat: access then needs
        /// BoatAccess to the boat in the passenger record, and a boat that cannot be resolved
        /// denies.
        /// </summary>
        private static void BagSender(Component __instance, long player, ref bool __result)
        {
            if (!__result || !State.Aboard(__instance)) return;
            PassengerRecord r = State.Read(__instance.GetComponent<ZNetView>().GetZDO());
            Ship boat = r == null ? null : Native.Boat(r.Boat);
            __result = boat && BoatAccess(boat, player);
        }

        /// <summary>
        /// When the open container belongs to an animal aboard a boat that the local player cannot
        /// access, or whose boat is gone, the container is closed and the result set to false.
        /// </summary>
        private static void BagGui(InventoryGui gui, ref bool __result)
        {
            if (!__result || !Player.m_localPlayer) return;
            Container c = Native.Current(gui);
            Character beast = c ? c.GetComponentInParent<Character>() : null;
            if (!beast || !State.Aboard(beast)) return;
            PassengerRecord r = State.Read(beast.GetComponent<ZNetView>().GetZDO());
            Ship boat = r == null ? null : Native.Boat(r.Boat);
            if (!boat || !BoatAccess(boat, Player.m_localPlayer.GetPlayerID()))
            { AccessTools.Method(typeof(InventoryGui), "CloseContainer").Invoke(gui, Array.Empty<object>()); __result = false; }
        }

        /// <summary>
        /// Appends the boat's name to the marker's Name field for passengers whose boat ZDO is
        /// still known, using the prefab name when the prefab resolves and the Text.T fallback
        /// otherwise.
        /// </summary>
        private static void MapRecord(ZDO z, object __result)
        {
            PassengerRecord r = State.Read(z);
            if (r == null || __result == null) return;
            ZDO b = ZDOMan.instance?.GetZDO(r.Boat);
            if (b == null) return;
            GameObject prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(b.GetPrefab()) : null;
            string name = prefab ? Utils.GetPrefabName(prefab) : Text.T("Bateau", "Boat");
            FieldInfo d = AccessTools.Field(__result.GetType(), "Name");
            // Because Name is set through reflection, a result type without that field is left
            // unchanged.
            d?.SetValue(__result, (d.GetValue(__result) as string) + " · " + Text.T("À bord de : ", "Aboard: ") + name);
        }
    }
}

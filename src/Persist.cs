/*
 * Keeps animals and feeding troughs tied to their boats across world loads by writing GUID keys
 * into boat, animal and trough ZDOs. Restore runs on the server after ZDOMan loads, and again from
 * Tick whenever the ZDOMan instance changes. It rebuilds the GUID lookup maps and re-seats each
 * passenger by its saved boat key. A passenger with no saved key is placed only by a unique
 * seat-and-position match. Restore then picks at most one trough per boat and detaches the rest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Ellavex.Beastferry;

internal static class PersistentLinks
{
    /// <summary>
    /// BoatKey and TroughKey hold an object's own GUID, while AnimalBoat, TroughBoat and BoatTrough
    /// hold the GUID of the linked object.
    /// </summary>
    internal const string BoatKey = "bf_boat_guid_v1";
    internal const string AnimalBoat = "bf_animal_boat_guid_v1";
    internal const string TroughBoat = "bf_trough_boat_guid_v1";
    internal const string TroughKey = "bf_trough_guid_v1";
    internal const string BoatTrough = "bf_boat_trough_guid_v1";
    /// <summary>
    /// This is the ZDOMan that the last Restore ran against, so Tick can tell when a new one has
    /// appeared.
    /// </summary>
    static ZDOMan manager;
    /// <summary>
    /// Restore can be reached from both load postfixes and from Tick, so this flag blocks nested
    /// runs.
    /// </summary>
    static bool restoring;
    static readonly Dictionary<string, ZDO> boats = new();
    static readonly Dictionary<string, ZDO> troughs = new();
    /// <summary>
    /// The private object table is read by reflection, and Restore copies it with ToArray before
    /// writing anything.
    /// </summary>
    internal static IEnumerable<ZDO> All() => ((Dictionary<ZDOID, ZDO>)AccessTools.Field(typeof(ZDOMan), "m_objectsByID").GetValue(ZDOMan.instance)).Values;
    /// <summary>
    /// The "N" format needs exactly 32 hex digits with no hyphens, so a missing key that reads as
    /// empty fails this check.
    /// </summary>
    internal static bool GuidKey(string key) => Guid.TryParseExact(key, "N", out _);
    internal static bool IsBoat(ZDO z) => GuidKey(z.GetString(BoatKey)) || Plugin.Profiles?.boats.Any(b => b.prefab.GetStableHashCode() == z.GetPrefab()) == true;
    internal static string BoatIdentity(ZDO z)
    {
        // A boat without a valid key gets a fresh GUID written once, and every call registers the
        // boat in the map.
        string key = z.GetString(BoatKey); if (!GuidKey(key)) { key = Guid.NewGuid().ToString("N"); State.Write(z, () => z.Set(BoatKey, key)); }
        boats[key] = z; return key;
    }
    /// <summary>
    /// The lookup returns null when the key is malformed or unknown, or when ZDOMan no longer maps
    /// that uid to the cached ZDO.
    /// </summary>
    internal static ZDO Boat(string key) => GuidKey(key) && boats.TryGetValue(key, out ZDO z) && ZDOMan.instance.GetZDO(z.m_uid) == z ? z : null;
    internal static ZDO Trough(string key) => GuidKey(key) && troughs.TryGetValue(key, out ZDO z) && ZDOMan.instance.GetZDO(z.m_uid) == z ? z : null;
    internal static void AttachAnimal(ZDO animal, ZDO boat) => State.Write(animal, () => animal.Set(AnimalBoat, BoatIdentity(boat)));
    internal static void AttachTrough(ZDO trough, ZDO boat)
    {
        // An existing trough key is kept, so the GUID stays stable across relinks.
        string key = trough.GetString(TroughKey); if (!GuidKey(key)) key = Guid.NewGuid().ToString("N");
        string owner = BoatIdentity(boat);
        State.Write(trough, () => { trough.Set(TroughKey, key); trough.Set(TroughBoat, owner); trough.Set(Food.Association, boat.m_uid); });
        State.Write(boat, () => { boat.Set(BoatTrough, key); boat.Set(Food.MangerId, trough.m_uid); });
        troughs[key] = trough;
    }
    /// <summary>
    /// Only the server restores, and only once per ZDOMan instance.
    /// </summary>
    internal static void Tick() { if (!ZNet.instance || !ZNet.instance.IsServer()) return; if (manager != ZDOMan.instance) Restore(); }
    internal static void Restore()
    {
        if (restoring || !ZNet.instance || !ZNet.instance.IsServer() || ZDOMan.instance == null) return;
        restoring = true;
        try
        {
            manager = ZDOMan.instance; boats.Clear(); troughs.Clear(); State.Clear();
            ZDO[] objects = All().ToArray();
            ZDO[] ships = objects.Where(IsBoat).ToArray();
            // Seat tables are read before any writes, so the fallback match sees them as they were
            // loaded.
            var oldSeats = ships.ToDictionary(z => z.m_uid, z => Seats(z));
            foreach (ZDO boat in ships) BoatIdentity(boat);
            var seats = ships.ToDictionary(z => z.m_uid, _ => new Dictionary<int, ZDOID>());
            int restored = 0, relinkedTroughs = 0, unresolved = 0;
            foreach (ZDO z in objects.Where(z => z.GetString(State.Key).Length > 0))
            {
                PassengerRecord record = State.Read(z); if (record == null) continue;
                string saved = z.GetString(AnimalBoat); ZDO boat = Boat(saved);
                // Guessing is used only for records with no GUID, and exactly one matching boat is
                // needed.
                if (boat == null && !GuidKey(saved))
                {
                    ZDO[] matches = ships.Where(b => oldSeats[b.m_uid].ContainsKey(record.Slot) && BerthMatches(b, z, record)).ToArray();
                    if (matches.Length == 1) boat = matches[0];
                }
                if (boat == null)
                {
                    unresolved++;
                    // A record whose GUID points to a missing boat is cleared and flagged for
                    // rescue, with Birth set when s_pregnant is nonzero.
                    if (GuidKey(saved)) State.Write(z, () => { z.Set(State.Key, ""); z.Set(AnimalBoat, ""); z.Set(State.Rescue, true); z.Set(State.Birth, z.GetLong(ZDOVars.s_pregnant) != 0); });
                    continue;
                }
                Dictionary<int, ZDOID> seat = seats[boat.m_uid];
                // When two animals claim the same slot, the first one seen keeps it and the later
                // one counts as unresolved.
                if (seat.ContainsKey(record.Slot)) { unresolved++; continue; }
                record.Boat = boat.m_uid; State.Set(z, record); AttachAnimal(z, boat);
                seat[record.Slot] = z.m_uid; restored++;
            }
            // Every boat's seat table is overwritten, including empty ones.
            foreach (ZDO boat in ships) State.WriteSeats(boat, seats[boat.m_uid]);
            ZDO[] tubs = objects.Where(z => z.GetPrefab() == Food.Prefab.GetStableHashCode()).ToArray();
            foreach (ZDO tub in tubs)
            {
                string key = tub.GetString(TroughKey);
                // When duplicate keys exist, the first tub with that key keeps the map entry.
                if (GuidKey(key) && !troughs.ContainsKey(key)) troughs[key] = tub;
            }
            foreach (ZDO boat in ships)
            {
                string identity = boat.GetString(BoatKey);
                ZDO[] candidates = tubs.Where(z => z.GetString(TroughBoat) == identity).ToArray();
                if (candidates.Length == 0)
                    candidates = tubs.Where(z => !GuidKey(z.GetString(TroughBoat)) && !GuidKey(z.GetString(TroughKey)) &&
                        z.GetZDOID(Food.Association) != ZDOID.None && NearTrough(boat, z) && ships.Count(b => NearTrough(b, z)) == 1).ToArray();
                ZDO preferred = Trough(boat.GetString(BoatTrough));
                // The prior link wins if it is still a candidate; otherwise the tub with the
                // largest item data is chosen, with ties broken by uid text.
                if (preferred == null || !candidates.Contains(preferred))
                    preferred = candidates.OrderByDescending(z => z.GetByteArray(ZDOVars.s_items)?.Length ?? 0).ThenBy(z => z.m_uid.ToString()).FirstOrDefault();
                if (preferred != null) { AttachTrough(preferred, boat); relinkedTroughs++; }
                else State.Write(boat, () => { boat.Set(Food.MangerId, ZDOID.None); boat.Set(BoatTrough, ""); });
                foreach (ZDO other in candidates.Where(z => z != preferred)) DetachTrough(other);
            }
            // Tubs chosen above now resolve to a boat, so this pass detaches only orphans.
            foreach (ZDO z in tubs) if (Boat(z.GetString(TroughBoat)) == null) DetachTrough(z);
            Plugin.Instance.Logger.LogInfo($"Persistent relink: boats={ships.Length} animals={restored} troughs={relinkedTroughs} unresolvedAnimals={unresolved}");
        }
        finally { restoring = false; }
    }
    /// <summary>
    /// Any failure while reading a seat table is treated as an empty table.
    /// </summary>
    static Dictionary<int, ZDOID> Seats(ZDO z) { try { return State.Occupants(z); } catch { return new(); } }
    static bool BerthMatches(ZDO boat, ZDO animal, PassengerRecord r)
    {
        BoatProfile b = Plugin.Profiles?.boats.FirstOrDefault(p => p.prefab.GetStableHashCode() == boat.GetPrefab());
        if (b == null || r.Slot >= b.slots.Length || b.slots[r.Slot].category != r.Category.ToString()) return false;
        // The recorded local offset is rotated into world space, and the animal must lie within
        // 1.25 horizontally and 2.5 vertically of that point.
        Vector3 expected = boat.GetPosition() + boat.GetRotation() * r.Position;
        Vector3 d = animal.GetPosition() - expected;
        return new Vector2(d.x, d.z).magnitude < 1.25f && Mathf.Abs(d.y) < 2.5f;
    }
    static bool NearTrough(ZDO boat, ZDO trough)
    {
        // The trough is moved into the boat's local frame. For a longship at local (0.3, 1.0,
        // 2.2), the offsets are .3, .2 and .3, so the check passes.
        Vector3 local = Quaternion.Inverse(boat.GetRotation()) * (trough.GetPosition() - boat.GetPosition());
        bool ash = boat.GetPrefab() == "VikingShip_Ashlands".GetStableHashCode();
        bool longship = boat.GetPrefab() == "VikingShip".GetStableHashCode();
        Vector3 expected = ash ? new Vector3(0f, 2f, -1f) : longship ? new Vector3(0f, 0.7f, 2f) : new Vector3(0f, 0.4f, -1f);
        return Mathf.Abs(local.x - expected.x) < .45f && Mathf.Abs(local.z - expected.z) < .45f && Mathf.Abs(local.y - expected.y) < 1.5f;
    }
    /// <summary>
    /// The trough keeps its own TroughKey so it can be linked again later.
    /// </summary>
    internal static void DetachTrough(ZDO z) => State.Write(z, () => { z.Set(TroughBoat, ""); z.Set(Food.Association, ZDOID.None); });
    /// <summary>
    /// Clearing the manager makes the next Tick run Restore again.
    /// </summary>
    internal static void Clear() { manager = null; boats.Clear(); troughs.Clear(); }
}

[HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.LoadChunks))] internal static class RestoreChunkLinks { [HarmonyPostfix] static void Postfix() => PersistentLinks.Restore(); }
[HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.Load))] internal static class RestoreLegacyLinks { [HarmonyPostfix] static void Postfix() => PersistentLinks.Restore(); }

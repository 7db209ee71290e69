/*
 * Feeds tamed animals riding a boat, either from the acting player's inventory or from a manger
 * container that is spawned on the boat and linked to it. When the feeding code runs on the peer
 * that owns the data it borrows ZDO ownership, consumes one matching item and then restores
 * ownership. Otherwise Permit lends the animal to another peer, stamps it with a token and a
 * ten-second deadline, and sends a grant RPC. Tick, called repeatedly, registers the RPCs on the
 * current router and expires stale permits. On the receiving peer it drains queued grants, feeds,
 * and acknowledges, so the issuer can restore ownership through Finish.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using UnityEngine;
namespace Ellavex.Beastferry;
internal static class Food
{
    internal const string Prefab = "Beastferry_Manger";
    /// <summary>
    /// ZDO key on a manger that holds its boat's id; DetachBoat and AttachedManger test it.
    /// </summary>
    internal const string Association = "bf_manger_boat_v1";
    /// <summary>
    /// ZDO key on the boat that holds its manger's id.
    /// </summary>
    internal const string MangerId = "bf_manger_id_v1";
    /// <summary>
    /// ZDO keys on the animal: the token of the permit in flight, and the ticks of network time
    /// until which Busy reports true.
    /// </summary>
    internal const string Token = "bf_feed_token_v1";
    internal const string Until = "bf_feed_until_v1";
    internal const string GrantRpc = "Beastferry_FoodGrant_v1";
    internal const string AckRpc = "Beastferry_FoodAck_v1";
    static GameObject template;
    /// <summary>
    /// Permits issued by Permit, keyed by token: the animal, the peer lent ownership, the owner to
    /// restore, and a realtime deadline after which Tick finishes the permit.
    /// </summary>
    static readonly Dictionary<string, (ZDOID animal, long peer, long owner, float deadline)> permits = new();
    /// <summary>
    /// Grants received over the grant RPC, waiting for the animal's ownership and token to arrive;
    /// the handler caps this queue at 64.
    /// </summary>
    static readonly Queue<(string token, ZDOID animal, ZDOID boat, ZDOID bin, float deadline)> grants = new();
    /// <summary>
    /// Tokens already acted on, so a repeated or re-queued grant never feeds twice.
    /// </summary>
    static readonly HashSet<string> consumed = new();
    /// <summary>
    /// Per-boat realtime before which Auto skips that boat.
    /// </summary>
    static readonly Dictionary<ZDOID, float> nextAuto = new();
    /// <summary>
    /// Router the RPCs were registered on; Tick registers them again when ZRoutedRpc.instance
    /// changes.
    /// </summary>
    static ZRoutedRpc routed;
    /// <summary>
    /// Builds the manger prefab once by cloning the wooden chest into a 3 by 2 container that is
    /// not destroyed when empty. It clears the roof and support wear flags and m_supports, then
    /// adds the follower and appearance behaviours.
    /// </summary>
    internal static void Register()
    {
        if (template) return;
        template = PrefabManager.Instance.CreateClonedPrefab(Prefab, "piece_chest_wood");
        Container container = template.GetComponent<Container>();
        container.m_name = "$bf_manger";
        container.m_width = 3;
        container.m_height = 2;
        container.m_checkGuardStone = true;
        container.m_autoDestroyEmpty = false;
        Piece piece = template.GetComponent<Piece>();
        if (piece) { piece.m_name = "$bf_manger"; piece.m_description = "$bf_manger"; }
        WearNTear wear = template.GetComponent<WearNTear>();
        if (wear) { wear.m_noSupportWear = false; wear.m_noRoofWear = false; wear.m_supports = false; }
        template.AddComponent<MangerFollower>();
        template.AddComponent<MangerAppearance>();
        PrefabManager.Instance.AddPrefab(new CustomPrefab(template, false));
    }
    internal static void EnsureManger(Ship ship)
    {
        ZNetView view = ship.GetComponent<ZNetView>();
        ZDO source = view.GetZDO();
        ZDOID id = source.GetZDOID(MangerId);
        ZDO trough = PersistentLinks.Trough(source.GetString(PersistentLinks.BoatTrough, ""));
        // An existing persistent trough link wins: the boat's manger id is only synced to it, and
        // nothing is spawned.
        if (trough != null) { if (id != trough.m_uid) State.Write(source, () => source.Set(MangerId, trough.m_uid)); return; }
        if (id != ZDOID.None)
        {
            // A live manger is kept. For a destroyed one, both the id and the link are cleared
            // before a new manger is spawned below.
            if (!Native.Destroyed(id)) return;
            State.Write(source, () =>
            {
                source.Set(MangerId, ZDOID.None);
                source.Set(PersistentLinks.BoatTrough, "");
            });
        }
        if (!template || Native.BoatProfile(ship) == null) return;
        GameObject clone = UnityEngine.Object.Instantiate(template, ship.transform.TransformPoint(Position(ship)), ship.transform.rotation);
        ZNetView cloneView = clone.GetComponent<ZNetView>();
        // Without a valid view no networked object exists, so the clone is discarded and the boat
        // stores no id.
        if (!cloneView || !cloneView.IsValid()) { UnityEngine.Object.Destroy(clone); return; }
        RemoteAuthority.Created(cloneView.GetZDO());
        PersistentLinks.AttachTrough(cloneView.GetZDO(), source);
        Piece cp = clone.GetComponent<Piece>();
        Piece bp = ship.GetComponent<Piece>();
        // Copies the boat's creator onto both the manger's ZDO and its Piece fields, so the manger
        // records the same creator as the boat.
        if (cp && bp)
        {
            cloneView.GetZDO().Set(ZDOVars.s_creator, bp.GetCreator());
            cloneView.GetZDO().Set(ZDOVars.s_creatorIndex, bp.GetCreatorPlatformUserIdIndex(), false);
            AccessTools.Field(typeof(Piece), "m_creator").SetValue(cp, bp.GetCreator());
            AccessTools.Field(typeof(Piece), "m_creatorPlatformUserIDIndex").SetValue(cp, bp.GetCreatorPlatformUserIdIndex());
        }
        State.Write(source, () => source.Set(MangerId, cloneView.GetZDO().m_uid));
    }
    /// <summary>
    /// Local placement: a per-hull offset whose height is the median of nine deck samples on a 3 by
    /// 3 grid (0.6 apart in x, 0.3 in z). After sorting, index 9/2 = 4 is taken, so a single high
    /// or low sample is ignored. The body's lowest bound is then subtracted, so a body with min.y
    /// of -0.2 is raised by 0.2 and its base rests on the deck.
    /// </summary>
    internal static Vector3 Position(Ship ship)
    {
        string prefab = Utils.GetPrefabName(ship.gameObject);
        Vector3 offset = prefab == "VikingShip_Ashlands" ? new(0, 2f, -1f) : prefab == "VikingShip" ? new(0, .7f, 2f) : new(0, .4f, -1f);
        List<float> heights = new();
        foreach (float x in new[] { -.6f, 0, .6f }) foreach (float z in new[] { -.3f, 0, .3f }) heights.Add(Deck.Surface(ship, offset + new Vector3(x, 0, z)).y);
        heights.Sort(); offset.y = heights[heights.Count / 2];
        GameObject prefabObject = template ? template : PrefabManager.Instance.GetPrefab(Prefab);
        if (prefabObject) offset.y -= MangerAppearance.BodyBounds(prefabObject).min.y;
        return offset;
    }
    /// <summary>
    /// Reaches only loaded containers: each one that carries MangerFollower and whose Association
    /// equals this boat is unlinked and handed to Salvage.
    /// </summary>
    internal static void DetachBoat(ZDOID boat)
    {
        foreach (Container container in UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None))
        {
            ZNetView view = container.GetComponent<ZNetView>();
            if (container.GetComponent<MangerFollower>() && view && view.IsValid() && view.GetZDO().GetZDOID(Association) == boat)
            {
                PersistentLinks.DetachTrough(view.GetZDO());
                container.GetComponent<MangerFollower>().Salvage();
            }
        }
    }
    /// <summary>
    /// Unlinks the manger saved on a boat's ZDO without it being loaded. This happens only when
    /// that ZDO has the manger prefab hash and its Association points back at this boat, so a stale
    /// id is ignored.
    /// </summary>
    internal static void DetachSavedTrough(ZDO boat)
    {
        ZDO child = ZDOMan.instance.GetZDO(boat.GetZDOID(MangerId));
        if (child != null && child.GetPrefab() == StringExtensionMethods.GetStableHashCode(Prefab) && child.GetZDOID(Association) == boat.m_uid) PersistentLinks.DetachTrough(child);
    }
    internal static Container Manger(Ship ship)
    {
        // Null when the manger object is not loaded.
        GameObject go = Native.Find(ship.GetComponent<ZNetView>().GetZDO().GetZDOID(MangerId)); return go ? go.GetComponent<Container>() : null;
    }
    internal static bool Visible(Ship ship)
    {
        // A local preference keyed by world UID plus boat id, so each world and each boat keep
        // their own setting.
        return LocalPreferences.Current.TroughVisible(ZNet.instance.GetWorldUID() + ":" + ship.GetComponent<ZNetView>().GetZDO().m_uid);
    }
    internal static void Toggle(Ship ship)
    {
        // Flips and saves the preference, then applies it to the manger if it is loaded.
        LocalPreferences.Current.SetTroughVisible(ZNet.instance.GetWorldUID() + ":" + ship.GetComponent<ZNetView>().GetZDO().m_uid, !Visible(ship));
        LocalPreferences.Save();
        Container manger = Manger(ship);
        if (manger) manger.GetComponent<MangerFollower>().ApplyVisibility(Visible(ship));
    }
    /// <summary>
    /// True while the Until stamp lies in the future. Permit sets it ten seconds ahead, and Finish
    /// resets it to 0.
    /// </summary>
    internal static bool Busy(Character c) { return c.GetComponent<ZNetView>().GetZDO().GetLong(Until) > ZNet.instance.GetTime().Ticks; }
    internal static bool AttachedManger(Component component)
    {
        if (!component.GetComponent<MangerFollower>()) return false;
        ZNetView view = component.GetComponent<ZNetView>(); return view && view.IsValid() && view.GetZDO().GetZDOID(Association) != ZDOID.None;
    }
    /// <summary>
    /// Reads m_consumeItems by reflection on the AI's runtime type. A missing field or a
    /// non-enumerable value yields an empty diet, and destroyed entries are filtered out.
    /// </summary>
    internal static IEnumerable<ItemDrop> Diet(Character c)
    {
        BaseAI ai = c.GetComponent<BaseAI>();
        if (!ai) return Array.Empty<ItemDrop>();
        return AccessTools.Field(ai.GetType(), "m_consumeItems")?.GetValue(ai) is not IEnumerable list ? Array.Empty<ItemDrop>() : list.Cast<object>().OfType<ItemDrop>().Where(x => x).ToArray();
    }
    /// <summary>
    /// Returns a status key: "missing" unless this peer owns a live tamed animal; "diet" when
    /// nothing is edible; "fed" when the animal is not hungry; "food" when no match exists or the
    /// removal fails; "ate" after one item goes to OnConsumedItem. Items match by prefab name, and
    /// the top row is searched first. So column 2 of row 0 is eaten before column 0 of row 1.
    /// </summary>
    static string Eat(Character c, Inventory inventory)
    {
        Tameable tame = c.GetComponent<Tameable>(); ZNetView view = c.GetComponent<ZNetView>();
        if (!c.IsTamed() || c.IsDead() || !view.IsOwner()) return "missing";
        if (!tame) return "diet";
        if (!tame.IsHungry()) return "fed";
        ItemDrop[] diet = Diet(c).ToArray();
        if (diet.Length == 0) return "diet";
        ItemDrop.ItemData[] foods = inventory.GetAllItems().Where(x => x.m_dropPrefab && diet.Any(d => Utils.GetPrefabName(d.gameObject) == Utils.GetPrefabName(x.m_dropPrefab))).OrderBy(x => x.m_gridPos.y).ThenBy(x => x.m_gridPos.x).ToArray();
        if (foods.Length == 0) return "food";
        ItemDrop.ItemData item = foods[0];
        ItemDrop prefab = item.m_dropPrefab.GetComponent<ItemDrop>();
        if (!prefab) return "diet";
        if (!inventory.RemoveItem(item, 1)) return "food";
        AccessTools.Method(typeof(Tameable), "OnConsumedItem").Invoke(tame, new object[] { prefab });
        return "ate";
    }
    internal static string FeedPlayer(Ship ship, Character c, Player actor)
    {
        // The animal must be recorded aboard this very boat.
        if (!State.Aboard(c) || State.Read(c.GetComponent<ZNetView>().GetZDO())?.Boat != ship.GetComponent<ZNetView>().GetZDO().m_uid) return "missing";
        if (Integrations.InventoryBusy(c) || Busy(c)) return "busy";
        ZNetView animal = c.GetComponent<ZNetView>(); long local = actor.GetComponent<ZNetView>().GetZDO().GetOwner();
        // If this session owns the actor's ZDO, the meal is taken here from that inventory under
        // borrowed animal ownership. Otherwise the actor's peer is granted the feed.
        if (local == ZDOMan.GetSessionID())
        {
            long previous = animal.GetZDO().GetOwner();
            animal.GetZDO().SetOwner(local);
            // The finally restores the previous owner even if Eat throws, and pushes the ZDO to
            // that owner when it was another peer.
            try { return Eat(c, actor.GetInventory()); }
            finally { animal.GetZDO().SetOwner(previous); if (previous != local) ZDOMan.instance.ForceSendZDO(previous, c.GetZDOID()); }
        }
        return Permit(ship, c, local, ZDOID.None);
    }
    static string Permit(Ship ship, Character c, long peer, ZDOID source)
    {
        ZNetView v = c.GetComponent<ZNetView>();
        string token = Guid.NewGuid().ToString("N");
        long owner = v.GetZDO().GetOwner();
        // Token and deadline are written before ownership moves, so the receiving peer can match
        // the grant's token against the ZDO it receives.
        State.Write(v.GetZDO(), () => { v.GetZDO().Set(Token, token); v.GetZDO().Set(Until, ZNet.instance.GetTime().Ticks + TimeSpan.TicksPerSecond * 10); });
        v.GetZDO().SetOwner(peer); ZDOMan.instance.ForceSendZDO(peer, c.GetZDOID());
        // The realtime deadline mirrors the ten-second stamp. Without an ack by then, Tick
        // finishes the permit and ownership returns to owner.
        permits[token] = (c.GetZDOID(), peer, owner, Time.realtimeSinceStartup + 10f);
        // Order is world UID, token, animal, boat, bin, as the grant handler reads them. source is
        // ZDOID.None when feeding from the player's inventory.
        ZPackage package = new(); package.Write(ZNet.instance.GetWorldUID()); package.Write(token); package.Write(c.GetZDOID()); package.Write(ship.GetComponent<ZNetView>().GetZDO().m_uid); package.Write(source);
        ZRoutedRpc.instance.InvokeRoutedRPC(peer, GrantRpc, package);
        return "feeding";
    }
    /// <summary>
    /// Refuses while the container is open by anyone or the animal is busy. If another peer owns
    /// the container, that peer is granted the feed; an owner of 0 or a disconnected owner yields
    /// "busy".
    /// </summary>
    internal static string FeedManger(Ship ship, Character c, Player actor)
    {
        if (!Plugin.Manger.Value) return "disabled";
        Container manger = Manger(ship);
        if (!manger) return "missing";
        ZNetView container = manger.GetComponent<ZNetView>();
        if (!container || !container.IsValid() || manger.IsInUse() || container.GetZDO().GetInt(ZDOVars.s_inUse) != 0 || Integrations.InventoryBusy(c) || Busy(c)) return "busy";
        if (container.GetZDO().GetOwner() != ZDOMan.GetSessionID())
        {
            long owner = container.GetZDO().GetOwner();
            return owner == 0 || ZNet.instance.GetPeer(owner) == null ? "busy" : Permit(ship, c, owner, container.GetZDO().m_uid);
        }
        ZNetView animal = c.GetComponent<ZNetView>(); long previousAnimal = animal.GetZDO().GetOwner(), previousContainer = container.GetZDO().GetOwner();
        container.GetZDO().SetOwner(ZDOMan.GetSessionID()); animal.GetZDO().SetOwner(ZDOMan.GetSessionID());
        // Load refreshes the inventory from the container's ZDO before eating. The finally
        // restores both owners and resends each ZDO to any previous owner that was another peer.
        try { AccessTools.Method(typeof(Container), "Load").Invoke(manger, Array.Empty<object>()); return Eat(c, manger.GetInventory()); }
        finally { container.GetZDO().SetOwner(previousContainer); animal.GetZDO().SetOwner(previousAnimal); if (previousContainer != 0 && previousContainer != ZDOMan.GetSessionID()) ZDOMan.instance.ForceSendZDO(previousContainer, container.GetZDO().m_uid); if (previousAnimal != 0 && previousAnimal != ZDOMan.GetSessionID()) ZDOMan.instance.ForceSendZDO(previousAnimal, c.GetZDOID()); }
    }
    /// <summary>
    /// Runs at most once per ten realtime seconds per boat. For each hungry, non-busy occupant in
    /// key order it tries the manger; the null actor is never read by FeedManger.
    /// </summary>
    internal static void Auto(Ship ship)
    {
        if (!Plugin.AutoFeed.Value || !Plugin.Manger.Value) return;
        ZDO z = ship.GetComponent<ZNetView>().GetZDO();
        if (nextAuto.TryGetValue(z.m_uid, out float at) && at > Time.realtimeSinceStartup) return;
        nextAuto[z.m_uid] = Time.realtimeSinceStartup + 10;
        foreach (ZDOID id in State.Occupants(z).OrderBy(x => x.Key).Select(x => x.Value))
        {
            Character c = Native.Animal(id);
            if (c && !Busy(c) && (c.GetComponent<Tameable>()?.IsHungry() ?? false)) FeedManger(ship, c, null);
        }
    }
    internal static void Tick()
    {
        if (routed != ZRoutedRpc.instance && ZRoutedRpc.instance != null)
        {
            routed = ZRoutedRpc.instance;
            routed.Register<ZPackage>(GrantRpc, (sender, p) =>
            {
                // The grant handler runs only on clients, for server packets of at most 512 bytes
                // that carry this world's UID.
                if (ZNet.instance.IsServer() || sender != ZNet.instance.GetServerPeer().m_uid || p.Size() > 512 || p.ReadLong() != ZNet.instance.GetWorldUID()) return;
                string token = p.ReadString(); ZDOID animal = p.ReadZDOID(), boat = p.ReadZDOID(), bin = p.ReadZDOID();
                // Leftover bytes, a malformed token, a token already used, or 64 waiting grants
                // each drop the grant.
                if (p.GetPos() != p.Size() || !Guid.TryParseExact(token, "N", out _) || consumed.Contains(token) || grants.Count >= 64) return;
                grants.Enqueue((token, animal, boat, bin, Time.realtimeSinceStartup + 10));
            });
            routed.Register<ZPackage>(AckRpc, (sender, p) =>
            {
                // The ack handler runs on the server and accepts only the peer the permit was
                // issued to. It finishes the permit and relays the status, which the client shows
                // as translated panel text.
                if (!ZNet.instance.IsServer() || p.Size() > 1024) return;
                string token = p.ReadString(), status = p.ReadString();
                if (!permits.TryGetValue(token, out var permit) || permit.peer != sender) return;
                permits.Remove(token); Finish(token, permit);
                ZPackage package = new(); package.Write(status); routed.InvokeRoutedRPC(sender, "Beastferry_FoodStatus_v1", package);
            });
            routed.Register<ZPackage>("Beastferry_FoodStatus_v1", (sender, p) => { if (!ZNet.instance.IsServer() && sender == ZNet.instance.GetServerPeer().m_uid) PassengerPanel.Status = Text.Get(p.ReadString()); });
        }
        var expired = permits.Where(x => x.Value.deadline < Time.realtimeSinceStartup).ToArray();
        foreach (var item in expired) { permits.Remove(item.Key); Finish(item.Key, item.Value); }
        // Counts down the starting queue size, so each grant is examined once per tick even when
        // it is put back at the end.
        for (int i = grants.Count; i-- > 0;)
        {
            var g = grants.Dequeue();
            if (g.deadline < Time.realtimeSinceStartup) continue;
            Character animal = Native.Animal(g.animal); Ship ship = Native.Boat(g.boat); Player actor = Player.m_localPlayer;
            if (!animal || !ship || !actor) continue;
            ZNetView animalView = animal.GetComponent<ZNetView>();
            // Ownership or the token may not have arrived yet, so the grant is retried on later
            // ticks until its own deadline passes.
            if (!animalView.IsOwner() || animalView.GetZDO().GetString(Token, "") != g.token) { if (!consumed.Contains(g.token)) grants.Enqueue(g); continue; }
            if (consumed.Contains(g.token)) continue;
            consumed.Add(g.token);
            string status = "denied";
            // Feeding needs a live stamp and the animal recorded on the granted boat; otherwise
            // the status stays "denied".
            if (animalView.GetZDO().GetLong(Until) > ZNet.instance.GetTime().Ticks && State.Read(animalView.GetZDO())?.Boat == g.boat)
            {
                // An inventory feed also needs boat and animal access for this player, and the
                // player within BoardRange plus 10; a range of 5 allows 15.
                if (g.bin == ZDOID.None && Integrations.BoatAccess(ship, actor.GetPlayerID(), true) && Integrations.AnimalAccess(animal, actor.GetPlayerID()) && Vector3.Distance(actor.transform.position, animal.transform.position) <= Plugin.BoardRange.Value + 10f) status = Eat(animal, actor.GetInventory());
                else if (g.bin != ZDOID.None)
                {
                    Container manger = Manger(ship); ZNetView mangerView = manger ? manger.GetComponent<ZNetView>() : null;
                    // A manger feed needs this peer to own the boat's manger, with the granted id,
                    // while it is not in use.
                    if (manger && mangerView && mangerView.IsOwner() && mangerView.GetZDO().m_uid == g.bin && !manger.IsInUse()) status = Eat(animal, manger.GetInventory());
                }
            }
            // The animal's ZDO is pushed to the server before the ack is sent.
            ZDOMan.instance.ForceSendZDO(ZNet.instance.GetServerPeer().m_uid, animal.GetZDOID());
            ZPackage ack = new(); ack.Write(g.token); ack.Write(status); routed?.InvokeRoutedRPC(ZNet.instance.GetServerPeer().m_uid, AckRpc, ack);
        }
    }
    /// <summary>
    /// Clears the stamp only if it still carries this token, leaving a newer permit's stamp intact.
    /// It returns ownership to the original owner only while the lent peer still holds it and the
    /// animal's inventory is not busy.
    /// </summary>
    static void Finish(string token, (ZDOID animal, long peer, long owner, float deadline) permit)
    {
        ZDO z = ZDOMan.instance.GetZDO(permit.animal);
        if (z == null) return;
        if (z.GetString(Token, "") == token)
        {
            State.Write(z, () => { z.Set(Token, ""); z.Set(Until, 0L); });
        }
        if (z.GetOwner() == permit.peer)
        {
            Character animal = Native.Animal(permit.animal);
            if (!animal || !Integrations.InventoryBusy(animal)) z.SetOwner(permit.owner);
        }
    }
    /// <summary>
    /// Unregisters the three RPCs and drops all permits, grants, used tokens and auto-feed timers.
    /// </summary>
    internal static void Clear()
    {
        Network.Detach(routed, GrantRpc, AckRpc, "Beastferry_FoodStatus_v1");
        permits.Clear(); grants.Clear(); consumed.Clear(); nextAuto.Clear(); routed = null;
    }
}

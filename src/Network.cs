/*
 * Carries transport requests from a client to the server, and results back, over two routed RPCs.
 * Send records a pending token and sends a versioned package. On the server, Receive validates it,
 * replays duplicates through the OperationLedger and rate-limits the sender. It then hands
 * requests from other peers to RemoteAuthority, or runs the action for the host's own player under
 * resource locks. Its finally block releases locks and replies unless the work was delegated;
 * FinishRemote then does both later. Result shows an answer only for a still-pending token, and
 * Tick expires tokens after 15 seconds.
 */
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Ellavex.Beastferry
{
    internal static class Network
    {
        private const string Request = "Beastferry_Request_v1", Response = "Beastferry_Result_v1";
        private static ZRoutedRpc rpc;
        private static readonly OperationLedger ledger = new OperationLedger();
        /// <summary>
        /// Per-peer realtime of the last accepted request, used for the 0.08-second rate limit.
        /// </summary>
        private static readonly Dictionary<long, double> lastRequest = new Dictionary<long, double>();
        /// <summary>
        /// Tokens this client is waiting on, each mapped to the realtime after which it counts as
        /// timed out.
        /// </summary>
        private static readonly Dictionary<string, double> pending = new Dictionary<string, double>();

        internal static void Tick()
        {
            // Registers the handlers once for each new ZRoutedRpc instance, so a fresh session
            // gets them again.
            if (rpc != ZRoutedRpc.instance && ZRoutedRpc.instance != null)
            {
                rpc = ZRoutedRpc.instance;
                rpc.Register<ZPackage>(Request, Receive);
                rpc.Register<ZPackage>(Response, Result);
                RemoteAuthority.Register(rpc);
            }
            RemoteAuthority.Tick();
            // ToArray takes a snapshot because entries are removed inside the loop.
            foreach (var id in pending.Where(x => x.Value < Time.realtimeSinceStartupAsDouble).Select(x => x.Key).ToArray())
            {
                pending.Remove(id);
                PassengerPanel.Status = Text.Get("timeout");
            }
        }

        /// <summary>
        /// Returns the request token, or an empty string when nothing was sent. The write order
        /// here must match the reads in Receive exactly, because Receive also rejects any bytes
        /// left over.
        /// </summary>
        internal static string Send(Ship ship, Character animal, ActionKind action)
        {
            if (!Plugin.Ready || rpc == null || !Player.m_localPlayer)
            {
                PassengerPanel.Status = Text.Get("not_ready");
                Plugin.Instance.Logger.LogWarning("Transport send unavailable: ready=" + Plugin.Ready + " rpc=" + (rpc != null));
                return "";
            }
            var token = Guid.NewGuid().ToString("N");
            var package = new ZPackage();
            package.Write(1);
            package.Write(ZNet.instance.GetWorldUID());
            package.Write(Player.m_localPlayer.GetPlayerID());
            package.Write(token);
            package.Write(ship ? ship.GetComponent<ZNetView>().GetZDO().m_uid : ZDOID.None);
            package.Write(animal ? animal.GetZDOID() : ZDOID.None);
            package.Write((int)action);
            package.Write(ZNet.instance.GetTime().Ticks);
            // This is the timeout deadline. If no reply arrives by then, Tick drops the token and
            // shows the timeout status.
            pending[token] = Time.realtimeSinceStartupAsDouble + 15.0;
            // The host sends to its own session id, so requests from a local player go through the
            // same Receive path.
            rpc.InvokeRoutedRPC(ZNet.instance.IsServer() ? ZDOMan.GetSessionID() : ZNet.instance.GetServerPeer().m_uid, Request, package);
            return token;
        }

        /// <summary>
        /// Returns the player only if its object is valid, owned by the sending peer, alive and not
        /// teleporting; otherwise returns null.
        /// </summary>
        private static Player Sender(long peer, long player)
        {
            var candidate = Player.GetPlayer(player);
            var view = candidate ? candidate.GetComponent<ZNetView>() : null;
            if (!candidate || !view || !view.IsValid() || view.GetZDO().GetOwner() != peer || candidate.IsDead() || candidate.IsTeleporting())
                return null;
            return candidate;
        }

        private static void Receive(long sender, ZPackage p)
        {
            if (!ZNet.instance || !ZNet.instance.IsServer() || !Plugin.Ready || Plugin.Ending)
                return;
            var token = "";
            var id = "";
            var result = "invalid";
            var resources = Array.Empty<string>();
            bool reserved = false, delegated = false;
            var action = ActionKind.Board;
            var boatId = ZDOID.None;
            var animalId = ZDOID.None;
            try
            {
                // Packages over 1024 bytes, of another version or from another world are dropped
                // without a reply.
                if (p.Size() > 1024 || p.ReadInt() != 1 || p.ReadLong() != ZNet.instance.GetWorldUID())
                    return;
                var sourcePlayer = p.ReadLong();
                token = p.ReadString();
                var boat = p.ReadZDOID();
                var animal = p.ReadZDOID();
                var rawAction = (ActionKind)p.ReadInt();
                var sent = p.ReadLong();
                // Ticks are 100 ns, so a request may be up to 30 s old or up to 3 s ahead of the
                // server clock.
                var skew = ZNet.instance.GetTime().Ticks - sent;
                if (skew < -30000000 || skew > 300000000)
                    return;
                // Rejects trailing bytes, a token that is not 32 hex digits, and undefined action
                // values.
                if (p.GetPos() != p.Size() || !Guid.TryParseExact(token, "N", out _) || !Enum.IsDefined(typeof(ActionKind), rawAction))
                    return;
                if (!RemoteAuthority.Actor(sender, sourcePlayer, out _))
                {
                    Plugin.Instance.Logger.LogWarning("Transport request rejected: sender/player identity unavailable");
                    return;
                }
                // Until id is set, the finally block neither records nor replies. From here on,
                // every exit that is not delegated gets an answer.
                id = sender + ":" + token;
                var now = Time.realtimeSinceStartupAsDouble;
                action = rawAction;
                boatId = boat;
                animalId = animal;
                // A repeated token gets its earlier result replayed instead of running the action
                // again.
                if (ledger.Recall(id, now, out result))
                    return;
                // A request already handed to RemoteAuthority is answered when that work finishes,
                // so nothing is sent here.
                if (RemoteAuthority.Inflight(sender, token))
                {
                    delegated = true;
                    return;
                }
                // A request within 0.08 s of the last accepted one is answered busy, and the
                // stored timestamp is left unchanged.
                if (lastRequest.TryGetValue(sender, out var last) && now - last < .08)
                {
                    result = "busy";
                    return;
                }
                lastRequest[sender] = now;
                // Requests from other peers take their locks here and are then delegated. A
                // "delegated" result keeps the locks held until FinishRemote releases them.
                if (sender != ZDOMan.GetSessionID())
                {
                    resources = RemoteAuthority.Resources(boat, animal);
                    if (!ledger.Acquire(resources, now, 15.0))
                    {
                        result = "busy";
                        return;
                    }
                    reserved = true;
                    result = RemoteAuthority.Begin(sender, sourcePlayer, token, boat, animal, rawAction, resources);
                    delegated = result == "delegated";
                    return;
                }
                // From here on, the host's own player is handled directly.
                var residentSender = Sender(sender, sourcePlayer);
                if (!residentSender)
                {
                    result = "denied";
                    return;
                }
                var boatObject = Native.Boat(boat);
                var animalObject = Native.Animal(animal);
                if (rawAction == ActionKind.Rescue)
                {
                    if (!animalObject)
                    {
                        result = "missing";
                        return;
                    }
                    // Rescue needs only the animal, which is locked alone for 10 seconds.
                    if (!ledger.Acquire(resources = new[] { "a:" + animal }, now, 10.0))
                    {
                        result = "busy";
                        return;
                    }
                    reserved = true;
                    result = Recovery.Release(animalObject, residentSender);
                    return;
                }
                // The player must be within the configured board range plus 10 units of the deck.
                if (!boatObject || Deck.Distance(boatObject, residentSender.transform.position) > Plugin.BoardRange.Value + 10f)
                {
                    result = "missing";
                    return;
                }
                if (!Integrations.BoatAccess(boatObject, sourcePlayer, true) || animalObject && !Integrations.AnimalAccess(animalObject, sourcePlayer))
                {
                    result = "denied";
                    return;
                }
                if (animalObject && Food.Busy(animalObject))
                {
                    result = "busy";
                    return;
                }
                // Locks the boat, plus the animal when one was named, for 10 seconds. Any other
                // request touching either one gets busy.
                resources = animal == ZDOID.None ? new[] { "b:" + boat } : new[] { "b:" + boat, "a:" + animal };
                if (!ledger.Acquire(resources, now, 10.0))
                {
                    result = "busy";
                    return;
                }
                reserved = true;

                // Player and boat access are checked again after the lock is taken, just before
                // acting.
                if (!Sender(sender, sourcePlayer) || !Integrations.BoatAccess(boatObject, sourcePlayer, true))
                {
                    result = "denied";
                    return;
                }
                // Every action needs an animal; without one the result is "missing".
                switch (rawAction)
                {
                    case ActionKind.Board: result = animalObject ? Transport.Board(boatObject, animalObject, residentSender) : "missing"; break;
                    case ActionKind.Land: result = animalObject ? Transport.Land(boatObject, animalObject, residentSender) : "missing"; break;
                    case ActionKind.Cage:
                    case ActionKind.Direct: result = animalObject ? Transport.Mode(boatObject, animalObject, residentSender, rawAction == ActionKind.Cage) : "missing"; break;
                    case ActionKind.Feed: result = animalObject ? Food.FeedPlayer(boatObject, animalObject, residentSender) : "missing"; break;
                    case ActionKind.Manger: result = animalObject ? Food.FeedManger(boatObject, animalObject, residentSender) : "missing"; break;
                }
            }
            catch (Exception error)
            {
                result = "invalid";
                Plugin.Instance.Logger.LogWarning("Transport request rejected: " + error.GetType().Name + " " + error.Message);
            }
            finally
            {
                // Delegated requests keep their locks and get no reply here. Every other request
                // releases its locks and, once identified, is recorded and answered.
                if (!delegated)
                {
                    if (reserved) ledger.Release(resources);
                    if (id.Length > 0)
                    {
                        Plugin.Instance.Logger.LogInfo("Transport action=" + action + " boat=" + boatId + " animal=" + animalId + " result=" + result);
                        ledger.Complete(id, result, Time.realtimeSinceStartupAsDouble);
                        Reply(sender, token, result);
                    }
                }
            }
        }

        internal static bool Pending(string token) => pending.ContainsKey(token);
        /// <summary>
        /// Completion path for delegated requests: it releases the locks taken in Receive, records
        /// the result for replays and answers the peer.
        /// </summary>
        internal static void FinishRemote(long sender, string token, string result, string[] resources)
        { ledger.Release(resources); ledger.Complete(sender + ":" + token, result, Time.realtimeSinceStartupAsDouble); Reply(sender, token, result); }

        private static void Reply(long sender, string token, string result)
        {
            var package = new ZPackage();
            package.Write(token);
            package.Write(result);
            rpc?.InvokeRoutedRPC(sender, Response, package);
        }

        private static void Result(long sender, ZPackage p)
        {
            // Only the server's answer counts; on the host that is its own session.
            var authority = ZNet.instance.IsServer() ? ZDOMan.GetSessionID() : ZNet.instance.GetServerPeer().m_uid;
            if (sender != authority || p.Size() > 2048)
                return;
            var token = p.ReadString();
            var result = p.ReadString();
            // Tokens that are unknown, already answered or expired are ignored, so only the first
            // reply is shown.
            if (!pending.Remove(token))
                return;
            PassengerPanel.Report(token, result);
            if (Player.m_localPlayer)
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, Text.Get(result));
        }

        /// <summary>
        /// Removes the named handlers from the RPC's private handler table, which is keyed by each
        /// name's stable hash.
        /// </summary>
        internal static void Detach(ZRoutedRpc owner, params string[] names)
        {
            if (owner == null) return;
            var functions = (IDictionary)AccessTools.Field(typeof(ZRoutedRpc), "m_functions").GetValue(owner);
            foreach (var name in names)
                functions.Remove(name.GetStableHashCode());
        }

        /// <summary>
        /// True when the hash matches one of the listed RPC names.
        /// </summary>
        internal static bool OwnsHash(int hash)
        {
            return new[] { Request, Response, Food.GrantRpc, Food.AckRpc, "Beastferry_FoodStatus_v1", RemoteAuthority.GrantRpc, RemoteAuthority.AckRpc }
                .Any(n => n.GetStableHashCode() == hash);
        }

        /// <summary>
        /// Unregisters the handlers and empties all state, so the next Tick registers against
        /// whatever instance is current.
        /// </summary>
        internal static void Clear()
        {
            RemoteAuthority.Clear(rpc);
            Detach(rpc, Request, Response);
            rpc = null; ledger.Clear(); lastRequest.Clear(); pending.Clear();
        }
    }
}

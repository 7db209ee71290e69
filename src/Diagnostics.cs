/*
 * Runs a self-test of the remote boarding path by faking a second network peer: an uninitialized
 * ZNetPeer plus a Player ZDO it owns, added to ZNet's private peer list through reflection. Each
 * assertion goes through Pass, which counts it and throws on the first failure. The test switches
 * ZNet's static server flag and RemoteAuthority's current grant on and off between checks. The
 * outer finally restores both, removes the peer and destroys every ZDO it created, so a failed
 * check does not leave the fake peer in the session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Jotunn.Entities;
using UnityEngine;
namespace Ellavex.Beastferry {
  static class RemoteDiagnostics {
    internal static int Board(Ship boat, Character animal, Player actor) {
      int checks = 0;
      // The counter goes up before the test, but a failed check throws, so a returned count always
      // means every check passed.
      void Pass(bool ok, string why) { checks++; if (!ok) throw new InvalidOperationException("Remote: " + why); }
      // GetUninitializedObject runs no constructor, so only the fields assigned below are set on
      // this peer.
      var peer = (ZNetPeer)FormatterServices.GetUninitializedObject(typeof(ZNetPeer));
      peer.m_uid = 982731L;
      var czdo = ZDOMan.instance.CreateNewZDO(actor.transform.position, "Player".GetStableHashCode());
      czdo.Created = true; czdo.SetPrefab("Player".GetStableHashCode()); czdo.SetOwner(peer.m_uid); czdo.Set(ZDOVars.s_playerID, 982732L); czdo.Set(ZDOVars.s_health, 100f);
      peer.m_characterID = czdo.m_uid;
      // The peer stays in this list for the whole test so lookups by its uid succeed, and the
      // finally block removes it.
      var peers = (List<ZNetPeer>)AccessTools.Field(typeof(ZNet), "m_peers").GetValue(ZNet.instance); peers.Add(peer);
      // The previous server flag is kept in old so the finally block can put it back.
      var isServer = AccessTools.Field(typeof(ZNet), "m_isServer"); var old = isServer.GetValue(null);
      var grants = AccessTools.Field(typeof(RemoteAuthority), "current");
      // The Grant is built through its non-public constructor, and its Allowed set is filled only
      // just before it is installed as the current grant.
      object grant = Activator.CreateInstance(typeof(RemoteAuthority).GetNestedType("Grant", BindingFlags.NonPublic), true);
      var allowed = (HashSet<ZDOID>)AccessTools.Field(grant.GetType(), "Allowed").GetValue(grant);
      var vzdo = boat.GetComponent<ZNetView>().GetZDO();
      var azdo = animal.GetComponent<ZNetView>().GetZDO();
      ZDO wzdo = null;
      try {
        Pass(!Player.GetPlayer(982732L), "remote identity has no instantiated Player");
        ZDO actorZdo;
        Pass(RemoteAuthority.Actor(peer.m_uid, 982732L, out actorZdo) && actorZdo == czdo, "authenticated peer resolves its own player ZDO without Player.GetPlayer");
        Pass(!RemoteAuthority.Actor(peer.m_uid, actor.GetPlayerID(), out _), "forged player identity refused");
        Pass(!RemoteAuthority.Actor(982733L, 982732L, out _), "unknown peer refused");
        // Health is set to zero for this one check and then restored, so the later admissions see
        // a live actor.
        czdo.Set(ZDOVars.s_health, 0f); Pass(!RemoteAuthority.Actor(peer.m_uid, 982732L, out _), "dead remote actor refused"); czdo.Set(ZDOVars.s_health, 100f);
        var refusal = RemoteAuthority.Admit(peer.m_uid, 982732L, vzdo.m_uid, azdo.m_uid, ActionKind.Board);
        Pass(refusal == "", "boarding admission needs only authenticated network records: " + refusal + " actor=" + czdo.GetPosition() + " animal=" + azdo.GetPosition() + " boat=" + vzdo.GetPosition() + " tame=" + azdo.GetBool(ZDOVars.s_tamed) + " hp=" + azdo.GetFloat(ZDOVars.s_health));
        var prefab = ZNetScene.instance.m_prefabs.First(p => p && p.GetComponent<PrivateArea>());
        // The ward is placed 1000 units above the actor. The next check expects it to still deny
        // access.
        wzdo = ZDOMan.instance.CreateNewZDO(actor.transform.position + Vector3.up * 1000f, prefab.name.GetStableHashCode());
        wzdo.SetPrefab(prefab.name.GetStableHashCode()); wzdo.Created = true; wzdo.Set(ZDOVars.s_enabled, true); wzdo.Set(ZDOVars.s_creator, 982733L);
        Pass(!Integrations.WardRecords(982732L, actor.transform.position), "uninstantiated ward preserves native horizontal protection despite vertical separation");
        Pass(RemoteAuthority.Admit(peer.m_uid, 982732L, vzdo.m_uid, azdo.m_uid, ActionKind.Board) == "denied", "server admission enforces saved ward protection");
        // One permitted entry under pu_id0 names the remote player, which should give back ward
        // access.
        wzdo.Set(ZDOVars.s_permitted, 1); wzdo.Set("pu_id0", 982732L);
        Pass(Integrations.WardRecords(982732L, actor.transform.position), "saved permitted player retains ward access");
        // The ward is disabled so the range and commit checks that follow are not blocked by it.
        wzdo.Set(ZDOVars.s_enabled, false);
        // Moving the actor 100 units away should give "range" instead of the ward's "denied". The
        // position is restored right after.
        czdo.SetPosition(actor.transform.position + Vector3.right * 100f);
        Pass(RemoteAuthority.Admit(peer.m_uid, 982732L, vzdo.m_uid, azdo.m_uid, ActionKind.Board) == "range", "remote range gate retained");
        czdo.SetPosition(actor.transform.position);
        // In client role, with no grant installed, State.Write must throw, and the probe key must
        // still read 0.
        isServer.SetValue(null, false); bool refused = false;
        try { State.Write(azdo, () => azdo.Set("bf_scope_probe", 1)); } catch (InvalidOperationException) { refused = true; }
        Pass(refused && azdo.GetInt("bf_scope_probe", 0) == 0, "client cannot write without a server execution scope");
        // Only the boat and the animal are allowed, so the actor's own ZDO must stay unwritable.
        allowed.Add(vzdo.m_uid); allowed.Add(azdo.m_uid); grants.SetValue(null, grant);
        Pass(RemoteAuthority.CanWrite(azdo) && !RemoteAuthority.CanWrite(czdo), "scope permits only the designated owned objects");
        var result = RemoteAuthority.Execute(boat, animal, actor, ActionKind.Board);
        Pass(result == "boarded", "real boarding commit executes in client role: " + result);
        Pass(State.Aboard(animal) && State.Read(azdo)?.Boat == vzdo.m_uid, "client-role commit retains canonical boat/passenger association");
        // The grant is cleared and server role restored before the rescue check, which runs as a
        // normal server admission.
        grants.SetValue(null, null); isServer.SetValue(null, true);
        var original = vzdo.GetPosition();
        // The inner finally puts the boat back even if the rescue check throws.
        try {
          vzdo.SetPosition(original + new Vector3(200f, 0f, 0f));
          Pass(RemoteAuthority.Admit(peer.m_uid, 982732L, vzdo.m_uid, azdo.m_uid, ActionKind.Rescue) == "", "nearby stuck animal can be rescued when its saved boat is far away");
        } finally { vzdo.SetPosition(original); }
      } finally { grants.SetValue(null, null); isServer.SetValue(null, old); peers.Remove(peer); czdo.SetOwner(ZDOMan.GetSessionID()); czdo.Created = false; ZDOMan.instance.DestroyZDO(czdo); if (wzdo != null) { wzdo.Set(ZDOVars.s_enabled, false); wzdo.Created = false; ZDOMan.instance.DestroyZDO(wzdo); } }
      // Returns the number of checks run, which is every check once the method returns at all.
      return checks;
    }
  }
}

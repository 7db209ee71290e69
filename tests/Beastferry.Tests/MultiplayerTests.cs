using System;
using System.Linq;
using System.Reflection;
using Ellavex.Beastferry;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Beastferry.Tests;

/// The two sides of a game in one process, played as RemoteDiagnostics plays them: the server keeps the world's session,
/// the client (its character is the local player, owned by the client's peer) gets its own. Turn switches this process
/// to one side and delivers there what the other side addressed to it.
sealed class Peers {
  /// <summary>
  /// Turn sets these private static fields by reflection to flip this process between the server
  /// and client roles.
  /// </summary>
  static readonly FieldInfo serverRole = AccessTools.Field(typeof(ZNet), "m_isServer"), session = AccessTools.Field(typeof(ZDOMan), "m_sessionID");
  public readonly long Server = ZDOMan.GetSessionID(), Client = 4242;
  readonly ZNetPeer server, client;
  public Peers(Player player) {
    // Giving the player's ZDO to Client makes the server treat this character as the client peer's
    // character.
    var character = player.GetComponent<ZNetView>().GetZDO(); character.SetOwner(Client);
    server = new ZNetPeer { m_uid = Server }; client = new ZNetPeer { m_uid = Client, m_characterID = character.m_uid };
    // Starts on the server side.
    Turn(false);
  }
  public bool IsClient => ZDOMan.GetSessionID() == Client;
  public void Turn(bool toClient, string lost = null) {
    long self = toClient ? Client : Server;
    serverRole.SetValue(null, !toClient); session.SetValue(null, self);
    // Each side sees only the other side as a peer, so anything routed goes across to it.
    var peers = ZNet.instance.GetPeers(); peers.Clear(); peers.Add(toClient ? server : client);
    // Messages addressed to the side now active are taken out before delivery, so none is
    // delivered twice. They are delivered as coming from the other side.
    var outbox = ZRoutedRpc.instance.Outbox; var mail = outbox.Where(m => m.target == self).ToArray(); outbox.RemoveAll(m => m.target == self);
    // A message whose method equals lost is dropped, which stands for a message lost in transit.
    foreach (var m in mail) if (m.method != lost) ZRoutedRpc.instance.Deliver(toClient ? Server : Client, m.method, m.parameters);
  }
  /// The client's request as its panel sends it; the sides take turns frame by frame until the reply reached the client.
  public string Ask(Ship ship, Character animal, ActionKind action, string lost = null) {
    // The server runs 0.1 s before the client sends its request.
    Turn(false); Engine.Run(.1f);
    Turn(true); PassengerPanel.Status = ""; var token = Network.Send(ship, animal, action);
    // One step per side switch, capped at 1000, until the token is no longer pending.
    for (int i = 0; i < 1000 && Network.Pending(token); i++) { Turn(!IsClient, lost); Engine.Step(); }
    return PassengerPanel.Status;
  }
}

public class MultiplayerTests {
  [Fact]
  public void ClientBoardsUnderTheServersGrant() {
    using var world = new World();
    var ship = world.Spawn<Ship>("VikingShip"); var animal = world.Tamed("Greydwarf");
    var net = new Peers(world.Player);
    Assert.Equal(Text.Get("boarded"), net.Ask(ship, animal, ActionKind.Board));
    var z = animal.GetComponent<ZNetView>().GetZDO();
    Assert.Equal(ship.GetComponent<ZNetView>().GetZDO().m_uid, State.Read(z).Boat);
    Assert.Equal(net.Client, z.GetOwner());
    Assert.Contains($"Transport delegated action=Board boat={State.Read(z).Boat} animal={z.m_uid} peer={net.Client}", world.Log);
    Assert.Contains("result=boarded delegated=True", world.Log);
    Assert.True(net.IsClient);
    // Even though the client now owns the animal, a write outside the granted action throws and
    // leaves the ZDO unchanged.
    Assert.Throws<InvalidOperationException>(() => State.Write(z, () => z.Set("bf_probe", 1)));
    Assert.Equal(0, z.GetInt("bf_probe"));
    // A second animal's rescue, asked while the first one's grant is still out, holds only its own animal.
    net.Turn(false); var first = world.Tamed("Greydwarf"); var second = world.Tamed("Greydwarf");
    // The first rescue is sent and left unanswered before the second is asked. The second must
    // still succeed because each grant covers only its own animal.
    net.Turn(true); Network.Send(null, first, ActionKind.Rescue); net.Turn(false);
    Assert.Equal(Text.Get("rescued"), net.Ask(null, second, ActionKind.Rescue));
  }

  [Fact]
  public void ClientRequestsRefusedAtAdmissionOrTimedOut() {
    using var world = new World();
    var ship = world.Spawn<Ship>("VikingShip"); var animal = world.Tamed("Greydwarf");
    var wild = world.Spawn<Character>("Greydwarf"); var far = world.Tamed("Greydwarf", new Vector3(0, 31, -45));
    var net = new Peers(world.Player);
    Assert.Equal(Text.Get("missing"), net.Ask(null, animal, ActionKind.Board));
    Assert.Equal(Text.Get("tame"), net.Ask(ship, wild, ActionKind.Board));
    Assert.Equal(Text.Get("range"), net.Ask(ship, far, ActionKind.Board));
    net.Turn(false);
    var ward = world.Spawn<PrivateArea>("guard_stone").GetComponent<ZNetView>().GetZDO();
    // A ward created by another player id (7) and enabled causes the denial.
    ward.Set(ZDOVars.s_creator, 7L); ward.Set(ZDOVars.s_enabled, true);
    Assert.Equal(Text.Get("denied"), net.Ask(ship, animal, ActionKind.Board));
    // Permitting this player in the ward gets the next request past admission.
    ward.Set(ZDOVars.s_permitted, 1); ward.Set("pu_id0", world.Player.GetPlayerID());
    // The grant never reaches the client: the server gives up after its lease and says so.
    Assert.Equal(Text.Get("timeout"), net.Ask(ship, animal, ActionKind.Board, lost: "Beastferry_Execute_v1"));
    Assert.Contains("action=Board boat=" + ship.GetComponent<ZNetView>().GetZDO().m_uid + " animal=" + animal.GetZDOID() + " result=timeout delegated=True", world.Log);
    Assert.False(State.Aboard(animal));
  }

  [Fact]
  public void ClientFeedsAndATroughAnotherPeerHoldsFeedsThroughAPermit() {
    using var world = new World();
    var ship = world.Spawn<Ship>("VikingShip"); var animal = world.Tamed("Greydwarf");
    Assert.Equal(Text.Get("boarded"), world.Send(ship, animal, ActionKind.Board));
    var z = animal.GetComponent<ZNetView>().GetZDO(); var meat = "$item_meat_raw";
    var net = new Peers(world.Player);
    var inventory = world.Player.GetInventory(); inventory.AddItem("RawMeat", 2, 1, 0, 0L, "");
    Assert.Equal(Text.Get("ate"), net.Ask(ship, animal, ActionKind.Feed));
    Assert.Equal(1, inventory.CountItems(meat));
    Assert.False(animal.GetComponent<Tameable>().IsHungry());

    // Fed from the trough for the client, the grant includes the trough, which the client then holds.
    net.Turn(false);
    var trough = Food.Manger(ship); trough.GetInventory().AddItem("RawMeat", 2, 1, 0, 0L, "");
    // Clearing the last feeding time makes the animal hungry again.
    z.Set(ZDOVars.s_tameLastFeeding, 0L);
    Assert.Equal(Text.Get("ate"), net.Ask(ship, animal, ActionKind.Manger));
    Assert.Equal((1, net.Client), (trough.GetInventory().CountItems(meat), trough.GetComponent<ZNetView>().GetZDO().GetOwner()));
    // The server's automatic feeding from a trough another peer holds goes through a permit; the lease refuses requests.
    net.Turn(false); z.Set(ZDOVars.s_tameLastFeeding, 0L); Plugin.AutoFeed.Value = true; Engine.Run(1.1f);
    Assert.True(Food.Busy(animal));
    Assert.Equal(Text.Get("busy"), net.Ask(ship, animal, ActionKind.Land));
    // One round of switching delivers the pending messages, and the client completes the feed.
    net.Turn(false); net.Turn(true);
    Assert.Equal(Text.Get("ate"), PassengerPanel.Status);
    Assert.Equal(0, trough.GetInventory().CountItems(meat));
    Assert.False(Food.Busy(animal));
    Assert.False(animal.GetComponent<Tameable>().IsHungry());
  }
}

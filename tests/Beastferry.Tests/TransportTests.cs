/*
 * Checks the transport rules on a single ship through World.Send, which reports the status the
 * plug-in sets for each request. The tests cover what a boarded animal's record and seat hold, how
 * it is pinned to its berth while the ship moves, the boarding refusals, landing on dry ground,
 * and switching between cage and direct modes. Ship, animal and player positions are moved by hand
 * between requests to produce each case.
 */
using System.Linq;
using Ellavex.Beastferry;
using UnityEngine;
using Xunit;

namespace Beastferry.Tests;

public class TransportTests {
  static ZDO Zdo(Component c) => c.GetComponent<ZNetView>().GetZDO();

  [Fact]
  public void BoardedAnimalIsHeldOnItsBerthAndFollowsTheDeck() {
    using var world = new World();
    var ship = world.Spawn<Ship>("VikingShip");
    var bear = world.Tamed("Bjorn");
    Native.SetFollow(bear, world.Player.gameObject);
    Assert.Equal("Animal boarded.", world.Send(ship, bear, ActionKind.Board));
    var record = State.Read(Zdo(bear));
    Assert.Equal(Zdo(ship).m_uid, record.Boat);
    Assert.Equal(bear.GetZDOID(), State.Occupants(Zdo(ship))[record.Slot]);
    world.Do("wait 1");
    var body = bear.GetComponent<Rigidbody>();
    Assert.True(body.isKinematic && !body.useGravity);
    // The bear still follows the player, so moving the player 15 m and 10 m away shows the berth
    // hold outranks following.
    world.Player.transform.position += new Vector3(-15, 0, -10);
    for (int i = 1; i <= 60; i++) {
      // Each frame drifts the ship 0.05 m along x and 0.03 m along z, swings roll and pitch within
      // ±4° and ±5°, and adds 1.5° of yaw, reaching 90° at frame 60. The bear must stay within a
      // centimetre of its berth throughout.
      ship.transform.SetPositionAndRotation(ship.transform.position + new Vector3(.05f, 0, .03f), Quaternion.Euler(4 * Mathf.Sin(i * .2f), i * 1.5f, 5 * Mathf.Cos(i * .2f)));
      Engine.Step();
      Assert.True(Vector3.Distance(bear.transform.position, ship.transform.TransformPoint(record.Position)) < .01f);
    }
  }

  [Fact]
  public void BoardingRefusals() {
    using var world = new World();
    var ship = world.Spawn<Ship>("VikingShip");
    Assert.Equal("Only tamed animals can board.", world.Send(ship, world.Spawn<Character>("Greydwarf"), ActionKind.Board));
    Assert.Equal("Animal is too far away.", world.Send(ship, world.Tamed("Greydwarf", new Vector3(-30, 31, -10)), ActionKind.Board));
    var bear = world.Tamed("Bjorn");
    ship.GetComponent<Rigidbody>().linearVelocity = new Vector3(2, 0, 0);
    Assert.Equal("Cannot proceed: boat is moving.", world.Send(ship, bear, ActionKind.Board));
    ship.GetComponent<Rigidbody>().linearVelocity = Vector3.zero;
    Assert.Equal("Animal boarded.", world.Send(ship, bear, ActionKind.Board));
    Assert.Equal("This animal is already aboard.", world.Send(ship, bear, ActionKind.Board));
    Assert.Equal("Mount capacity reached.", world.Send(ship, world.Tamed("Lox"), ActionKind.Board));
    var dwarves = Enumerable.Range(0, 3).Select(_ => world.Tamed("Greydwarf")).ToArray();
    Assert.Equal(new[] { "Animal boarded.", "Animal boarded.", "Companion capacity reached." }, dwarves.Select(d => world.Send(ship, d, ActionKind.Board)));
  }

  [Fact]
  public void LandingPutsThePassengerOnDryGroundOrRefuses() {
    using var world = new World();
    var ship = world.Spawn<Ship>("VikingShip");
    var bear = world.Tamed("Bjorn");
    Native.SetFollow(bear, world.Player.gameObject);
    world.Send(ship, bear, ActionKind.Board);
    world.Do("wait 1");
    // An 80 × 2 × 40 box over the dock area at negative z blocks every landing spot. Once it is
    // removed, the ship is moved 100 m out with the player on deck, so there is no dry land in
    // reach.
    var wall = new GameObject("Crates", typeof(BoxCollider)); wall.transform.position = new Vector3(0, 32, -20); wall.GetComponent<BoxCollider>().size = new Vector3(80, 2, 40);
    Assert.Equal("Cannot land: insufficient space or an obstructed dock.", world.Send(ship, bear, ActionKind.Land));
    Object.Destroy(wall);
    ship.transform.position += new Vector3(0, 0, 100);
    world.Player.transform.position = ship.transform.TransformPoint(new Vector3(0, .5f, 3));
    Assert.Equal("Cannot land: no dry land within reach.", world.Send(ship, bear, ActionKind.Land));
    ship.transform.position -= new Vector3(0, 0, 100);
    world.Player.transform.position = new Vector3(0, 31, -4);
    Assert.Equal("Animal landed.", world.Send(ship, bear, ActionKind.Land));
    Assert.False(State.Aboard(bear));
    Assert.Empty(State.Occupants(Zdo(ship)));
    var body = bear.GetComponent<Rigidbody>();
    Assert.True(!body.isKinematic && body.useGravity);
    // The bear is set down above y=31 on the shore side, within ShoreRange of the deck, and
    // follows the player again.
    Assert.True(bear.transform.position.y > 31 && bear.transform.position.z < 0 && Deck.Distance(ship, bear.transform.position) <= Plugin.ShoreRange.Value);
    Assert.Equal(world.Player.gameObject, Native.Follow(bear));
  }

  [Fact]
  public void CageAndDirectModes() {
    using var world = new World();
    var ship = world.Spawn<Ship>("VikingShip");
    var bear = world.Tamed("Bjorn");
    world.Send(ship, bear, ActionKind.Board);
    Assert.Equal("Option changed.", world.Send(ship, bear, ActionKind.Direct));
    Assert.False(State.Read(Zdo(bear)).Cage);
    Assert.Equal("Option changed.", world.Send(ship, bear, ActionKind.Cage));
    Assert.True(State.Read(Zdo(bear)).Cage);
    var large = world.Spawn<Ship>("VikingShip_Ashlands"); large.transform.position += new Vector3(15, 0, 0);
    var lox = world.Tamed("Lox");
    Assert.Equal("Animal boarded.", world.Send(large, lox, ActionKind.Board));
    Assert.Equal("Option changed.", world.Send(large, lox, ActionKind.Direct));
    Assert.Equal("Animal landed.", world.Send(ship, bear, ActionKind.Land));
    Assert.Equal("Animal landed.", world.Send(large, lox, ActionKind.Land));
    Assert.Equal("Animal boarded.", world.Send(ship, lox, ActionKind.Board));
    Assert.Equal("This size requires a suitable cage.", world.Send(ship, lox, ActionKind.Direct));
    Assert.True(State.Read(Zdo(lox)).Cage);
  }
}

/*
 * Covers the ways a stuck or orphaned passenger is released: the bf_rescue console command, the
 * panel's Rescue buttons, a boat being destroyed, and a save and reload through ZDOMan. Most tests
 * board a tamed animal with World.Send, break or change its situation, then use Released to
 * confirm the animal is free: no passenger record, physics back on, following the player, and no
 * seat left on any listed boat. State, Food and PersistentLinks are read directly to check seats,
 * trough links and boat keys.
 */
using System;
using System.IO;
using System.Linq;
using Ellavex.Beastferry;
using UnityEngine;
using Xunit;

namespace Beastferry.Tests;

public class RescueTests {
  const string Safe = "Animal released onto safe ground near you.";
  /// <summary>
  /// Reads the network object behind any spawned component. The tests use it for the raw keys set
  /// on animals, boats and troughs.
  /// </summary>
  static ZDO Z(Component c) => c.GetComponent<ZNetView>().GetZDO();
  /// <summary>
  /// The status message is taken as the last line of the rendered screen.
  /// </summary>
  static string Message(World world) => world.Do("screen").Split('\n').Last();

  /// Free again: no record, no seat on the given boats, gravity back, following the player.
  static void Released(World world, Character animal, params Ship[] boats) {
    var body = animal.GetComponent<Rigidbody>();
    Assert.False(State.Aboard(animal));
    Assert.True(body.useGravity && !body.isKinematic);
    Assert.Same(world.Player.gameObject, animal.GetComponent<MonsterAI>().GetFollowTarget());
    // Checks the seat tables of all listed boats, so a stale seat on another boat would also fail.
    Assert.DoesNotContain(boats, b => State.Occupants(Z(b)).ContainsValue(animal.GetZDOID()));
  }

  [Fact]
  public void RescueCommandReleasesNearestOrNamedStuckAnimal() {
    using var world = new World();
    var ship = world.Spawn<Ship>("VikingShip");
    var other = world.Spawn<Ship>("VikingShip_Ashlands");
    var grey = world.Tamed("Greydwarf");
    Assert.Equal("Animal boarded.", world.Send(ship, grey, ActionKind.Board));
    // A stale seat on a second boat is cleared as well.
    State.WriteSeats(Z(other), new() { [3] = grey.GetZDOID() });
    world.Do("wait 1");
    // With no argument the command acts on the nearest stuck animal, echoes its ZDOID and name,
    // and releases it.
    Assert.Contains("bf_rescue " + grey.GetZDOID() + " Greydwarf", world.Do("bf_rescue"));
    Assert.Equal("Message: " + Safe, Message(world));
    Released(world, grey, ship, other);
    // Dry ground in this world lies at negative z. The animal must be set down there within 5
    // metres of the player.
    Assert.True(grey.transform.position.z < 0 && Vector3.Distance(grey.transform.position, world.Player.transform.position) < 5);
    // Once the animal is free there is nothing left to rescue, so a second call reports no target.
    Assert.Contains("Target unavailable", world.Do("bf_rescue"));

    world.Do("wait 1");
    Assert.Equal("Animal boarded.", world.Send(ship, grey, ActionKind.Board));
    // Setting bf_feed_until_v1 one minute ahead makes the animal look busy, so rescue is refused
    // and the animal stays aboard. Resetting it to 0 lets the next rescue through.
    Z(grey).Set("bf_feed_until_v1", ZNet.instance.GetTime().Ticks + TimeSpan.TicksPerMinute);
    world.Do("bf_rescue " + grey.GetZDOID());
    Assert.Equal("Message: Operation in progress or inventory in use.", Message(world));
    Assert.True(State.Aboard(grey));
    Z(grey).Set("bf_feed_until_v1", 0L);
    world.Do("wait 1");
    world.Do("bf_rescue " + grey.GetZDOID());
    Assert.Equal("Message: " + Safe, Message(world));
    Released(world, grey, ship);
  }

  [Fact]
  public void PanelRescuesAPassengerAndTheNearestStuckAnimal() {
    using var world = new World();
    var ship = world.Spawn<Ship>("VikingShip");
    var grey = world.Tamed("Greydwarf");
    world.Send(ship, grey, ActionKind.Board);
    world.Do("wait 2");
    world.Do("go mooring"); world.Do("use mooring");
    Assert.Contains("Companions 1 / 2", world.Do("screen"));
    Assert.Equal("Clicked Rescue", world.Do("click Rescue"));
    Assert.Contains(Safe, PassengerPanel.Status);
    world.Do("wait 0.5");
    Assert.Contains("Companions 0 / 2", world.Do("screen"));
    Released(world, grey, ship);

    // Out at sea no dry ground is within reach: the animal swims beside the player.
    world.Do("wait 1");
    Assert.Equal("Animal boarded.", world.Send(ship, grey, ActionKind.Board));
    world.Do("wait 1");
    world.Player.transform.position = new Vector3(0, 30, 40);
    world.Do("click Rescue nearest");
    Assert.Equal("Animal released near you; no dry ground found, swimming and gravity restored.", PassengerPanel.Status);
    Released(world, grey, ship);
    Assert.True(grey.transform.position.z > 40);
    world.Do("click Rescue nearest");
    Assert.Equal("Target unavailable; retry after it loads.", PassengerPanel.Status);
  }

  [Fact]
  public void WreckReleasesPassengersAndSetsTheTroughDownOnLand() {
    using var world = new World();
    var ship = world.Spawn<Ship>("VikingShip");
    var grey = world.Tamed("Greydwarf");
    world.Send(ship, grey, ActionKind.Board);
    world.Do("wait 2");
    var trough = Food.Manger(ship);
    trough.GetInventory().AddItem("DeerMeat", 3, 1, 0, 0, "");
    var boat = Z(ship);
    world.Do("destroy VikingShip");
    world.Do("wait 1");
    Assert.False(ship);
    Assert.Empty(State.Occupants(boat));
    Assert.True(Z(grey).GetBool("bf_rescue_v1"));
    Released(world, grey);
    Assert.Equal(ZDOID.None, Z(trough).GetZDOID("bf_manger_boat_v1"));
    Assert.True(trough.transform.position.z < 0 && trough.transform.position.y > 31);
    Assert.Equal(3, trough.GetInventory().CountItems("$item_deer_meat"));
  }

  [Fact]
  public void ReloadRelinksPassengersAndTroughsToTheirBoats() {
    using var world = new World();
    var ship = world.Spawn<Ship>("VikingShip");
    var ash = world.Spawn<Ship>("VikingShip_Ashlands");
    var animals = new[] { "keyed", "legacy", "orphan" }.Select(name => { var c = world.Tamed("Greydwarf"); Z(c).Set(ZDOVars.s_tamedName, name); return c; }).ToArray();
    foreach (var (animal, boat) in animals.Zip(new[] { ship, ash, ship })) { world.Do("wait 0.2"); Assert.Equal("Animal boarded.", world.Send(boat, animal, ActionKind.Board)); }
    world.Do("wait 2");
    Food.Manger(ship).GetInventory().AddItem("DeerMeat", 3, 1, 0, 0, "");
    Z(animals[1]).Set(PersistentLinks.AnimalBoat, "");              // saved before the boats had keys
    Z(animals[2]).Set(PersistentLinks.AnimalBoat, Guid.NewGuid().ToString("N")); // its boat is not in the world
    // These ship IDs are kept to show after the reload that every ship came back with a new ID.
    var old = new[] { ship, ash }.Select(s => Z(s).m_uid).ToArray();

    var save = new MemoryStream();
    ZDOMan.instance.Save(new BinaryWriter(save));
    save.Position = 0;
    ZDOMan.instance.Load(new BinaryReader(save), 1);
    world.Do("wait 2");

    var ships = UnityEngine.Object.FindObjectsByType<Ship>(FindObjectsSortMode.None);
    // The prefab name plus "(" picks out the spawned instance, so "VikingShip" does not also match
    // "VikingShip_Ashlands(...)".
    Ship Boat(string prefab) => ships.Single(s => s.name.StartsWith(prefab + "("));
    Character Named(string name) => Character.GetAllCharacters().Single(c => c && c.GetHoverName() == name);
    Assert.DoesNotContain(ships, s => old.Contains(Z(s).m_uid));
    foreach (var (name, boat) in new[] { ("keyed", Boat("VikingShip")), ("legacy", Boat("VikingShip_Ashlands")) }) {
      var animal = Named(name);
      Assert.Equal(Z(boat).m_uid, State.Read(Z(animal)).Boat);
      Assert.Equal(Z(boat).GetString(PersistentLinks.BoatKey), Z(animal).GetString(PersistentLinks.AnimalBoat));
      Assert.Equal(new[] { animal.GetZDOID() }, State.Occupants(Z(boat)).Values);
      Assert.True(Vector3.Distance(boat.transform.TransformPoint(State.Read(Z(animal)).Position), animal.transform.position) < 1);
    }
    var trough = Food.Manger(Boat("VikingShip"));
    Assert.Equal(Z(Boat("VikingShip")).m_uid, Z(trough).GetZDOID("bf_manger_boat_v1"));
    Assert.Equal(3, trough.GetInventory().CountItems("$item_deer_meat"));
    Assert.True(Vector3.Distance(trough.transform.position, Boat("VikingShip").transform.TransformPoint(Food.Position(Boat("VikingShip")))) < .1f);
    Assert.True(Z(Named("orphan")).GetBool("bf_rescue_v1"));
    Released(world, Named("orphan"), ships);
  }
}

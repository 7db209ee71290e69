using System.Linq;
using Ellavex.Beastferry;
using UnityEngine;
using Xunit;

namespace Beastferry.Tests;

public class AboardTests {
  /// <summary>
  /// The hover text and the screen message both end with this exact line, em dash included.
  /// </summary>
  const string AboardLine = "Aboard — land before riding or changing orders.";
  static ZDO Z(Component c) => c.GetComponent<ZNetView>().GetZDO();
  /// <summary>
  /// Matching on "prefab(" counts only instances of that prefab, not prefabs whose names merely
  /// begin the same way.
  /// </summary>
  static int Count(string prefab) => Character.GetAllCharacters().Count(c => c && c.name.StartsWith(prefab + "("));

  [Fact]
  public void WhileAboardTheGameLeavesThePassengerOnItsBerth() {
    using var world = new World();
    var ship = world.Spawn<Ship>("VikingShip");
    var grey = world.Tamed("Greydwarf");
    var calf = world.Tamed("Asksvin_hatchling");
    var foe = world.Spawn<Character>("Greydwarf");
    var ai = grey.GetComponent<MonsterAI>();
    ai.SetFollowTarget(world.Player.gameObject);
    Assert.Equal("Animal boarded.", world.Send(ship, grey, ActionKind.Board));
    world.Do("wait 0.2");
    Assert.Equal("Animal boarded.", world.Send(ship, calf, ActionKind.Board));
    world.Do("wait 1");

    // The AI neither walks after the player it follows nor attacks a foe in reach; orders are ignored.
    var berth = ship.transform.InverseTransformPoint(grey.transform.position);
    // One metre to the side puts the foe within reach, so only the aboard state can keep the
    // passenger from attacking.
    foe.transform.position = grey.transform.position + Vector3.right;
    ai.SetTarget(foe);
    world.Do("wait 2");
    Assert.False(grey.InAttack());
    // The berth is compared in the ship's local space, to within 1 cm, so the check holds wherever
    // the boat drifts.
    Assert.True(Vector3.Distance(berth, ship.transform.InverseTransformPoint(grey.transform.position)) < .01f);
    // The follow target was already the player, so an order that took effect would have changed
    // it; the call still reports the interaction as handled.
    Assert.True(grey.GetComponent<Tameable>().Interact(world.Player, false, false));
    Assert.Same(world.Player.gameObject, ai.GetFollowTarget());
    Assert.EndsWith("\n" + AboardLine, grey.GetHoverText());

    // The juvenile grows up aboard: the adult takes its record, name and berth; riding it is refused.
    Z(calf).Set(ZDOVars.s_tamedName, "Pip");
    // The slot is read now because the calf object is gone once it grows up.
    int slot = State.Read(Z(calf)).Slot;
    // A one-second grow time lets the following two-second wait complete the growth.
    calf.GetComponent<Growup>().m_growTime = 1;
    world.Do("wait 2");
    // Unity's overloaded bool makes a destroyed object test false.
    Assert.False(calf);
    // Single also proves that exactly one adult Asksvin replaced the calf.
    var adult = Character.GetAllCharacters().Single(c => c && c.name.StartsWith("Asksvin("));
    Assert.Equal("Pip", adult.GetHoverName());
    Assert.True(State.Aboard(adult));
    Assert.Equal(adult.GetZDOID(), State.Occupants(Z(ship))[slot]);
    Assert.False(adult.GetComponentInChildren<Sadle>().Interact(world.Player, false, false));
    Assert.False(adult.HaveRider());
    Assert.Equal("Message: " + AboardLine, world.Do("screen"));

    // Death frees the berth.
    Z(adult).Set(ZDOVars.s_health, 0f);
    world.Do("wait 0.5");
    Assert.False(State.Occupants(Z(ship)).ContainsKey(slot));

    // A fed partner beside the passenger: neither becomes pregnant.
    var partner = world.Tamed("Greydwarf", grey.transform.position + Vector3.left * 2);
    foreach (var mate in new[] { grey, partner }) Z(mate).Set(ZDOVars.s_tameLastFeeding, ZNet.instance.GetTime().Ticks);
    world.Do("wait 11");
    // The sum is zero only if neither animal is pregnant.
    Assert.Equal(0L, Z(grey).GetLong(ZDOVars.s_pregnant) + Z(partner).GetLong(ZDOVars.s_pregnant));

    // A due birth waits aboard and in the sea after the wreck, and comes once the mother stands on the shore.
    ZNetScene.instance.Destroy(partner.gameObject);
    // A pregnancy started at tick 1 is long overdue.
    Z(grey).Set(ZDOVars.s_pregnant, 1L); // pregnant long ago: due
    // Destroy takes effect later, so the partner is still counted here and is subtracted.
    int greydwarfs = Count("Greydwarf") - 1;
    // The player's spot is saved so the player can walk back once the panel is open.
    var stand = world.Player.transform.position; world.Do("go mooring"); world.Do("use mooring");
    world.Do("wait 10");
    Assert.True(Z(grey).GetBool("bf_birth_pending_v1"));
    Assert.Contains("Greydwarf  · 100 / 100 HP · Birth after landing", world.Do("screen"));
    world.Player.transform.position = stand;
    ZNetScene.instance.Destroy(ship.gameObject);
    world.Do("wait 10");
    Assert.True(Z(grey).GetBool("bf_birth_pending_v1"));
    Assert.Equal(greydwarfs, Count("Greydwarf"));
    // This puts the mother on land; the wreck alone did not release the birth.
    grey.transform.position = new Vector3(3, 31, -3);
    world.Do("wait 10");
    Assert.Equal(greydwarfs + 1, Count("Greydwarf"));
    Assert.False(Z(grey).GetBool("bf_birth_pending_v1"));
    // Once landed, the animal can attack again.
    Assert.True(grey.GetComponent<Humanoid>().StartAttack(foe, false));
  }
}

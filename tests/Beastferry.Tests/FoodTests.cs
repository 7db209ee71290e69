/*
 * Tests how passengers are fed: from the player's inventory, from the single trough each boat
 * gets, and automatically from that trough, along with the trough's links, placement, visibility
 * and access. Helpers board animals and open the passenger panel at the mooring; buttons are then
 * clicked by label and the screen text is read back.
 */
using System.Linq;
using Ellavex.Beastferry;
using UnityEngine;
using Xunit;

namespace Beastferry.Tests;

public class FoodTests {
  static ZDO Zdo(Component c) => c.GetComponent<ZNetView>().GetZDO();

  /// A boat with the given passengers boarded and the panel open at its mooring.
  static Ship Aboard(World world, params Character[] animals) {
    var ship = world.Spawn<Ship>("VikingShip");
    foreach (var animal in animals) { world.Do("wait 0.1"); Assert.Equal("Animal boarded.", world.Send(ship, animal, ActionKind.Board)); }
    world.Do("wait 2");
    world.Do("go mooring");
    Assert.Equal("Used Beastferry passenger mooring", world.Do("use mooring"));
    world.Do("wait 0.5");
    return ship;
  }
  /// <summary>
  /// The half-second wait lets the panel show the click's status before the screen text is read.
  /// </summary>
  static string Click(World world, string label) { world.Do("click " + label); world.Do("wait 0.5"); return world.Do("screen"); }

  [Fact]
  public void FeedingFromTheInventoryEatsOneDietItem() {
    using var world = new World();
    var bear = world.Tamed("Bjorn");
    Aboard(world, bear);
    var inventory = world.Player.GetInventory();
    // The carrot alone is refused because it is not in the bear's diet; with 3 raw meat added, one
    // is eaten, leaving 2 meat and the carrot, and a third click is refused because the bear is no
    // longer hungry.
    inventory.AddItem("Carrot", 1, 1, 0, 0L, "");
    Assert.True(bear.GetComponent<Tameable>().IsHungry());
    Assert.Contains("No compatible food in this inventory.", Click(world, "Feed (inventory)"));
    inventory.AddItem("RawMeat", 3, 1, 0, 0L, "");
    Assert.Contains("Animal fed; one food unit consumed.", Click(world, "Feed (inventory)"));
    Assert.False(bear.GetComponent<Tameable>().IsHungry());
    Assert.Equal((2, 1), (inventory.CountItems("$item_meat_raw"), inventory.CountItems("$item_carrot")));
    Assert.Contains("This animal is not hungry.", Click(world, "Feed (inventory)"));
    Assert.Equal(2, inventory.CountItems("$item_meat_raw"));
  }

  [Fact]
  public void EachBoatGetsOneTroughLinkedBothWaysOnItsDeck() {
    using var world = new World();
    var ship = world.Spawn<Ship>("VikingShip");
    world.Do("wait 12"); // boat ticks, and time for support wear to break an unsupported piece that has it
    // Exactly one trough exists after the wait, so it was neither lost nor duplicated.
    var troughs = Object.FindObjectsByType<MangerFollower>(FindObjectsSortMode.None);
    Assert.Single(troughs);
    var trough = troughs[0].GetComponent<Container>();
    Assert.Equal(trough, Food.Manger(ship));
    ZDO boat = Zdo(ship), bin = Zdo(trough);
    // The pair is linked both ways by ZDO id: the trough's Association holds the boat's uid and
    // the boat's MangerId holds the trough's.
    Assert.Equal((boat.m_uid, bin.m_uid), (bin.GetZDOID(Food.Association), boat.GetZDOID(Food.MangerId)));
    // A second pairing uses persistent keys: the trough's own key is stored on the boat as
    // BoatTrough, and the boat's key is stored on the trough as TroughBoat.
    Assert.True(PersistentLinks.GuidKey(bin.GetString(PersistentLinks.TroughKey)));
    Assert.Equal(bin.GetString(PersistentLinks.TroughKey), boat.GetString(PersistentLinks.BoatTrough));
    Assert.Equal(boat.GetString(PersistentLinks.BoatKey), bin.GetString(PersistentLinks.TroughBoat));
    Assert.Equal("Beastferry feeding trough", Localization.instance.Localize(trough.m_name));
    Vector3 place = Food.Position(ship);
    Assert.True(Vector3.Distance(trough.transform.position, ship.transform.TransformPoint(place)) < .01f);
    Assert.Equal(1, trough.GetComponent<WearNTear>().GetHealthPercentage());
    // Each of the 50 steps moves the boat by (0.05, 0, 0.02) and sets a yaw of 2° per step with
    // small roll and pitch; for example, at step 50 it has moved (2.5, 0, 1) at 100° yaw. After
    // every single Engine.Step the trough must stay within 1 cm of its deck point.
    for (int i = 1; i <= 50; i++) {
      ship.transform.SetPositionAndRotation(ship.transform.position + new Vector3(.05f, 0, .02f), Quaternion.Euler(3 * Mathf.Sin(i * .2f), i * 2f, 4 * Mathf.Cos(i * .2f)));
      Engine.Step();
      Assert.True(Vector3.Distance(trough.transform.position, ship.transform.TransformPoint(place)) < .01f);
    }
  }

  [Fact]
  public void TroughOpensForTheBoatsUsersFeedsAndHides() {
    using var world = new World();
    var bear = world.Tamed("Bjorn");
    var ship = Aboard(world, bear);
    var trough = Food.Manger(ship);
    // Of the 3 fish, one is eaten, leaving 2.
    trough.GetInventory().AddItem("FishRaw", 3, 1, 0, 0L, "");
    Assert.Contains("Animal fed; one food unit consumed.", Click(world, "Feed (trough)"));
    Assert.Equal(2, trough.GetInventory().CountItems("$item_fish_raw"));
    Assert.False(bear.GetComponent<Tameable>().IsHungry());

    // The enabled renderers and colliders are captured first, so the same set is checked as hidden
    // and again as shown; the fish count is unchanged by toggling.
    var renderers = trough.GetComponentsInChildren<Renderer>().Where(r => r.enabled).ToArray();
    var colliders = trough.GetComponentsInChildren<Collider>().Where(c => c.enabled).ToArray();
    Assert.NotEmpty(renderers); Assert.NotEmpty(colliders);
    Assert.Contains("[Show trough]", Click(world, "Hide trough"));
    Assert.True(renderers.All(r => !r.enabled) && colliders.All(c => !c.enabled));
    Assert.Contains("[Hide trough]", Click(world, "Show trough"));
    Assert.True(renderers.All(r => r.enabled) && colliders.All(c => c.enabled));
    Assert.Equal(2, Food.Manger(ship).GetInventory().CountItems("$item_fish_raw"));

    // Opened within reach (from the deck); without access to the boat (its owner only, someone else's boat) it closes and stays shut.
    world.Player.transform.position = ship.transform.TransformPoint(new Vector3(1.2f, .6f, -1));
    Assert.Contains("Inventory open: Beastferry feeding trough", Click(world, "Open feeding trough"));
    // Giving the boat another creator while the owner-only setting is on removes the player's
    // access, and the open trough inventory is closed within 0.1 s.
    ship.GetComponent<Piece>().SetCreator(world.Player.GetPlayerID() + 1);
    Plugin.OwnerOnly.Value = true;
    world.Do("wait 0.1");
    Assert.DoesNotContain("Inventory open: Beastferry", world.Do("screen"));
    world.Do("key Escape");
    // Using the trough directly is still reported, but no inventory opens.
    Assert.StartsWith("Used Beastferry_Manger", world.Do("use Manger"));
    Assert.DoesNotContain("Inventory open", world.Do("screen"));
  }

  /// <summary>
  /// Steps the engine until the condition holds or 30 s pass and returns the elapsed time, so a
  /// condition that never holds yields about 30 and fails the time checks.
  /// </summary>
  static float Until(System.Func<bool> done) { float start = Time.time; while (!done() && Time.time - start < 30) Engine.Step(); return Time.time - start; }

  [Fact]
  public void AutomaticFeedingAtMostEveryTenSecondsAndTheServerSwitch() {
    using var world = new World();
    Character bear = world.Tamed("Bjorn"), dwarf = world.Tamed("Greydwarf");
    var ship = Aboard(world, bear, dwarf);
    var stock = Food.Manger(ship).GetInventory();
    stock.AddItem("RawMeat", 5, 1, 0, 0L, "");
    // Automatic feeding is off at first, so 11 s pass with all 5 meat left; once it is switched
    // on, both hungry animals eat within 6 s, one meat each, 5 → 3.
    world.Do("wait 11");
    Assert.Equal(5, stock.CountItems("$item_meat_raw"));
    Plugin.AutoFeed.Value = true;
    Assert.True(Until(() => stock.CountItems("$item_meat_raw") < 5) < 6);
    Assert.Equal(3, stock.CountItems("$item_meat_raw"));
    Assert.False(bear.GetComponent<Tameable>().IsHungry() || dwarf.GetComponent<Tameable>().IsHungry());
    // Only the bear is made hungry again; its next meal comes between 9.9 and 16 s later, 3 → 2,
    // showing the interval of at least ten seconds.
    Zdo(bear).Set(ZDOVars.s_tameLastFeeding, 0L);
    Assert.InRange(Until(() => stock.CountItems("$item_meat_raw") < 3), 9.9f, 16);
    Assert.Equal(2, stock.CountItems("$item_meat_raw"));
    // With the trough disabled, a manual trough request is refused with the server message and
    // automatic feeding stops too, leaving 2 meat after 12 s.
    Plugin.Manger.Value = false;
    Zdo(bear).Set(ZDOVars.s_tameLastFeeding, 0L);
    Assert.Equal("Option disabled by the server.", world.Send(ship, bear, ActionKind.Manger));
    world.Do("wait 12");
    Assert.Equal(2, stock.CountItems("$item_meat_raw"));
  }
}

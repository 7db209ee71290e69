/*
 * Checks how boarding combines the mod's own access rules with optional companion plugins: wards
 * and the owner-only setting, an access-control plugin's boat lock, an anchoring plugin's anchor
 * state, and the taming plugin's saddlebags, sex marks and map marker. Each World is started with
 * the listed companion types, and the startup log's adapter line reports which of them were
 * detected.
 */
using System.Linq;
using Ellavex.Beastferry;
using Ellavex.Taming;
using Xunit;

namespace Beastferry.Tests;

public class IntegrationTests {
  /// <summary>
  /// Every call waits 0.1 s and tames a new animal, so consecutive boardings never reuse one.
  /// </summary>
  static string Board(World world, Ship ship, string prefab) { world.Do("wait 0.1"); return world.Send(ship, world.Tamed(prefab), ActionKind.Board); }

  [Fact]
  public void WithoutCompanionsWardsAndTheOwnerSettingDecide() {
    using var world = new World();
    // With no companions loaded, every adapter reports False.
    Assert.Contains("Adapters: SAC=False/False; anchor=False/False; Taming bags=False; sex=False", world.Log);
    var ship = world.Spawn<Ship>("VikingShip");
    long me = world.Player.GetPlayerID();
    var ward = world.Spawn<ZNetView>("guard_stone").GetZDO();
    // The ward belongs to another player id, is enabled, and permits one id, which is the
    // player's.
    ward.Set(ZDOVars.s_creator, me + 1); ward.Set(ZDOVars.s_enabled, true); ward.Set(ZDOVars.s_permitted, 1); ward.Set("pu_id0", me);
    ship.GetComponent<Piece>().SetCreator(me + 1);
    // With the boat owned by someone else, boarding is allowed until the owner-only setting is
    // turned on; after the player becomes the owner, a ward without permitted entries still
    // denies, and restoring the permission allows boarding again.
    Assert.Equal("Animal boarded.", Board(world, ship, "Greydwarf"));
    Plugin.OwnerOnly.Value = true;
    Assert.Equal("Access denied.", Board(world, ship, "Greydwarf"));
    ship.GetComponent<Piece>().SetCreator(me);
    ward.Set(ZDOVars.s_permitted, 0);
    Assert.Equal("Access denied.", Board(world, ship, "Greydwarf"));
    ward.Set(ZDOVars.s_permitted, 1);
    Assert.Equal("Animal boarded.", Board(world, ship, "Greydwarf"));
  }

  [Fact]
  public void AccessPolicyRefusesANonOwnerOfALockedBoat() {
    using var world = new World(companions: new[] { typeof(SimpleAccessControl.SimpleAccessControlPlugin) });
    var ship = world.Spawn<Ship>("VikingShip");
    var z = ship.GetComponent<ZNetView>().GetZDO();
    long me = world.Player.GetPlayerID();
    Plugin.OwnerOnly.Value = true;
    ship.GetComponent<Piece>().SetCreator(me + 1);
    Assert.Equal("Animal boarded.", Board(world, ship, "Greydwarf"));
    // Unlocked, the non-owner could board despite the owner-only setting; setting sac_mode to 1 on
    // the boat's ZDO locks it and boarding is denied.
    z.Set("sac_mode", 1);
    Assert.Equal("Access denied.", Board(world, ship, "Greydwarf"));
  }

  [Fact]
  public void AnchoringRequiresTheAnchorDown() {
    using var world = new World(companions: new[] { typeof(VikingSeafarer.VikingSeafarerPlugin) });
    var ship = world.Spawn<Ship>("VikingShip");
    // With the anchoring setting on, boarding needs VS_anchored true on the boat; once the setting
    // is off, boarding is allowed with the anchor up.
    Assert.Equal("Lower the anchor before this operation.", Board(world, ship, "Greydwarf"));
    ship.GetComponent<ZNetView>().GetZDO().Set("VS_anchored", true);
    Assert.Equal("Animal boarded.", Board(world, ship, "Greydwarf"));
    ship.GetComponent<ZNetView>().GetZDO().Set("VS_anchored", false);
    VikingSeafarer.VikingSeafarerPlugin.Anchoring.Value = false;
    Assert.Equal("Animal boarded.", Board(world, ship, "Greydwarf"));
  }

  [Fact]
  public void TamingSaddlebagsSexAndMapMarker() {
    using var world = new World(companions: new[] { typeof(TamingPlugin) });
    Assert.Contains("Taming bags=True; sex=True", world.Log);
    var ship = world.Spawn<Ship>("VikingShip");
    var lox = world.Tamed("Lox"); var dwarf = world.Tamed("Greydwarf");
    // A zf_sex_v1 value of 1 is shown as ♂ and 2 as ♀ on the panel.
    lox.GetComponent<ZNetView>().GetZDO().Set("zf_sex_v1", 1); dwarf.GetComponent<ZNetView>().GetZDO().Set("zf_sex_v1", 2);
    world.Do("wait 2");
    world.Do("go mooring");
    Assert.Equal("Used Beastferry passenger mooring", world.Do("use mooring"));
    Assert.Equal("Animal boarded.", world.Send(ship, lox, ActionKind.Board));
    world.Do("wait 0.1");
    Assert.Equal("Animal boarded.", world.Send(ship, dwarf, ActionKind.Board));
    world.Do("wait 1");
    var screen = world.Do("screen");
    Assert.Contains("Lox ♂ · 100 / 100 HP", screen);
    Assert.Contains("Greydwarf ♀ · 100 / 100 HP", screen);
    Assert.Contains(MountMarkers.Shown, m => m.Name == "Lox · Aboard: VikingShip");
    // Portrait buttons are the ones with empty text; the second one is refused for having no
    // saddlebags, while the first one opens the lox's saddlebags.
    var portraits = world.Host.Buttons().Where(b => b.GetComponentInChildren<UnityEngine.UI.Text>().text == "").ToArray();
    portraits[1].onClick.Invoke();
    world.Do("wait 0.1");
    Assert.Contains("This animal has no accessible saddlebags.", world.Do("screen"));
    portraits[0].onClick.Invoke();
    Assert.Contains("Inventory open: Saddlebags", world.Do("screen"));
    // While the saddlebags are open, landing the lox is refused as busy; after Escape closes them,
    // it lands.
    Assert.Equal("Operation in progress or inventory in use.", world.Send(ship, lox, ActionKind.Land));
    world.Do("key Escape");
    world.Do("wait 0.1");
    Assert.Equal("Animal landed.", world.Send(ship, lox, ActionKind.Land));
  }
}

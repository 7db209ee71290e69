/*
 * Drives the passenger panel through the in-process test world, checking what it shows and how it
 * reacts to input. Each test builds a fresh World, usually with a moored VikingShip via Moored,
 * then interacts through text commands ("go", "use", "click", "key", "wait") and reads the
 * rendered panel back with "screen". Some tests read the JSON preferences file the plug-in writes
 * under the test's own data folder to confirm that window position, scale and cage visibility were
 * saved. The settings test uses PersonalPreferences directly to check save, read, schema upgrade
 * and fallback to defaults.
 */
using System;
using System.IO;
using System.Linq;
using Ellavex.Beastferry;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace Beastferry.Tests;

public class PanelTests {
  /// <summary>
  /// CallerMemberName names each world after the calling test, so every test gets its own root
  /// folder. Two seconds of game time pass after spawning the ship before the test acts.
  /// </summary>
  static World Moored(out Ship ship, [System.Runtime.CompilerServices.CallerMemberName] string name = "") {
    var world = new World(name); ship = world.Spawn<Ship>("VikingShip"); world.Do("wait 2"); return world;
  }
  /// <summary>
  /// Builds the per-player preferences path the plug-in uses. World points XDG_DATA_HOME at its own
  /// root, and .NET on Unix resolves LocalApplicationData from that variable, so this file lives
  /// inside the test's folder.
  /// </summary>
  static string PreferencesFile(World world) => PersonalPreferences.PlayerPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ellavex", "Beastferry", "players"), world.Player.GetPlayerID());

  [Fact]
  public void MooringOpensThePanelWhichBoardsClosesAndMoves() {
    using var world = Moored(out var ship);
    world.Tamed("Bjorn");
    world.Do("go mooring"); world.Do("use mooring");
    var screen = world.Do("screen");
    Assert.True(GUIManager.InputBlocked && GUIManager.CustomGUIFront.transform.Find("Beastferry passengers").gameObject.activeSelf);
    // A VikingShip offers one mount slot and two companion slots. The nearby tamed bear is listed
    // with the reason it cannot be boarded yet, because it is not following the player.
    Assert.Contains("Mounts 0 / 1\nCompanions 0 / 2\nNearby animals\n[○]\nBjorn · Not following this player\n[Board]", screen);
    // Scale is read live from LocalPreferences, and a tenth of a second is enough for the open
    // panel to apply it.
    LocalPreferences.Current.scale = .8f; world.Do("wait 0.1");
    Assert.Equal(.8f, GUIManager.CustomGUIFront.transform.Find("Beastferry passengers").localScale.x, 3);
    world.Do("click Board"); world.Do("wait 1");
    Assert.Contains("Mounts 1 / 1\n[Portrait]\nBjorn", world.Do("screen"));
    Assert.Contains("Animal boarded.\n[Board my followers", world.Do("screen"));
    var title = GUIManager.CustomGUIFront.GetComponentInChildren<PanelDrag>();
    var window = (RectTransform)title.transform.parent;
    var before = window.anchorMin;
    title.OnBeginDrag(new PointerEventData { position = new Vector2(900, 900) });
    title.OnDrag(new PointerEventData { position = new Vector2(700, 800) });
    title.OnEndDrag(new PointerEventData { position = new Vector2(700, 800) });
    // A drag from x=900 to x=700 moves the window 200 pixels left, so the horizontal anchor drops
    // by 200/1920, about 0.104, on this 1920-pixel-wide screen. Only x is asserted, although the
    // drag also moves 100 pixels down.
    Assert.Equal(before.x - 200f / 1920, window.anchorMin.x, 3);
    // Only the first five characters of the invariant-culture anchor are compared, so a float
    // written with different trailing digits still matches the saved "windowX".
    Assert.Contains("\"windowX\":" + window.anchorMin.x.ToString(System.Globalization.CultureInfo.InvariantCulture).Substring(0, 5), File.ReadAllText(PreferencesFile(world)));
    world.Do("click ×");
    // Find returning null makes the Unity object test false, so closing removes the panel object
    // entirely instead of just hiding it, and input is unblocked again.
    Assert.False(GUIManager.InputBlocked || GUIManager.CustomGUIFront.transform.Find("Beastferry passengers"));
    world.Do("use mooring"); world.Do("key Escape");
    Assert.False(GUIManager.InputBlocked || GUIManager.CustomGUIFront.transform.Find("Beastferry passengers"));
    LocalPreferences.Current.panelKey = (int)KeyCode.F6;
    // Turns the player to look at a fixed point on the ship, so the rebound F6 key has the ship in
    // view when it opens the panel.
    world.Player.transform.rotation = Quaternion.LookRotation(ship.transform.TransformPoint(new Vector3(1.5f, .75f, -5)) - world.Player.GetEyePoint());
    world.Do("key F6");
    Assert.True(GUIManager.InputBlocked && GUIManager.CustomGUIFront.transform.Find("Beastferry passengers").gameObject.activeSelf);
    world.Do("click ×"); world.Player.transform.position = ship.transform.TransformPoint(new Vector3(-1.4f, .5f, -2)); world.Do("use piece_chest");
    // Opening a chest on deck leaves the passenger panel open beside the inventory. The single
    // Escape below closes both.
    Assert.True(InventoryGui.IsVisible() && GUIManager.CustomGUIFront.transform.Find("Beastferry passengers").gameObject.activeSelf);
    world.Do("key Escape");
    Assert.False(InventoryGui.IsVisible() || GUIManager.CustomGUIFront.transform.Find("Beastferry passengers"));
    world.Player.transform.position = new Vector3(0, 31, -4);
    // Gives the ship a creator ID other than this player's. With OwnerOnly on, using the mooring
    // is refused with a status and input stays unblocked.
    ship.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_creator, 77L);
    Plugin.OwnerOnly.Value = true;
    world.Do("go mooring"); world.Do("use mooring");
    Assert.Equal("Access denied.", PassengerPanel.Status);
    Assert.False(GUIManager.InputBlocked);
  }

  [Fact]
  public void PreviewGivesAReasonPerAnimalThenBoardsTheFollowersOneByOne() {
    using var world = Moored(out _);
    foreach (var prefab in new[] { "Bjorn", "Lox", "Greydwarf" }) { var name = world.Tamed(prefab).name; world.Do("go " + name); world.Do("use " + name); }
    world.Tamed("Greydwarf");
    world.Do("go mooring"); world.Do("use mooring"); world.Do("wait 1");
    world.Do("click Board my followers"); world.Do("wait 1");
    var screen = world.Do("screen");
    foreach (var line in new[] { "✓ Bjorn", "Lox: Mount capacity reached.", "✓ Greydwarf", "Greydwarf: Not following this player" }) Assert.Contains(line, screen);
    world.Do("click Confirm selection"); world.Do("wait 2");
    screen = world.Do("screen");
    Assert.Contains("Mounts 1 / 1\n[Portrait]\nBjorn", screen);
    Assert.Contains("Companions 1 / 2\n[Portrait]\nGreydwarf", screen);
    Assert.Contains("Bjorn: Animal boarded.\nGreydwarf: Animal boarded.", screen);
  }

  [Fact]
  public void LandAllLandsEveryPassenger() {
    using var world = Moored(out var ship);
    foreach (var prefab in new[] { "Bjorn", "Greydwarf" }) world.Send(ship, world.Tamed(prefab), ActionKind.Board);
    world.Do("go mooring"); world.Do("use mooring");
    world.Do("wait 1"); world.Do("click Land all"); world.Do("wait 2");
    Assert.Contains("Bjorn: Animal landed.\nGreydwarf: Animal landed.", world.Do("screen"));
    Assert.Empty(State.Occupants(ship.GetComponent<ZNetView>().GetZDO()));
  }

  [Fact]
  public void CageIsShownAndHiddenPerAnimalAndNeverAroundThePlayer() {
    using var world = Moored(out var ship);
    var bear = world.Tamed("Bjorn"); bear.transform.Find("Visual").localPosition = Vector3.forward * .5f; // a body ahead of its root
    world.Send(ship, bear, ActionKind.Board);
    world.Do("go mooring"); world.Do("use mooring"); world.Do("wait 1");
    Assert.Empty(ship.GetComponentsInChildren<CageContacts>());
    world.Do("click Show cage"); world.Do("wait 1");
    var walls = ship.GetComponentsInChildren<CageContacts>().Single().GetComponentsInChildren<Collider>();
    Assert.Equal(6, walls.Count(c => c.enabled && !c.isTrigger));
    Assert.Contains("\"visible\":true", File.ReadAllText(PreferencesFile(world)));
    // Takes the renderers of the cage object that holds CageContacts. Only enabled ones count, so
    // the material checks cover what is actually drawn.
    var cage = ship.GetComponentsInChildren<CageContacts>().Single().transform.parent.GetComponentsInChildren<Renderer>().Where(r => r.enabled).ToArray();
    world.Player.transform.SetPositionAndRotation(ship.transform.TransformPoint(new Vector3(0, .5f, .5f)), Quaternion.Euler(-30, 0, 0));
    world.Do("wait 0.5");
    Assert.True(cage.Concat(bear.GetComponentsInChildren<Renderer>()).All(r => r.sharedMaterials.All(m => m.renderQueue == 3000 && m.color.a == .25f)));
    world.Player.transform.SetPositionAndRotation(new Vector3(0, 31, -4), Quaternion.identity);
    world.Do("wait 1");
    Assert.True(cage.All(r => r.sharedMaterials.All(m => m.renderQueue == 2000)));
    world.Do("click Hide cage"); world.Do("wait 1");
    Assert.Empty(ship.GetComponentsInChildren<CageContacts>());
    Assert.Contains("\"visible\":false", File.ReadAllText(PreferencesFile(world)));
    // Puts the player exactly on the bear's berth by converting its ship-local berth position to
    // world space.
    world.Player.transform.position = ship.transform.TransformPoint(State.Read(bear.GetComponent<ZNetView>().GetZDO()).Position);
    world.Do("click Show cage"); world.Do("wait 1");
    Assert.Equal("Step away from the berth before showing the cage.", PassengerPanel.Status);
    Assert.Empty(ship.GetComponentsInChildren<CageContacts>());
  }

  [Fact]
  public void SettingsFileRoundTripsUpgradesAndFallsBackToDefaults() {
    using var world = new World();
    var file = Path.Combine(world.Root, "prefs", "player-1.json");
    var saved = new PersonalPreferences { windowX = .3f, scale = 1.2f, panelKey = (int)KeyCode.F6 };
    saved.SetCageVisible("1:2:3", true); saved.SetTroughVisible("1:2:4", false);
    saved.Save(file);
    var read = PersonalPreferences.Read(file);
    Assert.True(read.windowX == .3f && read.scale == 1.2f && read.panelKey == (int)KeyCode.F6 && read.CageVisible("1:2:3") && !read.TroughVisible("1:2:4") && read.TroughVisible("1:2:5"));
    new PersonalPreferences { schema = 1, showCages = true }.Save(file);
    read = PersonalPreferences.Read(file);
    Assert.True(read.schema == 2 && !read.showCages);
    var other = PersonalPreferences.PlayerPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ellavex", "Beastferry", "players"), 424242);
    Directory.CreateDirectory(Path.GetDirectoryName(other));
    File.WriteAllText(other, "{\"schema\":2,\"windowX\":4}");
    LocalPreferences.Select(424242);
    Assert.Equal(.55f, LocalPreferences.Current.windowX);
    Assert.Contains("Personal settings unavailable; using this player's defaults: Invalid personal preferences", world.Log);
  }
}

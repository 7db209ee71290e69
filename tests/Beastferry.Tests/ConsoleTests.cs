/*
 * Exercises the mod's console commands in a test world: reloading the config file, importing a
 * profiles file, listing loaded passengers and refusing malformed rescue requests. Each test
 * builds its own World, changes files on disk or game state, runs a command through world.Do and
 * checks the end of the reply together with the plugin's settings.
 */
using System.IO;
using System.Linq;
using Ellavex.Beastferry;
using HarmonyLib;
using Xunit;

namespace Beastferry.Tests;

public class ConsoleTests {
  /// <summary>
  /// Only lines that begin with the key followed by " =" are replaced and all others are written
  /// back unchanged; for example, Edit(world, "Boarding range from hull", "7") turns "Boarding
  /// range from hull = 20" into "Boarding range from hull = 7".
  /// </summary>
  static void Edit(World world, string key, string value) =>
    File.WriteAllLines(world.ConfigFile, File.ReadAllLines(world.ConfigFile).Select(l => l.StartsWith(key + " =") ? key + " = " + value : l));

  [Fact]
  public void ReloadAppliesTheConfigFileOnTheServerOnly() {
    using var world = new World();
    Edit(world, "Boarding range from hull", "7");
    Assert.EndsWith("Option changed.", world.Do("bf_reload"));
    Assert.Equal(7, Plugin.BoardRange.Value);
    // A profiles JSON with schema 2 is refused on reload, and Plugin.Profiles is then null rather
    // than keeping the profiles loaded before.
    Edit(world, "Profiles JSON", "{\"schema\":2}");
    Assert.EndsWith("Unknown or incompatible transport profile.", world.Do("bf_reload"));
    Assert.Null(Plugin.Profiles);
    // Clearing m_isServer through reflection makes this process act as a client; the finally
    // restores the server role even if the assertion fails.
    var role = AccessTools.Field(typeof(ZNet), "m_isServer");
    role.SetValue(null, false);
    try { Assert.EndsWith("Access denied.", world.Do("bf_reload")); } finally { role.SetValue(null, true); }
  }

  [Fact]
  public void ProfilesImportChecksTheFileBeforeStoringIt() {
    using var world = new World();
    var file = Path.Combine(BepInEx.Paths.ConfigPath, "Beastferry", "profiles.json");
    Directory.CreateDirectory(Path.GetDirectoryName(file));
    var shipped = Plugin.ProfileJson.Value;
    // The shipped text has the Ashlands boat at "mounts": 2; this edit lowers it to 1 before
    // importing.
    File.WriteAllText(file, shipped.Replace("\"mounts\": 2", "\"mounts\": 1"));
    Assert.EndsWith("Option changed.", world.Do("bf_profiles"));
    Assert.Equal(1, Plugin.Profiles.boats.Single(b => b.prefab == "VikingShip_Ashlands").mounts);
    // The JSON stored in the config file has its line breaks escaped as \n, so they are unescaped
    // before searching for the multi-line fragment.
    Assert.Contains("\"mounts\": 1", File.ReadAllText(world.ConfigFile).Replace("\\n", "\n"));
    // Editing the unmodified shipped text again puts the Ashlands boat back at 2 and turns any
    // "mounts": 1, entry into 5; the import is refused as a whole, so both boats keep mounts 1 in
    // the stored profiles.
    File.WriteAllText(file, shipped.Replace("\"mounts\": 1,", "\"mounts\": 5,"));
    Assert.EndsWith("Unknown or incompatible transport profile. Capacity exceeds defined physical slots", world.Do("bf_profiles"));
    Assert.Equal(1, Plugin.Profiles.boats.Single(b => b.prefab == "VikingShip_Ashlands").mounts);
    Assert.Equal(1, Plugin.Profiles.boats.Single(b => b.prefab == "VikingShip").mounts);
  }

  [Fact]
  public void StatusListsLoadedPassengersAndStuckAnimals() {
    using var world = new World();
    var ship = world.Spawn<Ship>("VikingShip");
    var bear = world.Tamed("Bjorn");
    world.Tamed("Greydwarf");
    Assert.Equal("Animal boarded.", world.Send(ship, bear, ActionKind.Board));
    world.Do("wait 1");
    // The reply has exactly four lines: the third holds the version and passenger count, the
    // fourth the lone passenger, and the greydwarf that was tamed but not boarded adds no line.
    var lines = world.Do("bf_status").Split('\n');
    Assert.Equal("Beastferry 0.1.12 · Loaded passengers: 1", lines[2]);
    Assert.Equal(bear.GetZDOID() + " Bjorn aboard=True boat=" + ship.GetComponent<ZNetView>().GetZDO().m_uid + " owner=" + ZDOMan.GetSessionID() + " gravity=False sleeping=False", lines[3]);
    Assert.Equal(4, lines.Length);
  }

  [Fact]
  public void RescueCommandRefusals() {
    using var world = new World();
    // Two arguments are more than the command takes, so it answers with its usage line.
    Assert.EndsWith("bf_rescue [UID] — bf_status", world.Do("bf_rescue 1:2 extra"));
    world.Tamed("Greydwarf");
    Assert.EndsWith("Target unavailable; retry after it loads.", world.Do("bf_rescue"));
  }
}

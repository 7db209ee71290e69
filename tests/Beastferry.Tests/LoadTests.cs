/*
 * Checks plugin startup: the default config keys, two boat and five creature profiles, at least 20
 * Harmony patches owned by the plugin, the version log line and the registered rescue command. A
 * second test restarts on a config with broken profiles and checks that new boarding is refused
 * while the passenger already aboard is kept.
 */
using System.IO;
using System.Linq;
using Ellavex.Beastferry;
using HarmonyLib;
using Xunit;

namespace Beastferry.Tests;

public class LoadTests {
  [Fact]
  public void PluginLoadsSettingsProfilesPatchesAndCommands() {
    using var world = new World();
    var config = File.ReadAllText(world.ConfigFile);
    foreach (var key in new[] { "[Server]", "Profiles JSON = ", "Boarding range from hull = 20", "Fallback boat owner only = false", "Enable manger = true", "Automatic manger feeding = false" })
      Assert.Contains(key, config);
    Assert.Equal(new[] { "VikingShip", "VikingShip_Ashlands" }, Plugin.Profiles.boats.Select(b => b.prefab));
    Assert.Equal(new[] { "Lox", "Bjorn", "Greydwarf", "Asksvin", "Moose" }, Plugin.Profiles.creatures.Select(c => c.prefab));
    Assert.True(Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.Id)) >= 20);
    Assert.Contains("Beastferry 0.1.12; assembly=0.1.12.0", world.Log);
    Assert.Contains("bf_rescue", world.Do("help"));
  }

  [Fact]
  public void BrokenProfilesDisableBoarding() {
    string root;
    using (var first = new World()) {
      root = first.Root;
      Assert.Equal("Animal boarded.", first.Send(first.Spawn<Ship>("VikingShip"), first.Tamed("Bjorn"), ActionKind.Board));
      // The profiles line is replaced by truncated JSON before the first world closes; the second
      // World is opened on the same root, so it reads this config and finds the bear boarded
      // earlier.
      File.WriteAllLines(first.ConfigFile, File.ReadAllLines(first.ConfigFile).Select(l => l.StartsWith("Profiles JSON") ? "Profiles JSON = {\"schema\":1,\"boats\":[" : l));
      UnityEngine.Application.Quit();
    }
    using var world = new World(root: root);
    Assert.Null(Plugin.Profiles);
    Assert.Contains("Invalid profiles; new boarding disabled, existing passengers preserved: ", world.Log);
    // After 12 s the bear is still aboard, so invalid profiles do not remove existing passengers.
    world.Do("wait 12");
    Assert.True(State.Aboard(Character.GetAllCharacters().Single(c => c.name.StartsWith("Bjorn"))));
    var ship = world.Spawn<Ship>("VikingShip");
    Assert.Equal("Unknown or incompatible transport profile.", world.Send(ship, world.Tamed("Greydwarf"), ActionKind.Board));
  }
}

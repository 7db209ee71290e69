using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Beastferry.Host;
using Ellavex.Beastferry;
using UnityEngine;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Beastferry.Tests;

/// A fresh game per test, started by the example host: the player's data, the plug-in's config and the log are its own.
sealed class World : IDisposable {
  public readonly Session Host = new();
  public readonly string Root;
  readonly StringWriter log = new();
  /// <summary>
  /// Captured before the redirect below so Dispose can put it back.
  /// </summary>
  readonly TextWriter console = System.Console.Out;
  public World([CallerMemberName] string name = "", string root = null, Type[] companions = null) {
    Root = root ?? Path.Combine(Path.GetTempPath(), "beastferry-tests", name + "-" + Guid.NewGuid().ToString("N")[..8]);
    // Set before Host.Start so the player's data for this game lives under this test's own root.
    Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Root, "data")).FullName);
    System.Console.SetOut(log);
    Host.Start(Root, name, companions);
  }
  public Player Player => Host.Player;
  public string Log => log.ToString();
  public string ConfigFile => Path.Combine(BepInEx.Paths.ConfigPath, Plugin.Id + ".cfg");
  public string Do(string line) => Host.Do(line);
  public T Spawn<T>(string prefab) where T : Component => Host.Spawn(prefab).GetComponent<T>();
  public Character Tamed(string prefab, Vector3? at = null) {
    var c = Spawn<Character>(prefab); if (at.HasValue) c.transform.position = at.Value; c.SetTamed(true); return c;
  }
  /// The request as the panel sends it, then frames until the reply has come back.
  public string Send(Ship ship, Character animal, ActionKind action) {
    // Cleared first so a status left by an earlier request is not taken as this reply.
    PassengerPanel.Status = "";
    Engine.Run(.1f);
    var token = Network.Send(ship, animal, action);
    // Gives up after 500 frames; if the reply never comes, this returns whatever status was set by
    // then, possibly empty.
    for (int i = 0; i < 500 && Network.Pending(token); i++) Engine.Step();
    return PassengerPanel.Status;
  }
  /// Ends the game; a test fails when anything the game ran during a frame threw.
  public void Dispose() { var thrown = string.Join("\n", Engine.Exceptions); Engine.Reset(); System.Console.SetOut(console); Xunit.Assert.Equal("", thrown); }
}

/*
 * Runs the example host as a separate dotnet process to check the plug-in's batch-mode probes end
 * to end. Game starts Host.dll with the given flags and a per-test root, and gives it its own
 * XDG_DATA_HOME. It returns the exit code and the combined console output. The test then checks
 * when the reconnect, world and self-test probes run, and reads the report files they write under
 * the root's BepInEx folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace Beastferry.Tests;

public class ProbeTests {
  static (int code, string output) Game(string root, params string[] args) {
    var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
    start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Host.dll"));
    foreach (var arg in args) start.ArgumentList.Add(arg);
    start.ArgumentList.Add("-root"); start.ArgumentList.Add(root);
    start.Environment["XDG_DATA_HOME"] = Directory.CreateDirectory(Path.Combine(root, "data")).FullName;
    using var game = Process.Start(start);
    // Closing stdin at once means the host can never block waiting for console input.
    game.StandardInput.Close();
    // Stdout is drained asynchronously while stderr is read to the end. If both were read one
    // after the other, a full pipe on the unread stream could stall the child and hang the test.
    var output = game.StandardOutput.ReadToEndAsync(); var errors = game.StandardError.ReadToEnd();
    game.WaitForExit();
    return (game.ExitCode, output.Result + errors);
  }

  [Fact]
  public void ProbesRunOnlyInBatchModeWithAMarkedDisposableProfile() {
    var root = Path.Combine(Path.GetTempPath(), "beastferry-tests", "probes-" + Guid.NewGuid().ToString("N")[..8]);
    var saves = Path.Combine(root, "isolated-saves");
    string Report(string phase) => Path.Combine(root, "BepInEx", "beastferry-reconnect-" + phase + ".txt");
    // Without -batchmode the probe flag is ignored: the world starts normally, exits 0 and writes
    // no save report.
    var (code, output) = Game(root, "-beastferry-reconnect-save", "-savedir", saves);
    Assert.True(code == 0 && output.Contains("World started.") && !File.Exists(Report("save")));
    (code, output) = Game(root, "-batchmode", "-beastferry-reconnect-save", "-savedir", saves);
    // In batch mode the probe still refuses until the root holds the .beastferry-test marker file,
    // which is created below.
    Assert.Contains("Reconnect probe requires disposable saves", output);
    Assert.False(File.Exists(Report("save")));
    File.WriteAllText(Path.Combine(root, ".beastferry-test"), "");
    foreach (var phase in new[] { "save", "load" }) {
      (code, output) = Game(root, "-batchmode", "-beastferry-reconnect-" + phase, "-savedir", saves);
      Assert.Equal(0, code);
      Assert.Contains("RESULT passed=True", File.ReadAllText(Report(phase)));
    }
    Assert.Contains("Saved Moose automatically reconnects to its original boat", File.ReadAllText(Report("load")));
    (code, _) = Game(root, "-batchmode", "-beastferry-worldtest", "-companions", "Taming", "-savedir", saves);
    Assert.Equal(0, code);
    var world = File.ReadAllText(Path.Combine(root, "BepInEx", "beastferry-worldtest.txt"));
    Assert.Contains("PASS VikingShip Moose_calf clear-dock landing restores native movement: landed", world);
    Assert.Contains("RESULT passed=True", world);
    var preferences = Directory.GetFiles(Path.Combine(root, "data", "Ellavex", "Beastferry", "players")).Single();
    Assert.Contains("\"fade\":false", File.ReadAllText(preferences));
    (code, _) = Game(root, "-batchmode", "-beastferry-selftest");
    // The self-test exits with code 2 here. Every check before the last is a PASS, the last is the
    // framebuffer check that FAILs, and the final line states the total number of checks.
    Assert.Equal(2, code);
    var report = File.ReadAllLines(Path.Combine(root, "BepInEx", "beastferry-selftest.txt"));
    var checks = report.Where(l => l.StartsWith("PASS ") || l.StartsWith("FAIL ")).ToArray();
    Assert.Equal("FAIL Rendered UI background obscures a bright cyan scene in actual Unity framebuffer", checks[^1]);
    Assert.All(checks[..^1], l => Assert.StartsWith("PASS ", l));
    Assert.StartsWith("RESULT passed=False assertions=" + checks.Length + " ", report[^1]);
  }
}

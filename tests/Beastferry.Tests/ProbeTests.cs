using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Beastferry.Tests;

public class ProbeTests {
  static (int code, string output) Game(string root, params string[] args) {
    var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
    start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Host.dll"));
    foreach (var arg in args) start.ArgumentList.Add(arg);
    start.ArgumentList.Add("-root"); start.ArgumentList.Add(root);
    using var game = Process.Start(start);
    game.StandardInput.Close();
    var output = game.StandardOutput.ReadToEndAsync(); var errors = game.StandardError.ReadToEnd();
    game.WaitForExit();
    return (game.ExitCode, output.Result + errors);
  }

  [Fact]
  public void ProbesRunOnlyInBatchModeWithAMarkedDisposableProfile() {
    var root = Path.Combine(Path.GetTempPath(), "beastferry-tests", "probes-" + Guid.NewGuid().ToString("N")[..8]);
    var saves = Path.Combine(root, "isolated-saves");
    string Report(string phase) => Path.Combine(root, "BepInEx", "beastferry-reconnect-" + phase + ".txt");
    var (code, output) = Game(root, "-beastferry-reconnect-save", "-savedir", saves);
    Assert.True(code == 0 && output.Contains("World started.") && !File.Exists(Report("save")));
    (code, output) = Game(root, "-batchmode", "-beastferry-reconnect-save", "-savedir", saves);
    Assert.Contains("Reconnect probe requires disposable saves", output);
    Assert.False(File.Exists(Report("save")));
    File.WriteAllText(Path.Combine(root, ".beastferry-test"), "");
    foreach (var phase in new[] { "save", "load" }) {
      (code, output) = Game(root, "-batchmode", "-beastferry-reconnect-" + phase, "-savedir", saves);
      Assert.Equal(0, code);
      Assert.Contains("RESULT passed=True", File.ReadAllText(Report(phase)));
    }
    Assert.Contains("Saved Moose automatically reconnects to its original boat", File.ReadAllText(Report("load")));
    (code, _) = Game(root, "-batchmode", "-beastferry-worldtest", "-savedir", saves);
    Assert.Equal(0, code);
    Assert.Contains("RESULT passed=True", File.ReadAllText(Path.Combine(root, "BepInEx", "beastferry-worldtest.txt")));
    (code, _) = Game(root, "-batchmode", "-beastferry-selftest");
    Assert.Contains("RESULT passed=", File.ReadAllText(Path.Combine(root, "BepInEx", "beastferry-selftest.txt")));
  }
}

// The host's part: BepInEx loads Beastferry inside Valheim, the player starts a world, and each typed line is either
// one of the few things a player does (spawn, tame, use, go, destroy, click, key, wait, screen) or a line for the game's console.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using Jotunn.Managers;
using UnityEngine;

namespace Beastferry.Host;

public sealed class Session {
  public Player Player => global::Player.m_localPlayer;
  int shown;

  /// Loads the plug-ins (companions first) and opens the main menu.
  public static void Boot(string root, Type[] companions = null) {
    Engine.Reset();
    Paths.BepInExRootPath = Path.Combine(root, "BepInEx");
    Utils.SetSaveDataPath(Path.Combine(root, "saves"));
    foreach (var companion in companions ?? Type.EmptyTypes) Chainloader.Load(companion);
    Chainloader.Load(typeof(Ellavex.Beastferry.Plugin).Assembly);
    new GameObject("Menu").AddComponent<FejdStartup>();
  }

  /// Boots, then starts a new single-player world where this player is the server.
  public void Start(string root, string profile = "Viking", Type[] companions = null) {
    Boot(root, companions);
    Game.SetProfile(profile, FileHelpers.FileSource.Local);
    ZNet.SetServer(true, false, false, "Beastferry", "", World.GetCreateWorld("Beastferry", FileHelpers.FileSource.Local));
    typeof(FejdStartup).GetMethod("LoadMainScene", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(FejdStartup.instance, null);
    while (!Player) Engine.Step();
    shown = global::Console.instance.m_chatBuffer.Count;
  }

  public string Do(string line) {
    var words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0) return "";
    var rest = string.Join(" ", words.Skip(1));
    string said = words[0] switch {
      "spawn" => Spawn(words[1]).name,
      "tame" => "Tamed: " + string.Join(", ", Near(10).Where(c => !c.IsTamed()).Select(c => { c.SetTamed(true); return c.GetHoverName(); })),
      "use" => Use(rest),
      "go" => Go(rest),
      "destroy" => Destroy(rest),
      "click" => Click(rest),
      "key" => Key(rest),
      "wait" => Wait(float.Parse(rest, System.Globalization.CultureInfo.InvariantCulture)),
      "screen" => Screen(),
      _ => Typed(line)
    };
    Engine.Step();
    return said + Console();
  }

  /// A boat goes on the water in front of the shore, an item into the player's inventory; anything else stands beside the player.
  public GameObject Spawn(string prefab) {
    var source = PrefabManager.Instance.GetPrefab(prefab) ?? throw new ArgumentException("No prefab " + prefab);
    if (source.GetComponent<ItemDrop>()) { Player.GetInventory().AddItem(prefab, 1, 1, 0, 0L, ""); return source; }
    bool boat = source.GetComponent<Ship>();
    int placed = UnityEngine.Object.FindObjectsByType<Character>(FindObjectsSortMode.None).Length;
    var at = boat ? new Vector3(Player.transform.position.x, 30, source.name == "VikingShip" ? 7 : 10) : Player.transform.position + new Vector3(placed % 5 * 2.5f - 5, 0, -3);
    var go = UnityEngine.Object.Instantiate(source, at, Quaternion.identity);
    if (go.GetComponent<Piece>()) go.GetComponent<Piece>().SetCreator(Player.GetPlayerID());
    Engine.Step();
    return go;
  }

  public IEnumerable<Character> Near(float range) => Character.GetAllCharacters().Where(c => c && !c.IsPlayer() && Vector3.Distance(c.transform.position, Player.transform.position) <= range).ToArray();

  Transform Nearest(string name) => UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Where(t => t.name.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0 && t.GetComponentInParent<Interactable>() != null)
    .OrderBy(t => Vector3.Distance(t.position, Player.transform.position)).FirstOrDefault();

  /// Walks the player to a metre and a half from the nearest thing of that name, onto whatever it stands on.
  string Go(string name) {
    var target = Nearest(name); if (!target) return "Nothing called " + name + " here.";
    var away = Player.transform.position - target.position; away.y = 0;
    Player.transform.position = target.position + away.normalized * 1.5f + Vector3.up * .5f;
    return "Went to " + target.name;
  }

  /// Breaks the nearest piece of that name as the game does when its health runs out.
  string Destroy(string name) {
    var wear = UnityEngine.Object.FindObjectsByType<WearNTear>(FindObjectsSortMode.None).Where(w => w.name.StartsWith(name, StringComparison.OrdinalIgnoreCase))
      .OrderBy(w => Vector3.Distance(w.transform.position, Player.transform.position)).FirstOrDefault();
    if (!wear) return "No piece called " + name + " here.";
    wear.ApplyDamage(wear.m_health);
    return "Destroyed " + wear.name;
  }

  /// Turns the player toward the nearest thing of that name and uses what the player then looks at.
  public string Use(string name) {
    var target = Nearest(name);
    if (!target) return "Nothing called " + name + " here.";
    var upright = Player.transform.rotation;
    Player.transform.rotation = Quaternion.LookRotation(target.position - Player.GetEyePoint());
    var hover = Player.GetHoverObject(); Player.transform.rotation = upright;
    var use = hover ? hover.GetComponentInParent<Interactable>() : null;
    if (use == null) return hover ? "Nothing to use there. (" + hover.name + ")" : "Nothing in reach.";
    use.Interact(Player, false, false);
    return "Used " + ((Component)use).name;
  }

  /// Clicks the visible button whose label starts with the given text.
  public string Click(string label) {
    var button = Buttons().FirstOrDefault(b => Label(b).StartsWith(label, StringComparison.OrdinalIgnoreCase));
    if (!button) return "No button " + label + ". Buttons: " + string.Join(" | ", Buttons().Select(Label));
    if (!button.interactable) return Label(button) + " is disabled.";
    button.onClick.Invoke();
    return "Clicked " + Label(button);
  }

  string Key(string name) { Input.Press(Enum.Parse<KeyCode>(name, true)); return "Pressed " + name; }

  string Wait(float seconds) { Engine.Run(seconds); return "Waited " + seconds + " s"; }

  string Typed(string line) { global::Console.instance.TryRunCommand(line); return ""; }

  string Console() {
    var buffer = global::Console.instance ? global::Console.instance.m_chatBuffer : new List<string>();
    var lines = buffer.Skip(shown).Where(l => l.Length > 0).ToArray(); shown = buffer.Count;
    return lines.Length == 0 ? "" : "\n" + string.Join("\n", lines);
  }

  static IEnumerable<GameObject> Windows() => new[] { GUIManager.CustomGUIFront, InventoryGui.IsVisible() ? InventoryGui.instance.gameObject : null }.Where(g => g && g.activeInHierarchy);
  public IEnumerable<UnityEngine.UI.Button> Buttons() => Windows().SelectMany(w => w.GetComponentsInChildren<UnityEngine.UI.Button>());
  static string Label(UnityEngine.UI.Button b) => b.GetComponentInChildren<UnityEngine.UI.Text>()?.text is { Length: > 0 } text ? text : b.GetComponentInChildren<UnityEngine.UI.RawImage>()?.name ?? "";

  /// What the player sees: the open windows' texts and buttons, the open container and the last message in the middle of the screen.
  public string Screen() {
    var lines = new List<string>();
    foreach (var window in Windows())
      foreach (var t in window.GetComponentsInChildren<Transform>()) {
        var button = t.GetComponent<UnityEngine.UI.Button>();
        if (button) lines.Add("[" + Label(button) + "]" + (button.interactable ? "" : " (disabled)"));
        else if (t.GetComponent<TMPro.TMP_Text>() is { } text && text.text.Length > 0) lines.Add(text.text.Replace("\n", " · "));
      }
    if (InventoryGui.IsVisible()) lines.Add("Inventory open: " + InventoryGui.instance.m_containerName.text);
    var center = MessageHud.instance ? MessageHud.instance.m_messageCenterText.text : "";
    if (center.Length > 0) lines.Add("Message: " + center);
    return string.Join("\n", lines);
  }

  /// The companion mods' stand-ins that `-companions NAME[,NAME]` installs beside Beastferry.
  static readonly Dictionary<string, Type> Companions = new(StringComparer.OrdinalIgnoreCase) {
    ["SimpleAccessControl"] = typeof(SimpleAccessControl.SimpleAccessControlPlugin), ["VikingSeafarer"] = typeof(VikingSeafarer.VikingSeafarerPlugin), ["Taming"] = typeof(Ellavex.Taming.TamingPlugin) };

  /// In batch mode the game takes no input: frames run until something quits it (at most ten simulated minutes).
  public static int Main(string[] args) {
    string Arg(string name) => args.SkipWhile(a => a != name).Skip(1).FirstOrDefault();
    var root = Arg("-root") ?? Path.Combine(Path.GetTempPath(), "beastferry-host");
    var names = (Arg("-companions") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    if (names.FirstOrDefault(n => !Companions.ContainsKey(n)) is { } unknown) { System.Console.Error.WriteLine("No companion " + unknown + "; known: " + string.Join(", ", Companions.Keys)); return 1; }
    var companions = names.Select(n => Companions[n]).ToArray();
    if (Application.isBatchMode) {
      Boot(root, companions);
      for (int frame = 0; Engine.ExitCode == null && frame < 30000; frame++) Engine.Step();
      return Engine.ExitCode ?? 1;
    }
    var session = new Session();
    session.Start(root, companions: companions);
    System.Console.WriteLine("World started. Type a console command (bf_status, help, ...) or: spawn <prefab>, tame, use <name>, go <name>, destroy <name>, click <label>, key <key>, wait <seconds>, screen, quit (saves the world).");
    for (string line; (line = System.Console.ReadLine()) != null && line.Trim() != "quit";) {
      try { System.Console.WriteLine(session.Do(line)); } catch (Exception e) { System.Console.WriteLine(e.Message); }
    }
    Application.Quit();
    return 0;
  }
}

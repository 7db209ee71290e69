// Stand-in for Valheim's game start, screens and console (assembly_valheim, global namespace): FejdStartup (the main
// menu), the main scene with a flat shore and the sea, Game (the local player), World, save paths, Localization,
// Terminal and its commands, InventoryGui, MessageHud, menus.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public static class FileHelpers { public enum FileSource { Local, Cloud, Legacy } }

/// <summary>
/// This stub always gives the same fixed string and ignores its argument. The game reports its real
/// build version.
/// </summary>
public static class Version { public static string GetVersionString(bool includeMercurialHash = false) => "stand-in"; }

public static class Utils {
  static string saveDataPath = Path.Combine(Path.GetTempPath(), "valheim-stand-in");
  public static void SetSaveDataPath(string path) => saveDataPath = path;
  /// <summary>
  /// The source is ignored, so local, cloud and legacy saves all share one folder under the
  /// temporary path. The game keeps these storage locations apart.
  /// </summary>
  public static string GetSaveDataPath(FileHelpers.FileSource source) => saveDataPath;
  public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);
  public static string GetPrefabName(string name) { int i = name.IndexOf('('); return (i < 0 ? name : name.Substring(0, i)).Trim(); }
  public static float DistanceXZ(Vector3 a, Vector3 b) => new Vector2(a.x - b.x, a.z - b.z).magnitude;
}

public static class SaveSystem {
  public static string GetCharacterFolderPath(FileHelpers.FileSource source) => Path.Combine(Utils.GetSaveDataPath(source), "characters_local");
}

public class World {
  public string m_name;
  public long m_uid;
  public FileHelpers.FileSource m_fileSource;
  /// <summary>
  /// The seed argument is ignored here and the id is random. The game's World keeps the seed it is
  /// given.
  /// </summary>
  public World(string name, string seed) { m_name = name; m_uid = new System.Random().Next(1, int.MaxValue) * 4096L + new System.Random().Next(4096); }
  /// The world of that name from the save folder, or a new one that is saved there.
  public static World GetCreateWorld(string name, FileHelpers.FileSource source) {
    var world = new World(name, name) { m_fileSource = source }; var file = world.MetaFile;
    if (File.Exists(file)) world.m_uid = long.Parse(File.ReadAllText(file)); else world.SaveMeta();
    return world;
  }
  string MetaFile => Path.Combine(Utils.GetSaveDataPath(m_fileSource), "worlds_local", m_name + ".fwl");
  internal void SaveMeta() { Directory.CreateDirectory(Path.GetDirectoryName(MetaFile)); File.WriteAllText(MetaFile, m_uid.ToString()); }
}

public class Localization {
  static Localization current;
  public static Localization instance => current ??= new Localization();
  string m_language = "English";
  internal readonly Dictionary<string, Dictionary<string, string>> words = new();
  public string GetSelectedLanguage() => m_language;
  /// Replaces each $token by its translation in the selected language, else in English.
  public string Localize(string text) =>
    System.Text.RegularExpressions.Regex.Replace(text ?? "", @"\$(\w+)", m => Word(m_language, m.Groups[1].Value) ?? Word("English", m.Groups[1].Value) ?? m.Value);
  string Word(string language, string key) => words.TryGetValue(language, out var table) && table.TryGetValue(key, out var w) ? w : null;
}

public class FejdStartup : MonoBehaviour {
  public static FejdStartup instance;
  void Awake() { instance = this; Prefabs.Build(); Jotunn.Managers.PrefabManager.Instance.VanillaPrefabsReady(); }
  void OnDestroy() { if (instance == this) instance = null; }
  /// Starts the world chosen with ZNet.SetServer: the network, the scene, the shore and the sea, the screens and the local player.
  void LoadMainScene() {
    var main = new GameObject("_GameMain");
    main.AddComponent<ZoneSystem>(); main.AddComponent<ZNet>(); main.AddComponent<ZNetScene>();
    var terrain = new GameObject("Terrain", typeof(Heightmap)); terrain.transform.SetParent(main.transform);
    foreach (var (name, center, size) in new[] { ("Shore", new Vector3(0, 21, -250), new Vector3(1000, 20, 500)), ("Seabed", new Vector3(0, 15, 250), new Vector3(1000, 20, 500)) }) {
      var part = new GameObject(name) { layer = LayerMask.NameToLayer("terrain") }; part.transform.SetParent(terrain.transform);
      var box = part.AddComponent<BoxCollider>(); box.center = center; box.size = size;
    }
    var camera = new GameObject("Main Camera", typeof(Camera)) { tag = "MainCamera" }; camera.transform.SetParent(main.transform);
    var gui = new GameObject("GUI", typeof(RectTransform), typeof(Canvas)); gui.transform.SetParent(main.transform);
    var root = (RectTransform)gui.transform; root.sizeDelta = new Vector2(1920, 1080);
    var inventory = new GameObject("Inventory", typeof(RectTransform)).AddComponent<InventoryGui>(); inventory.transform.SetParent(root, false);
    var container = new GameObject("Container", typeof(RectTransform), typeof(Image)); container.transform.SetParent(inventory.transform, false);
    inventory.m_container = (RectTransform)container.transform; inventory.m_container.sizeDelta = new Vector2(560, 420);
    container.GetComponent<Image>().sprite = Jotunn.Managers.GUIManager.Instance.GetSprite("woodpanel_inventory");
    inventory.m_containerName = new GameObject("Name", typeof(RectTransform)).AddComponent<TMPro.TextMeshProUGUI>(); inventory.m_containerName.transform.SetParent(container.transform, false);
    var hud = new GameObject("Hud", typeof(RectTransform)).AddComponent<MessageHud>(); hud.transform.SetParent(root, false);
    hud.m_messageCenterText = new GameObject("Center", typeof(RectTransform)).AddComponent<TMPro.TextMeshProUGUI>(); hud.m_messageCenterText.transform.SetParent(hud.transform, false);
    new GameObject("Console", typeof(RectTransform)).AddComponent<Console>().transform.SetParent(root, false);
    new GameObject("Chat", typeof(RectTransform)).AddComponent<Chat>().transform.SetParent(root, false);
    Jotunn.Managers.GUIManager.Instance.SceneLoaded();
    main.AddComponent<Game>();
  }
}

public class Game : MonoBehaviour {
  public static Game instance;
  static string profile = "Viking";
  bool m_requestRespawn = true;
  public static void SetProfile(string filename, FileHelpers.FileSource fileSource) => profile = filename;
  void Awake() => instance = this;
  void OnDestroy() { if (instance == this) instance = null; }
  void Update() { if (m_requestRespawn && ZNetScene.instance) { m_requestRespawn = false; SpawnPlayer(); } }
  void LateUpdate() {
    var p = Player.m_localPlayer; var camera = Camera.main;
    if (p && camera) { camera.transform.position = p.GetEyePoint() - p.transform.forward * 3 + Vector3.up * .5f; camera.transform.LookAt(p.GetEyePoint()); }
  }
  /// The profile's player on the shore, a few metres from the water, facing the sea.
  void SpawnPlayer() {
    var go = Instantiate(ZNetScene.instance.GetPrefab("Player"), new Vector3(0, 31, -4), Quaternion.identity);
    var player = go.GetComponent<Player>(); player.SetIdentity(Math.Abs((long)profile.GetStableHashCode()) + 1, profile);
    Player.m_localPlayer = player;
  }
}

public class Valkyrie : MonoBehaviour {
  public static Valkyrie m_instance;
  public void DropPlayer(bool destroy) { if (destroy) Destroy(gameObject); }
}

public class Menu : MonoBehaviour { static Menu instance; bool visible; public static bool IsVisible() => instance && instance.visible; }
public class TextInput : MonoBehaviour { static TextInput instance; bool visible; public static bool IsVisible() => instance && instance.visible; }

public class Terminal : MonoBehaviour {
  public delegate void ConsoleEvent(ConsoleEventArgs args);
  public class ConsoleEventArgs { public string[] Args; public Terminal Context; }
  public class ConsoleCommand {
    public readonly string Command, Description;
    readonly ConsoleEvent action;
    /// <summary>
    /// The cheat flag is ignored, so every registered command runs. In the game, cheat commands
    /// only run once cheats have been enabled.
    /// </summary>
    public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false) { Command = command; Description = description; this.action = action; commands[command.ToLowerInvariant()] = this; }
    public void RunAction(ConsoleEventArgs args) => action(args);
  }
  public static readonly Dictionary<string, ConsoleCommand> commands = new();
  static bool m_terminalInitialized;
  public readonly List<string> m_chatBuffer = new();
  protected virtual void Awake() => InitTerminal();
  [MethodImpl(MethodImplOptions.NoInlining)]
  public static void InitTerminal() {
    if (m_terminalInitialized) return; m_terminalInitialized = true;
    new ConsoleCommand("help", "Lists the commands.", args => { foreach (var c in commands.Values.OrderBy(c => c.Command)) args.Context.AddString(c.Command + " - " + c.Description); });
  }
  public void AddString(string text) => m_chatBuffer.Add(text);
  /// Runs the command named by the line's first word with the line's words as its arguments.
  public void TryRunCommand(string text) {
    var words = text.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries); if (words.Length == 0) return;
    AddString(text);
    if (commands.TryGetValue(words[0].ToLowerInvariant(), out var command)) command.RunAction(new ConsoleEventArgs { Args = words, Context = this });
    else AddString("Unknown command: " + words[0]);
  }
}

public class Console : Terminal {
  public static Console instance;
  bool visible;
  protected override void Awake() { instance = this; base.Awake(); }
  public static bool IsVisible() => instance && instance.visible;
}

public class Chat : Terminal {
  public static Chat instance;
  bool focus;
  protected override void Awake() { instance = this; base.Awake(); }
  public bool HasFocus() => focus;
}

public class InventoryGui : MonoBehaviour {
  public static InventoryGui instance;
  public RectTransform m_container;
  public TMPro.TMP_Text m_containerName;
  Container m_currentContainer;
  bool m_visible;
  readonly List<GameObject> items = new();
  string shown = "";
  void Awake() => instance = this;
  void Start() { Button("Take all", OnTakeAll); Button("Place stacks", OnStackAll); }
  GameObject Button(string label, UnityEngine.Events.UnityAction click) {
    var button = new GameObject(label, typeof(RectTransform), typeof(Image), typeof(Button)); button.transform.SetParent(m_container, false);
    var text = new GameObject("Text", typeof(RectTransform), typeof(Text)); text.transform.SetParent(button.transform, false); text.GetComponent<Text>().text = label;
    button.GetComponent<Button>().onClick.AddListener(click); return button;
  }
  /// One button per stack, the player's and the open container's: a click moves that stack across.
  void ShowItems() {
    var player = Player.m_localPlayer;
    var stacks = (player ? player.GetInventory().GetAllItems().Select(i => (i, "yours")) : Enumerable.Empty<(ItemDrop.ItemData, string)>())
      .Concat(m_currentContainer ? m_currentContainer.GetInventory().GetAllItems().Select(i => (i, "stored")) : Enumerable.Empty<(ItemDrop.ItemData, string)>()).ToArray();
    var key = string.Join("|", stacks.Select(s => s.Item1.GetHashCode() + ":" + s.Item1.m_stack + s.Item2)); if (key == shown) return; shown = key;
    foreach (var b in items) Destroy(b); items.Clear();
    foreach (var (item, where) in stacks) items.Add(Button(Utils.GetPrefabName(item.m_dropPrefab) + " ×" + item.m_stack + " · " + where, () => OnSelectedItem(item)));
  }
  void OnDestroy() { if (instance == this) instance = null; }
  public static bool IsVisible() => instance && instance.m_visible;
  public void Show(Container container, int activeGroup = 1) {
    m_visible = true;
    if (container && container != m_currentContainer) { CloseContainer(); m_currentContainer = container; container.SetInUse(true); m_containerName.text = Localization.instance.Localize(container.m_name); }
  }
  [MethodImpl(MethodImplOptions.NoInlining)]
  public void Hide() { if (!m_visible) return; m_visible = false; CloseContainer(); }
  void CloseContainer() { if (m_currentContainer) m_currentContainer.SetInUse(false); m_currentContainer = null; if (m_containerName) m_containerName.text = ""; }
  void Update() {
    if (!m_visible) return;
    if (ZInput.GetKeyDown(KeyCode.Escape) || ZInput.GetKeyDown(KeyCode.Tab)) { Hide(); return; }
    if (Player.m_localPlayer) UpdateContainer(Player.m_localPlayer);
    ShowItems();
  }
  /// Keeps the open container while the player stays within reach of it.
  [MethodImpl(MethodImplOptions.NoInlining)]
  void UpdateContainer(Player player) { if (m_currentContainer && Vector3.Distance(player.transform.position, m_currentContainer.transform.position) > 10) CloseContainer(); }
  /// A click on an item moves it between the player's inventory and the open container.
  [MethodImpl(MethodImplOptions.NoInlining)]
  void OnSelectedItem(ItemDrop.ItemData item) {
    var player = Player.m_localPlayer; if (!m_currentContainer || !player) return;
    var (from, to) = player.GetInventory().GetAllItems().Contains(item) ? (player.GetInventory(), m_currentContainer.GetInventory()) : (m_currentContainer.GetInventory(), player.GetInventory());
    from.MoveTo(to, item);
  }
  [MethodImpl(MethodImplOptions.NoInlining)]
  void OnTakeAll() { if (m_currentContainer && Player.m_localPlayer) m_currentContainer.GetComponentInParent<ZNetView>().InvokeRPC("RequestTakeAll", Player.m_localPlayer.GetPlayerID()); }
  [MethodImpl(MethodImplOptions.NoInlining)]
  void OnStackAll() { if (m_currentContainer && Player.m_localPlayer) m_currentContainer.GetComponentInParent<ZNetView>().InvokeRPC("RequestStack", Player.m_localPlayer.GetPlayerID()); }
}

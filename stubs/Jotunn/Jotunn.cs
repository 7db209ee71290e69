// Stand-in for Jotunn, the Valheim modding library: prefab registry and cloning, the mod GUI canvas and buttons,
// configuration synchronisation and translations. Written from Beastferry's calls.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using Jotunn.Entities;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// The setting tags that the configuration manager and Jotunn's synchronisation read: admin-only settings come from the server.
public sealed class ConfigurationManagerAttributes { public bool? IsAdminOnly; }

namespace Jotunn {
  public static class Main { public const string ModGuid = "com.jotunn.jotunn"; }
}

namespace Jotunn.Configs { static class Namespace { } }
namespace Jotunn.Extensions { static class Namespace { } }

namespace Jotunn.Utils {
  public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod, ClientMustHaveMod, ServerMustHaveMod }
  public enum VersionStrictness { None, Major, Minor, Patch }
  [AttributeUsage(AttributeTargets.Class)]
  public sealed class NetworkCompatibilityAttribute : Attribute {
    public CompatibilityLevel EnforceModOnClients; public VersionStrictness EnforceSameVersion;
    public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion) { EnforceModOnClients = enforceModOnClients; EnforceSameVersion = enforceSameVersion; }
  }
}

namespace Jotunn.Entities {
  /// <summary>
  /// fixReference is ignored and the prefab is kept as given, whereas Jotunn, when it is true,
  /// replaces the prefab's placeholder references with the game's own assets.
  /// </summary>
  public class CustomPrefab { public GameObject Prefab { get; } public CustomPrefab(GameObject prefab, bool fixReference) { Prefab = prefab; } }
  public class CustomLocalization {
    public void AddTranslation(ref string language, Dictionary<string, string> translations) {
      var words = Localization.instance.words;
      if (!words.TryGetValue(language, out var table)) words[language] = table = new Dictionary<string, string>();
      foreach (var pair in translations) table[pair.Key] = pair.Value;
    }
  }
}

namespace Jotunn.Managers {
  public class PrefabManager {
    public static PrefabManager Instance { get; } = new();
    public static event Action OnVanillaPrefabsAvailable;
    readonly List<GameObject> custom = new();
    internal IEnumerable<GameObject> Custom => custom.Where(p => p);
    public GameObject GetPrefab(string name) => Prefabs.Find(name);
    /// A copy of a game prefab under a new name; it stays a prefab until registered and instantiated.
    public GameObject CreateClonedPrefab(string name, string baseName) {
      var source = GetPrefab(baseName); if (!source) return null;
      using (Engine.AssetScope()) { var copy = UnityEngine.Object.Instantiate(source); copy.name = name; return copy; }
    }
    public void AddPrefab(CustomPrefab prefab) {
      // A prefab with an already registered name replaces the earlier one here, whereas Jotunn
      // logs a warning and keeps the first.
      custom.RemoveAll(p => !p || p.name == prefab.Prefab.name); custom.Add(prefab.Prefab);
      if (ZNetScene.instance && !ZNetScene.instance.m_prefabs.Contains(prefab.Prefab)) ZNetScene.instance.m_prefabs.Add(prefab.Prefab);
    }
    internal void VanillaPrefabsReady() => OnVanillaPrefabsAvailable?.Invoke();
  }

  public class GUIManager {
    public static GUIManager Instance { get; } = new();
    public static GameObject CustomGUIFront { get; private set; }
    static int blocks;
    /// Only the stand-in reads this back: whether a mod window holds the player's input.
    public static bool InputBlocked => blocks > 0;
    public static void BlockInput(bool block) => blocks = Math.Max(0, blocks + (block ? 1 : -1));
    readonly Dictionary<string, Sprite> sprites = new();
    TMP_FontAsset norse, averia;
    public TMP_FontAsset TMP_Norse => norse ? norse : norse = new TMP_FontAsset { name = "Norse" };
    public TMP_FontAsset TMP_AveriaSansLibre => averia ? averia : averia = new TMP_FontAsset { name = "AveriaSansLibre" };
    public Color ValheimOrange => new(1f, .631f, .235f);
    /// <summary>
    /// Any name gives a blank sprite here, made once and then cached. Jotunn looks the name up
    /// among the game's sprites and gives null for one it does not have.
    /// </summary>
    public Sprite GetSprite(string name) { if (!sprites.TryGetValue(name, out var s) || !s) sprites[name] = s = new Sprite { name = name }; return s; }
    /// A button: a RectTransform with an Image and a Button, and a Text child holding the label.
    public GameObject CreateButton(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width = 0, float height = 0) {
      var button = new GameObject(text, typeof(RectTransform), typeof(Image), typeof(Button));
      var rect = (RectTransform)button.transform; rect.SetParent(parent, false);
      rect.anchorMin = anchorMin; rect.anchorMax = anchorMax; rect.anchoredPosition = position; rect.sizeDelta = new Vector2(width, height);
      button.GetComponent<Image>().sprite = GetSprite("button");
      var label = new GameObject("Text", typeof(RectTransform), typeof(Text)); label.transform.SetParent(rect, false);
      label.GetComponent<Text>().text = text;
      return button;
    }
    internal void SceneLoaded() {
      blocks = 0;
      CustomGUIFront = new GameObject("CustomGUIFront", typeof(RectTransform), typeof(Canvas));
      ((RectTransform)CustomGUIFront.transform).sizeDelta = new Vector2(1920, 1080);
    }
  }

  public class ConfigurationSynchronizationEventArgs : EventArgs {
    public bool InitialSynchronization { get; }
    public HashSet<string> UpdatedPluginGUIDs { get; }
    public ConfigurationSynchronizationEventArgs(bool initial, HashSet<string> updated) { InitialSynchronization = initial; UpdatedPluginGUIDs = updated; }
  }

  public static class SynchronizationManager {
    public static event EventHandler<ConfigurationSynchronizationEventArgs> OnConfigurationSynchronized;
    /// When a world starts, the admin-only settings of each plug-in are the server's: it reports them synchronized.
    internal static void Synchronize() {
      var ids = new HashSet<string>(Chainloader.PluginInfos.Values.Where(p => p.Instance && p.Instance.Config.AdminOnly).Select(p => p.Metadata.GUID));
      if (ids.Count > 0) OnConfigurationSynchronized?.Invoke(null, new ConfigurationSynchronizationEventArgs(true, ids));
    }
  }

  public class LocalizationManager {
    public static LocalizationManager Instance { get; } = new();
    readonly CustomLocalization localization = new();
    public CustomLocalization GetLocalization() => localization;
  }
}

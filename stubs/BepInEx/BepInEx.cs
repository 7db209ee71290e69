// Stand-in for BepInEx, the plug-in loader: plug-in attributes, BaseUnityPlugin, the chainloader that puts plug-in
// classes on a GameObject, paths, configuration files kept on disk, keyboard shortcuts and log sources that print.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx {
  [AttributeUsage(AttributeTargets.Class)]
  public sealed class BepInPlugin : Attribute {
    public string GUID { get; } public string Name { get; } public System.Version Version { get; }
    public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new System.Version(Version); }
  }
  [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
  public sealed class BepInDependency : Attribute {
    [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
    public string DependencyGUID { get; } public DependencyFlags Flags { get; } public string MinimumVersion { get; } = "";
    public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
    public BepInDependency(string DependencyGUID, string MinimumDependencyVersion) : this(DependencyGUID) { MinimumVersion = MinimumDependencyVersion; }
  }

  public class PluginInfo { public BepInPlugin Metadata { get; internal set; } public BaseUnityPlugin Instance { get; internal set; } public string Location { get; internal set; } }

  public static class Paths {
    public static string BepInExRootPath { get; set; } = Path.Combine(Path.GetTempPath(), "BepInEx");
    public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
  }

  public abstract class BaseUnityPlugin : MonoBehaviour {
    protected BaseUnityPlugin() {
      var meta = GetType().GetCustomAttribute<BepInPlugin>();
      Info = new PluginInfo { Metadata = meta, Instance = this, Location = GetType().Assembly.Location };
      // This log source prints straight to the process console and is registered nowhere, whereas
      // BepInEx sends log sources through its listeners to the console, the disk log and Unity's
      // log.
      Logger = new ManualLogSource(meta.Name);
      // Here the file is written as soon as the plug-in is constructed, so a fresh root gets a
      // config file before any Bind, whereas BepInEx passes false and writes it only later.
      Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true);
    }
    public PluginInfo Info { get; }
    public ConfigFile Config { get; }
    protected ManualLogSource Logger { get; }
  }
}

namespace BepInEx.Bootstrap {
  public static class Chainloader {
    public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();
    static GameObject manager;
    /// Puts each plug-in class of the assembly on the loader's GameObject, where Unity wakes it.
    public static void Load(Assembly assembly) { foreach (var type in assembly.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<BepInPlugin>() != null)) Load(type); }
    /// <summary>
    /// There is no dependency or version check and no ordering here: BepInDependency is never read,
    /// so plug-ins start in the order Load is called. The BepInEx chainloader sorts plug-ins by
    /// their dependencies and skips one whose hard dependency is missing.
    /// </summary>
    public static BaseUnityPlugin Load(Type type) {
      var meta = type.GetCustomAttribute<BepInPlugin>();
      if (!manager) { manager = new GameObject("BepInEx_Manager"); PluginInfos.Clear(); }
      var info = new PluginInfo { Metadata = meta, Location = type.Assembly.Location }; PluginInfos[meta.GUID] = info;
      System.Console.WriteLine("[Info   :   BepInEx] Loading [" + meta.Name + " " + meta.Version + "]");
      info.Instance = (BaseUnityPlugin)manager.AddComponent(type);
      return info.Instance;
    }
  }
}

namespace BepInEx.Logging {
  public class ManualLogSource {
    public string SourceName { get; }
    public ManualLogSource(string sourceName) { SourceName = sourceName; }
    void Log(string level, object data) => System.Console.WriteLine("[" + level.PadRight(7) + ":" + SourceName.PadLeft(10) + "] " + data);
    public void LogInfo(object data) => Log("Info", data);
    public void LogWarning(object data) => Log("Warning", data);
    public void LogError(object data) => Log("Error", data);
  }
}

namespace BepInEx.Configuration {
  public abstract class AcceptableValueBase { internal abstract object Clamp(object value); }
  public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable {
    public T MinValue { get; } public T MaxValue { get; }
    public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
    internal override object Clamp(object value) => MaxValue.CompareTo(value) < 0 ? MaxValue : MinValue.CompareTo(value) > 0 ? MinValue : value;
  }
  public class ConfigDescription {
    public string Description { get; } public AcceptableValueBase AcceptableValues { get; } public object[] Tags { get; }
    public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags) { Description = description; AcceptableValues = acceptableValues; Tags = tags ?? Array.Empty<object>(); }
  }
  public sealed class ConfigDefinition { public string Section { get; } public string Key { get; } public ConfigDefinition(string section, string key) { Section = section; Key = key; } }
  public abstract class ConfigEntryBase {
    public ConfigFile ConfigFile { get; internal set; }
    public ConfigDefinition Definition { get; internal set; }
    public ConfigDescription Description { get; internal set; }
    public abstract object BoxedValue { get; set; }
    internal abstract Type SettingType { get; }
    internal object DefaultValue;
  }
  public sealed class ConfigEntry<T> : ConfigEntryBase {
    T value;
    public T Value {
      get => value;
      set {
        var clamped = Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
        if (Equals(this.value, clamped)) return;
        this.value = clamped; ConfigFile.Changed(this);
      }
    }
    public override object BoxedValue { get => Value; set => Value = (T)value; }
    internal override Type SettingType => typeof(T);
  }
  public sealed class SettingChangedEventArgs : EventArgs { public ConfigEntryBase ChangedSetting { get; } public SettingChangedEventArgs(ConfigEntryBase changed) { ChangedSetting = changed; } }

  /// Settings kept in a text file: "[Section]" lines, then "Key = value" lines; text values escape backslash, newline and tab.
  public class ConfigFile {
    readonly List<ConfigEntryBase> entries = new();
    Dictionary<(string, string), string> stored = new();
    public string ConfigFilePath { get; }
    public bool SaveOnConfigSet { get; set; } = true;
    public event EventHandler<SettingChangedEventArgs> SettingChanged;
    internal bool AdminOnly => entries.Any(e => e.Description.Tags.OfType<ConfigurationManagerAttributes>().Any(t => t.IsAdminOnly == true));
    public ConfigFile(string configPath, bool saveOnInit) { ConfigFilePath = configPath; Read(); if (saveOnInit) Save(); }
    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) {
      // Only an entry of the same type is reused. Binding the same section and key with another
      // type adds a second entry here, where BepInEx returns the stored entry and the cast to the
      // new type fails.
      var existing = entries.OfType<ConfigEntry<T>>().FirstOrDefault(e => e.Definition.Section == section && e.Definition.Key == key);
      if (existing != null) return existing;
      var entry = new ConfigEntry<T> { ConfigFile = this, Definition = new ConfigDefinition(section, key), Description = configDescription ?? new ConfigDescription(""), DefaultValue = defaultValue };
      entries.Add(entry);
      bool quiet = SaveOnConfigSet; SaveOnConfigSet = false; entry.BoxedValue = defaultValue;
      if (stored.TryGetValue((section, key), out var text)) try { entry.BoxedValue = Parse(text, typeof(T)); } catch (FormatException) { }
      SaveOnConfigSet = quiet; if (SaveOnConfigSet) Save();
      return entry;
    }
    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => Bind(section, key, defaultValue, new ConfigDescription(description));
    internal void Changed(ConfigEntryBase entry) { if (SaveOnConfigSet) Save(); SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry)); }
    public void Reload() {
      Read(); bool save = SaveOnConfigSet; SaveOnConfigSet = false;
      try { foreach (var e in entries) if (stored.TryGetValue((e.Definition.Section, e.Definition.Key), out var text)) try { e.BoxedValue = Parse(text, e.SettingType); } catch (FormatException) { } }
      finally { SaveOnConfigSet = save; }
    }
    public void Save() {
      Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
      foreach (var e in entries) stored[(e.Definition.Section, e.Definition.Key)] = Format(e.BoxedValue);
      var text = new StringBuilder();
      foreach (var section in stored.Keys.Select(k => k.Item1).Distinct().OrderBy(s => s)) {
        text.Append('[').Append(section).AppendLine("]").AppendLine();
        foreach (var pair in stored.Where(p => p.Key.Item1 == section)) {
          var entry = entries.FirstOrDefault(e => e.Definition.Section == section && e.Definition.Key == pair.Key.Item2);
          // Above each key, only its description and default are written here; BepInEx also writes
          // the setting type and the acceptable values.
          if (entry != null) text.Append("## ").AppendLine(entry.Description.Description).Append("# Default value: ").AppendLine(Format(entry.DefaultValue));
          text.Append(pair.Key.Item2).Append(" = ").AppendLine(pair.Value).AppendLine();
        }
      }
      File.WriteAllText(ConfigFilePath, text.ToString());
    }
    void Read() {
      stored = new Dictionary<(string, string), string>(); if (!File.Exists(ConfigFilePath)) return;
      string section = "";
      foreach (var raw in File.ReadAllLines(ConfigFilePath)) {
        var line = raw.Trim(); if (line.Length == 0 || line.StartsWith("#")) continue;
        if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
        int eq = line.IndexOf('='); if (eq > 0) stored[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
      }
    }
    static string Format(object value) => value switch {
      string s => s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t"),
      float f => f.ToString(CultureInfo.InvariantCulture), bool b => b ? "true" : "false", KeyboardShortcut k => k.ToString(), _ => Convert.ToString(value, CultureInfo.InvariantCulture)
    };
    static object Parse(string text, Type type) {
      if (type == typeof(string)) {
        var s = new StringBuilder();
        for (int i = 0; i < text.Length; i++) { if (text[i] != '\\' || i + 1 == text.Length) { s.Append(text[i]); continue; } char c = text[++i]; s.Append(c == 'n' ? '\n' : c == 'r' ? '\r' : c == 't' ? '\t' : c); }
        return s.ToString();
      }
      if (type == typeof(float)) return float.Parse(text, CultureInfo.InvariantCulture);
      if (type == typeof(bool)) return bool.Parse(text);
      return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
    }
  }

  public struct KeyboardShortcut {
    public KeyCode MainKey { get; }
    public IEnumerable<KeyCode> Modifiers { get; }
    public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers) { MainKey = mainKey; Modifiers = modifiers; }
    /// <summary>
    /// This only checks that the listed modifiers are held; BepInEx also requires that no other
    /// modifier key is down.
    /// </summary>
    public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && (Modifiers ?? Array.Empty<KeyCode>()).All(Input.GetKey);
    public override string ToString() => string.Join(" + ", new[] { MainKey }.Concat(Modifiers ?? Array.Empty<KeyCode>()));
  }
}

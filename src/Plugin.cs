/*
 * Acts as the mod's entry point. Awake binds admin-only settings under "Server", using an embedded
 * JSON resource as the profile default. It then loads profiles, hooks local setting changes and
 * Jotunn configuration sync, registers the helper modules and applies Harmony patches.
 * LoadProfiles turns the JSON into the static Profiles, or null when anything fails. Each frame,
 * Update notices a replaced ZNet or ZNetScene, ends the old session's transport and panel, then
 * ticks network, food and transport, plus the panel on non-dedicated peers.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace Ellavex.Beastferry {
  /// <summary>
  /// Jotunn is a hard dependency, while the three Ellavex ids are soft, so the plugin loads without
  /// them. NetworkCompatibility makes every peer carry the mod, with versions matching down to the
  /// patch level.
  /// </summary>
  [BepInPlugin(Id, "Beastferry", BuildVersion)][BepInDependency(Jotunn.Main.ModGuid, "2.30.2")]
  [BepInDependency("Ellavex.Taming", BepInDependency.DependencyFlags.SoftDependency)]
  [BepInDependency("Ellavex.VikingSeafarer", BepInDependency.DependencyFlags.SoftDependency)]
  [BepInDependency("ellavex.simpleaccesscontrol", BepInDependency.DependencyFlags.SoftDependency)]
  [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
  public sealed class Plugin : BaseUnityPlugin {
    public const string Id = "Ellavex.Beastferry"; public const string BuildVersion = "0.1.12";
    /// <summary>
    /// Exposed so the static LoadProfiles can log through Instance.
    /// </summary>
    internal new ManualLogSource Logger => base.Logger;
    /// <summary>
    /// Assigned first in Awake; the error path in LoadProfiles dereferences it.
    /// </summary>
    internal static Plugin Instance = null!;
    internal static ConfigEntry<string> ProfileJson = null!;
    internal static ConfigEntry<float> BoardRange = null!, ShoreRange = null!, MaxSpeed = null!, MaxAngular = null!, MaxSlope = null!, RescueRange = null!, RescueInterval = null!;
    internal static ConfigEntry<bool> RequireAnchor = null!, OwnerOnly = null!, Manger = null!, AutoFeed = null!;
    /// <summary>
    /// These read LocalPreferences.Current through delegates, not server entries, so they follow
    /// whatever preferences Update last selected by local player ID.
    /// </summary>
    internal static ClientSetting<float> UIscale = new(() => LocalPreferences.Current.scale);
    internal static ClientSetting<bool> ShowCages = new(() => LocalPreferences.Current.showCages);
    internal static ClientSetting<bool> TransparencyLocal = new(() => LocalPreferences.Current.fade);
    internal static ClientSetting<KeyboardShortcut> PanelKey = new(() => new((KeyCode)LocalPreferences.Current.panelKey));
    /// <summary>
    /// Profiles stays null until a load succeeds and returns to null after any failed load. Ending
    /// is true only while Transport.End runs during a session change or destruction.
    /// </summary>
    internal static Profiles? Profiles = null; internal static bool Ready, Ending;
    /// <summary>
    /// world and scene hold the last seen instances for change detection. synchronizedWorld holds
    /// the ZNet instance that was current when sync arrived.
    /// </summary>
    HarmonyLib.Harmony? harmony; ZNet? world; ZNetScene? scene; ZNet? synchronizedWorld;
    void Awake() {
      Instance = this; Ending = false;
      // LoadProfiles reads this same resource again as the shipped baseline.
      using var stream = typeof(Plugin).Assembly.GetManifestResourceStream("Beastferry.profiles.json")!;
      using var reader = new System.IO.StreamReader(stream); string defaults = reader.ReadToEnd();
      ProfileJson = Rule("Profiles JSON", defaults, "Boat and creature profiles; import the complete profiles JSON here. / Profils complets des bateaux et créatures.");
      BoardRange = Number("Boarding range from hull", 20, 2, 50.0f, "Assisted boarding distance in metres. / Portée d'embarquement assisté.");
      ShoreRange = Number("Landing search range from hull", 30, 3, 60.0f, "Automatic land search radius. / Rayon de recherche de terre ferme.");
      MaxSpeed = Number("Maximum horizontal speed", 0.8f, 0.1f, 3.0f, "Waves may move vertically. / Les vagues peuvent déplacer le bateau verticalement.");
      MaxAngular = Number("Maximum angular speed", 0.35f, 0.05f, 1.0f, "Maximum angular speed in radians/second. / Rotation maximale en radians/seconde.");
      MaxSlope = Number("Maximum shore slope", 35, 5, 55.0f, "Maximum landing slope in degrees. / Pente maximale de débarquement.");
      RequireAnchor = Rule("Require VikingSeafarer anchor", true, "Require the effective anchor when VikingSeafarer anchoring is enabled. / Exiger l'ancre effective si l'ancrage VikingSeafarer est actif.");
      OwnerOnly = Rule("Fallback boat owner only", false, "Without SimpleAccessControl, native wards apply; optionally restrict manipulation to boat creator. / Sans SimpleAccessControl, respecter les protections ; option propriétaire seul.");
      RescueRange = Number("Shipwreck follow range", 40, 5, 150, "Nearest living player after confirmed ship destruction. / Joueur vivant le plus proche après naufrage confirmé.");
      RescueInterval = Number("Shipwreck retry seconds", 5, 1, 30, "Retry while no valid rescue target exists. / Nouvelle recherche si aucune cible de secours n'existe.");
      Manger = Rule("Enable manger", true, "Dedicated real food container. / Conteneur réel réservé à la nourriture.");
      AutoFeed = Rule("Automatic manger feeding", false, "Disabled by default; one authority consumes one unit for hungry passengers. / Désactivé par défaut ; une autorité consomme une unité par passager affamé.");
      // One Save writes the bound defaults, and later assignments are not saved automatically.
      // Profiles are loaded once before the change handler is attached.
      Config.SaveOnConfigSet = false; Config.Save(); LoadProfiles(); Config.SettingChanged += SettingsChanged;
      SynchronizationManager.OnConfigurationSynchronized += Synchronized; Integrations.Initialize(); Text.Register();
      // Food.Register is deferred until the vanilla prefabs exist.
      PrefabManager.OnVanillaPrefabsAvailable += Food.Register; harmony = new HarmonyLib.Harmony(Id); harmony.PatchAll(typeof(Plugin).Assembly); Integrations.Patch(harmony); SelfTest.Register(); WorldTest.Register(); ReconnectTest.Register();
      Logger.LogInfo($"Beastferry {BuildVersion}; assembly={typeof(Plugin).Assembly.GetName().Version}; MVID={typeof(Plugin).Assembly.ManifestModule.ModuleVersionId}; game={Version.GetVersionString(false)}");
    }
    /// <summary>
    /// Rule binds without a range, while Number adds an AcceptableValueRange, so BepInEx clamps the
    /// value. For example, a boarding range of 80 becomes 50.
    /// </summary>
    ConfigEntry<T> Rule<T>(string key,T value,string description){return Config.Bind("Server",key,value,new ConfigDescription(description,null,new ConfigurationManagerAttributes{IsAdminOnly=true}));}
    ConfigEntry<float> Number(string key,float value,float min,float max,string description){return Config.Bind("Server",key,value,new ConfigDescription(description,new AcceptableValueRange<float>(min,max),new ConfigurationManagerAttributes{IsAdminOnly=true}));}
    internal static void LoadProfiles(){
      try{
        string text=ProfileJson.Value;
        // Length counts UTF-16 characters, so 65,537 characters are rejected even if they would be
        // fewer bytes.
        if(text.Length>65536)throw new System.ArgumentException("Profile payload exceeds 64K");
        using var stream=new System.IO.MemoryStream(System.Text.Encoding.UTF8.GetBytes(text));
        var serializer=new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(Profiles));
        var loaded=(Profiles)serializer.ReadObject(stream);loaded.Validate();
        // The first Validate checks the input as given. The upgrades then rewrite it, using the
        // embedded defaults as the creature baseline, and the second Validate checks the result.
        TransportRules.UpgradeLegacyBerths(loaded);
        using var shippedStream=typeof(Plugin).Assembly.GetManifestResourceStream("Beastferry.profiles.json")!;
        TransportRules.UpgradeShippedCreatures(loaded,(Profiles)serializer.ReadObject(shippedStream));
        // Profiles is assigned only after every step passes, so a half-upgraded object is never
        // published.
        loaded.Validate();Profiles=loaded;
      }catch(System.Exception exception){Profiles=null;Instance.Logger.LogError("Invalid profiles; new boarding disabled, existing passengers preserved: "+exception.Message);}
    }
    void SettingsChanged(object sender, SettingChangedEventArgs args) { LoadProfiles(); }
    /// <summary>
    /// Reacts only when this plugin's GUID was updated. It records the ZNet instance so
    /// RefreshSession can tell whether the sync belongs to the current connection.
    /// </summary>
    void Synchronized(object? sender, ConfigurationSynchronizationEventArgs args) { if (args.UpdatedPluginGUIDs.Contains(Id)) { LoadProfiles(); synchronizedWorld = ZNet.instance; Ready = true; Logger.LogInfo("Transport configuration synchronized for current connection"); } }
    internal void RefreshSession() {
      // A new ZNet counts as a new session. A new ZNetScene alone only triggers teardown.
      bool newSession = !ReferenceEquals(ZNet.instance, world);
      if (newSession || !ReferenceEquals(ZNetScene.instance, scene)) {
        if (world is not null) { Ending = true; Transport.End(); PassengerPanel.Close(); }
        // Ready is recomputed only for a new ZNet: it is true when the sync already arrived for
        // this exact instance. A scene-only change leaves Ready as it was.
        if (newSession) Ready = ZNet.instance && ReferenceEquals(synchronizedWorld, ZNet.instance);
        world = ZNet.instance; scene = ZNetScene.instance; Ending = false;
      }
    }
    /// <summary>
    /// The server becomes Ready without waiting for a sync. Nothing ticks until both a world and a
    /// scene exist.
    /// </summary>
    void Update() { RefreshSession(); if (!world || !ZNetScene.instance) return; if (world.IsServer()) Ready = true; if (!world.IsDedicated() && Player.m_localPlayer) LocalPreferences.Select(Player.m_localPlayer.GetPlayerID()); Network.Tick(); Food.Tick(); Transport.Tick(); if (!world.IsDedicated()) PassengerPanel.Tick(); }
    /// <summary>
    /// Mirrors Awake by ending transport, closing the panel, removing patches and detaching all
    /// three handlers.
    /// </summary>
    void OnDestroy() { Ending = true; Transport.End(); PassengerPanel.Close(); harmony?.UnpatchAll(Id); Config.SettingChanged -= SettingsChanged; SynchronizationManager.OnConfigurationSynchronized -= Synchronized; PrefabManager.OnVanillaPrefabsAvailable -= Food.Register; }
  }
}

/*
 * Runs a two-launch, batch-mode reconnect check against a throwaway local world. The save run
 * builds the world and puts a tamed animal on each of two ships, each with a stocked trough. It
 * also adds a duplicate and an orphan trough, writes a JSON snapshot of the identities, blanks the
 * link keys of the second ("legacy") entry and quits. The load run reads that snapshot, reopens
 * the same world and asserts that the boats, animals and troughs, under their new object ids, link
 * back up and follow their ships. Register sets the shared static fields before starting Guarded,
 * which drives Run and writes the PASS/FAIL report. A Harmony postfix on ZNetView.Awake reapplies
 * the test dock during the load run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace Ellavex.Beastferry;

/// <summary>Native disposable-world reconnect QA.</summary>
internal static class ReconnectTest
{
/// <summary>
/// Incremented before the pass/fail test in Check, so the reported count includes the assertion
/// that failed.
/// </summary>
static int checks;
/// <summary>
/// Report lines in order; they are written to disk only after Run ends, whether it passed or not.
/// </summary>
static readonly List<string> lines = new();
/// <summary>
/// profile is the parent of the BepInEx root, state is the snapshot JSON path and phase is "save"
/// or "load"; all stay empty unless Register gets past its guards.
/// </summary>
static string profile = "", state = "", phase = "";

/// <summary>
/// Round-tripped through DataContractJsonSerializer between the two runs; world holds the uid that
/// the load run must get back, and orphan holds the link key of the floating trough.
/// </summary>
[Serializable]
sealed class Snapshot
{
public long world;
public string name = "";
public string orphan = "";
public Entry[] entries = Array.Empty<Entry>();
}

/// <summary>
/// One boarded ship. boat and trough are persistent link keys, the old* fields are the object ids
/// before the reload, and sex, coat, level and scale are the traits compared after the reload.
/// </summary>
[Serializable]
sealed class Entry
{
public string boat = "";
public string trough = "";
public string oldBoat = "";
public string oldAnimal = "";
public string oldTrough = "";
public string species = "";
/// <summary>
/// Stored as x, y, z because the legacy boat has no link key after saving and is found again by
/// distance to this point.
/// </summary>
public float[] origin = Array.Empty<float>();
public int sex;
public int coat;
public int level;
public float[] scale = Array.Empty<float>();
public bool legacy;
}

/// <summary>
/// Does nothing unless the game runs in batch mode with a phase flag; both flags at once is an
/// error.
/// </summary>
internal static void Register()
{
var args = Environment.GetCommandLineArgs();
bool save = args.Contains("-beastferry-reconnect-save");
bool load = args.Contains("-beastferry-reconnect-load");
if (!Application.isBatchMode || (!save && !load)) return;
if (save && load) throw new InvalidOperationException("One reconnect phase only");
profile = Directory.GetParent(Paths.BepInExRootPath).FullName;
int dir = Array.IndexOf(args, "-savedir");
// The marker file must exist and -savedir must resolve exactly to <profile>/isolated-saves once
// trailing slashes are trimmed; for example "…/isolated-saves/" passes, while another folder or
// different casing throws.
if (dir < 0 || dir + 1 >= args.Length || !File.Exists(Path.Combine(profile, ".beastferry-test")) ||
Path.GetFullPath(args[dir + 1]).TrimEnd('\\', '/') != Path.Combine(profile, "isolated-saves"))
 throw new InvalidOperationException("Reconnect probe requires disposable saves");
Utils.SetSaveDataPath(args[dir + 1]);
state = Path.Combine(profile, "reconnect-snapshot.json");
phase = save ? "save" : "load";
// The coroutine runs on the plugin's MonoBehaviour, so it lives as long as the plugin object.
Plugin.Instance.StartCoroutine(Guarded());
}

/// <summary>
/// Throwing on failure stops Run at the first failed assertion; Guarded catches the exception and
/// logs it.
/// </summary>
static void Check(bool ok, string why)
{
 checks++;
 lines.Add((ok ? "PASS " : "FAIL ") + why);
 if (!ok) throw new InvalidOperationException(why);
}

/// <summary>
/// MoveNext is stepped by hand because C# does not allow yield return inside a try that has a
/// catch, so only the step and Current are guarded.
/// </summary>
static IEnumerator Guarded()
{
 var sequence = Run();
 bool passed = false;
 while (true)
 {
  object current;
  // passed becomes true only when Run reaches its end without throwing.
  try { if (!sequence.MoveNext()) { passed = true; break; } current = sequence.Current; }
  catch (Exception error)
  {
   lines.Add("EXCEPTION " + error);
   break;
  }
  yield return current;
 }
 lines.Add("BUILD version=" + Plugin.BuildVersion + " MVID=" +
  typeof(Plugin).Assembly.ManifestModule.ModuleVersionId);
 lines.Add("RESULT passed=" + passed + " assertions=" + checks +
  " phase=" + phase + " nativeDiskReload=true multiplayerTested=false");
 // The file name carries the phase, so the save and load runs keep separate reports.
 File.WriteAllLines(Path.Combine(Paths.BepInExRootPath, "beastferry-reconnect-" + phase + ".txt"), lines);
 // Exit code 0 on success and 2 on any exception, including a failed Check.
 Application.Quit(passed ? 0 : 2);
}

static IEnumerator Run()
{
 // Allows up to 90 real seconds for the start menu and the Bjorn prefab to exist.
 float until = Time.realtimeSinceStartup + 90;
 while (!FejdStartup.instance || !PrefabManager.Instance.GetPrefab("Bjorn")) { if (Time.realtimeSinceStartup > until) throw new TimeoutException("Reconnect menu startup"); yield return null; }
 yield return new WaitForSecondsRealtime(3);
 Snapshot data;
 World world;
 if (phase == "save")
 {
  // A fresh random name each save run, so the world never already exists on disk.
  data = new Snapshot { name = "BeastferryReconnect_" + Guid.NewGuid().ToString("N") };
  world = new World(data.name, "BeastferryReconnectQA") { m_fileSource = FileHelpers.FileSource.Local };
  data.world = world.m_uid;
 }
 else
 {
  using (FileStream read = File.OpenRead(state))
   data = (Snapshot)new DataContractJsonSerializer(typeof(Snapshot)).ReadObject(read);
  Check(data.entries != null && data.entries.Length == 2, "Complete two-boat snapshot restored");
  // The name must have the test prefix and no path separators before it is used to open a world.
  Check(data.name.StartsWith("BeastferryReconnect_", StringComparison.Ordinal) && data.name.IndexOfAny(new[] { '\\', '/' }) < 0, "Snapshot selects only its disposable world");
  world = World.GetCreateWorld(data.name, FileHelpers.FileSource.Local);
  Check(world.m_uid == data.world, "Exact previously saved native world identity loaded");
 }
 // Host a local server on the chosen world, then enter the game through FejdStartup's non-public
 // LoadMainScene, called by reflection.
 Game.SetProfile(data.name, FileHelpers.FileSource.Local);
 ZNet.m_onlineBackend = OnlineBackendType.Steamworks;
 ZNet.SetServer(true, false, false, data.name, "", world);
 ZNet.ResetServerHost();
 AccessTools.Method(typeof(FejdStartup), "LoadMainScene").Invoke(FejdStartup.instance, Array.Empty<object>());
 until = Time.realtimeSinceStartup + 150;
 // Up to 150 seconds for the scene and the local player.
 while (!ZNetScene.instance || !Player.m_localPlayer) { if (Time.realtimeSinceStartup > until) throw new TimeoutException("Reconnect world startup"); yield return null; }
 Player actor = Player.m_localPlayer;
 // Skips the arrival intro, turns on god mode and clears any pending respawn so the player stays
 // where it is placed.
 if (Valkyrie.m_instance) Valkyrie.m_instance.DropPlayer(true);
 actor.SetIntro(false);
 AccessTools.Method(typeof(Player), "SetGodMode").Invoke(actor, new object[] { true });
 AccessTools.Field(typeof(Game), "m_requestRespawn").SetValue(Game.instance, false);
 Check(!Chainloader.PluginInfos.ContainsKey("Ellavex.VikingSeafarer"), "Real Taming integration runs without VikingSeafarer installed");
 // With RequireAnchor on, the check at 166 confirms that a missing VikingSeafarer still needs no
 // anchor; AutoFeed is off so the trough keeps exactly three food units.
 Plugin.RequireAnchor.Value = true;
 Plugin.AutoFeed.Value = false;
 LocalPreferences.Select(actor.GetPlayerID()); LocalPreferences.Current.fade = false;

 if (phase == "save")
 {
  // A 35×1×35 floor just under the ship height of 120; the ZDO marker lets RestoreDock find it
  // again after the reload.
  var dock = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("wood_floor"), new Vector3(10, 119, 0), Quaternion.identity);
  dock.transform.localScale = new Vector3(35, 1, 35);
  dock.GetComponent<ZNetView>().GetZDO().Set("bf_reconnect_dock", true);
  dock.AddComponent<DisposableDock>();
  var entries = new List<Entry>();
  int i = 0;
  foreach (string prefab in new[] { "VikingShip_Ashlands", "VikingShip" })
  {
  // i++ places VikingShip_Ashlands at x=0 and VikingShip at x=20.
  Vector3 origin = new(i++ * 20, 120, 0);
  // Stands the player 7 back and 1 up, and syncs the reference position so this area stays loaded.
  actor.transform.position = origin + new Vector3(0, 1, -7);
  actor.GetComponent<Rigidbody>().position = actor.transform.position;
  ZNet.instance.SetReferencePosition(actor.transform.position);
  actor.GetComponent<ZSyncTransform>().SyncNow();
  Ship ship = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), origin, Quaternion.identity).GetComponent<Ship>();
  // Kinematic with no gravity so the ship stays at its origin during the checks.
  ship.GetComponent<Rigidbody>().isKinematic = true;
  ship.GetComponent<Rigidbody>().useGravity = false;
  string species = prefab == "VikingShip_Ashlands" ? "Asksvin" : "Moose";
  Character animal = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(species), origin + new Vector3(0, 1, -10), Quaternion.identity).GetComponent<Character>();
  animal.SetTamed(true);
  Native.SetFollow(animal, null);
  var animalZdo = animal.GetComponent<ZNetView>().GetZDO();
  // These traits are set to known values so the load run can compare them after the reload.
  animalZdo.Set("zf_sex_v1", 1);
  if (species == "Asksvin") animalZdo.Set("zf_asksvin_coat_v1", 2);
  animalZdo.Set(ZDOVars.s_tamedName, "Reconnect QA " + species);
  animal.SetLevel(2);
  animalZdo.Set(ZDOVars.s_haveSaddleHash, true);
  AccessTools.Method(typeof(Tameable), "SetSaddle").Invoke(animal.GetComponent<Tameable>(), new object[] { true });
  yield return new WaitForSecondsRealtime(2);
  Check(Integrations.Stationary(ship) == "", prefab + " missing VikingSeafarer does not require an anchor");
  Check(Transport.Board(ship, animal, actor) == "boarded", prefab + " native " + species + " boards without VikingSeafarer");
  yield return new WaitForSecondsRealtime(2);
  Container stock = Food.Manger(ship);
  stock.GetInventory().AddItem("DeerMeat", 3, 1, 0, 0, "", false, false);
  yield return new WaitForSecondsRealtime(1);
  var shipZdo = ship.GetComponent<ZNetView>().GetZDO();
  var stockZdo = stock.GetComponent<ZNetView>().GetZDO();
  Vector3 scale = animal.transform.localScale;
  // legacy = entries.Count == 1 marks only the second ship (VikingShip with Moose).
  entries.Add(new Entry { boat = shipZdo.GetString(PersistentLinks.BoatKey, ""), trough = stockZdo.GetString(PersistentLinks.TroughKey, ""), oldBoat = shipZdo.m_uid.ToString(), oldAnimal = animalZdo.m_uid.ToString(), oldTrough = stockZdo.m_uid.ToString(), origin = new[] { origin.x, origin.y, origin.z }, legacy = entries.Count == 1, species = species, sex = animalZdo.GetInt("zf_sex_v1", 0), coat = animalZdo.GetInt("zf_asksvin_coat_v1", 0), level = animal.GetLevel(), scale = new[] { scale.x, scale.y, scale.z } });
  Check(animalZdo.GetString(PersistentLinks.AnimalBoat, "") == shipZdo.GetString(PersistentLinks.BoatKey, ""), prefab + " persistent boat identity prepared");
  Check(stock.GetInventory().CountItems("$item_deer_meat") == 3, prefab + " three actual food units prepared");
  }
  data.entries = entries.ToArray();
  // Adds a second trough tied to the legacy boat through Food.Association, as a duplicate owner.
  var orphanOwner = Native.Boat(PersistentLinks.Boat(data.entries[1].boat).m_uid);
  var duplicateOwner = UnityEngine.Object.Instantiate(Jotunn.Managers.PrefabManager.Instance.GetPrefab(Food.Prefab), orphanOwner.transform.TransformPoint(Food.Position(orphanOwner)), orphanOwner.transform.rotation);
  duplicateOwner.GetComponent<ZNetView>().GetZDO().Set(Food.Association, orphanOwner.GetComponent<ZNetView>().GetZDO().m_uid);
  // A trough at y=130 with its own link key and three carrots; the load run expects it to come
  // down below y=120.
  var orphan = UnityEngine.Object.Instantiate(Jotunn.Managers.PrefabManager.Instance.GetPrefab(Food.Prefab), new Vector3(35, 130, 0), Quaternion.identity);
  data.orphan = Guid.NewGuid().ToString("N");
  orphan.GetComponent<ZNetView>().GetZDO().Set(PersistentLinks.TroughKey, data.orphan);
  orphan.GetComponent<Container>().GetInventory().AddItem("Carrot", 3, 1, 0, 0, "", false, false);
  using (FileStream write = File.Create(state)) new DataContractJsonSerializer(typeof(Snapshot)).WriteObject(write, data);
  Check(File.ReadAllText(state).Contains("oldAnimal"), "Snapshot includes identities and both boat records");
  // Set just before the legacy links are blanked.
  Plugin.Ending = true;
  foreach (Entry entry in data.entries.Where(e => e.legacy))
  {
  // The legacy animal is the single linked ZDO whose passenger record points at this boat's uid.
  ZDO boat = PersistentLinks.Boat(entry.boat), box = PersistentLinks.Trough(entry.trough), animal = PersistentLinks.All().Single(z => State.Read(z)?.Boat == boat.m_uid);
  boat.Set(PersistentLinks.BoatKey, ""); boat.Set(PersistentLinks.BoatTrough, "");
  // Blanking every link string on the boat, animal and trough makes the load run recover this pair
  // without keys.
  animal.Set(PersistentLinks.AnimalBoat, ""); box.Set(PersistentLinks.TroughKey, ""); box.Set(PersistentLinks.TroughBoat, "");
  }
  Check(File.Exists(state), "Probe snapshot saved; normal Application.Quit saves the native world to disk");
 }
 else
 {
  // Above the dock, between the two ship origins.
  actor.transform.position = new Vector3(10, 121, -7);
  actor.GetComponent<Rigidbody>().position = actor.transform.position;
  ZNet.instance.SetReferencePosition(actor.transform.position);
  actor.GetComponent<ZSyncTransform>().SyncNow();
  until = Time.realtimeSinceStartup + 40;
  // Waits up to 40 seconds until both boats exist as linked ZDOs and as Ship components, freezing
  // each ship as soon as it appears.
  while (PersistentLinks.All().Count(PersistentLinks.IsBoat) < 2 || UnityEngine.Object.FindObjectsByType<Ship>(FindObjectsSortMode.None).Length < 2)
  {
   foreach (Ship boat in UnityEngine.Object.FindObjectsByType<Ship>(FindObjectsSortMode.None))
   {
    boat.GetComponent<Rigidbody>().isKinematic = true; boat.GetComponent<Rigidbody>().useGravity = false;
   }
   if (Time.realtimeSinceStartup > until) throw new TimeoutException("Saved boats load");
   yield return null;
  }
  foreach (Entry entry in data.entries)
  {
  // The legacy boat is found by being within 3 units of its saved origin; the other is found by
  // its key.
  ZDO boat = entry.legacy ? PersistentLinks.All().Single(z => PersistentLinks.IsBoat(z) && Vector3.Distance(z.GetPosition(), State.Vec(entry.origin)) < 3) : PersistentLinks.Boat(entry.boat);
  // A matching id would mean the ids were not renumbered, so the check needs them to differ.
  Check(boat != null && boat.m_uid.ToString() != entry.oldBoat, "Native disk load renumbered " + entry.oldBoat + " => " + boat?.m_uid);
  Ship ship = Native.Boat(boat.m_uid);
  ship.GetComponent<Rigidbody>().isKinematic = true; ship.GetComponent<Rigidbody>().useGravity = false;
  // The rebuilt seat index must hold exactly one occupant for this boat.
  var seats = State.Occupants(boat); Check(seats.Count == 1, "Canonical seat index rebuilt after native renumbering (legacy=" + entry.legacy + ")");
  ZDO animalZdo = ZDOMan.instance.GetZDO(seats.Values.Single()); Character animal = Native.Animal(animalZdo.m_uid);
  PassengerRecord record = State.Read(animalZdo);
  Check(animalZdo.m_uid.ToString() != entry.oldAnimal && record.Boat == boat.m_uid && animalZdo.GetString(PersistentLinks.AnimalBoat, "") == boat.GetString(PersistentLinks.BoatKey, ""), "Saved " + entry.species + " automatically reconnects to its original boat");
  yield return new WaitForSecondsRealtime(2);
  Check(Utils.GetPrefabName(animal.gameObject) == entry.species && animalZdo.GetInt("zf_sex_v1", 0) == entry.sex && animalZdo.GetInt("zf_asksvin_coat_v1", 0) == entry.coat && animal.GetLevel() == entry.level && animalZdo.GetString(ZDOVars.s_tamedName) == "Reconnect QA " + entry.species && animalZdo.GetBool(ZDOVars.s_haveSaddleHash), entry.species + " native identity, name, saddle, stars and Taming traits survive actual disk reload");
  // The scale must match the saved value within 1e-5.
  Check(Vector3.Distance(animal.transform.localScale, State.Vec(entry.scale)) < 0.00001f, entry.species + " original biological size restored without stacking sex scale");
  Container box = Food.Manger(ship);
  Check(box && box.GetInventory().CountItems("$item_deer_meat") == 3, "Original trough and three food units restored");
  // Four troughs are expected: the two ship troughs, the duplicate and the orphan.
  Check(PersistentLinks.All().Count(z => z.GetPrefab() == Food.Prefab.GetStableHashCode()) == 4, "No new trough beyond the four saved containers");
  // Lifts the ship 0.5, shifts it 0.2 along z and tilts it, then after one second requires the
  // animal and trough to be within 0.03 of their boat-relative spots.
  Vector3 priorShip = ship.transform.position; ship.transform.position += new Vector3(0, 0.5f, 0.2f);
  ship.transform.rotation = Quaternion.Euler(5, 0, 4);
  yield return new WaitForSecondsRealtime(1);
  Check(Vector3.Distance(animal.transform.position + animal.transform.up * Native.GroundOffset(animal), ship.transform.TransformPoint(record.Position)) < 0.03f &&
   Vector3.Distance(box.transform.position, ship.transform.TransformPoint(Food.Position(ship))) < 0.03f,
   entry.species + " and stocked trough resume boat following after actual reconnect");
  // Put back so the next entry starts from a level ship.
  ship.transform.position = priorShip;
  ship.transform.rotation = Quaternion.identity;
  }
  // Recounts after 12 seconds to catch troughs created later.
  yield return new WaitForSecondsRealtime(12);
  Check(PersistentLinks.All().Count(z => z.GetPrefab() == Food.Prefab.GetStableHashCode()) == 4, "No delayed duplicate creation after twelve seconds");
  MangerFollower[] followers = UnityEngine.Object.FindObjectsByType<MangerFollower>(FindObjectsSortMode.None);
  MangerFollower[] orphans = followers.Where(t => t.GetComponent<ZNetView>().GetZDO().GetZDOID(Food.Association) == ZDOID.None).ToArray();
  // Expects exactly two followers with no association, the legacy duplicate and the orphan, both
  // below the height they were placed at.
  Check(orphans.Length == 2 && orphans.All(t => t.transform.position.y < 120), "Saved legacy duplicate and airborne orphan settle onto support without manual destruction");
  // Single throws if the orphan's key matches no follower or more than one.
  MangerFollower recovered = followers.Single(t => t.GetComponent<ZNetView>().GetZDO().GetString(PersistentLinks.TroughKey, "") == data.orphan);
  Check(recovered.GetComponent<Container>().GetInventory().CountItems("$item_carrot") == 3, "Recovered orphan retains its three real carrots");
 }
}

/// <summary>Restores the disposable test dock's size and marker component after a reload.</summary>
internal static void RestoreDock(ZNetView view)
{
// Acts only in the load run and only on objects with the dock marker, reapplying the same scale
// and component the save run added.
if (phase != "load" || !view.IsValid() || !view.GetZDO().GetBool("bf_reconnect_dock", false)) return;
view.transform.localScale = new(35, 1, 35); view.gameObject.AddComponent<DisposableDock>();
}
}

/// <summary>
/// Fires after every ZNetView.Awake; RestoreDock filters out everything except the marked dock.
/// </summary>
[HarmonyPatch(typeof(ZNetView), "Awake")]
static class ReconnectDock
{
[HarmonyPostfix]
static void Postfix(ZNetView __instance) => ReconnectTest.RestoreDock(__instance);
}

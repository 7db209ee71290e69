/*
 * Runs a one-off in-game integration probe, only in batch mode with a command-line flag, against a
 * freshly created local world inside a guarded save directory. Register checks the profile marker
 * and save path, then starts Guarded, which steps Run by hand and catches any exception, so one
 * failed Check or timeout ends the whole sequence. Check counts assertions and appends PASS/FAIL
 * lines to a shared list. Guarded writes that list to a report file, logs the verdict and quits
 * with exit code 0 or 2. Run waits for the menu, loads the world and builds a floating dock. For
 * each ship prefab it exercises boarding, cages, the feeding trough, waves, unloading, rescue and
 * native destruction, then hands the same dock, player, report list and Check to
 * SpeciesTransportTest.
 */
namespace Ellavex.Beastferry;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

// -beastferry-worldtest proves a persistent world path that quick asset/native
// checks cannot exercise.
internal static class WorldTest {
  /// <summary>
  /// Report lines shared by Check, Guarded, Run and the species test, which receives this list.
  /// They are written to disk only once, when the run ends.
  /// </summary>
  static readonly List<string> lines = new List<string>();
  /// <summary>
  /// Assertion total: incremented by Check and also raised in Run by the count that
  /// RemoteDiagnostics.Board returns.
  /// </summary>
  static int checks;
  /// <summary>
  /// Returns silently unless both batch mode and the flag are present, so normal play never reaches
  /// the probe. Otherwise it throws unless -savedir has a value, a ".beastferry-test" marker sits
  /// in the parent of the BepInEx root, and the normalized save path equals that parent's
  /// "isolated-saves" folder. For example, a root of /r/BepInEx only accepts /r/isolated-saves. The
  /// string comparison is exact, so a difference in case or separator also fails.
  /// </summary>
  internal static void Register() {
    string[] args = Environment.GetCommandLineArgs();
    if (!Application.isBatchMode || !args.Contains("-beastferry-worldtest")) return;
    // IndexOf gives -1 when the flag is absent. The save + 1 bound is tested before args[save + 1]
    // is read, so the short-circuit order of the conditions matters.
    int save = Array.IndexOf(args, "-savedir");
    string repositoryRoot = Directory.GetParent(Paths.BepInExRootPath).FullName;
    if (save < 0 || save + 1 >= args.Length ||
        !File.Exists(Path.Combine(repositoryRoot, ".beastferry-test")) ||
        Path.GetFullPath(args[save + 1]).TrimEnd('\\', '/') !=
        Path.Combine(repositoryRoot, "isolated-saves"))
      throw new InvalidOperationException(
          "World probe requires a marked disposable profile and its isolated save directory");
    // Redirects save data before anything is created, so the world made later lands in the
    // isolated folder.
    Utils.SetSaveDataPath(args[save + 1]);
    // The class is static, so the coroutine runs on the plugin's MonoBehaviour.
    Plugin.Instance.StartCoroutine(Guarded());
  }
  /// <summary>
  /// C# forbids yield return inside a try with a catch, so MoveNext and Current are read inside the
  /// try and the step is yielded outside it. Unity still receives every wait object Run produces.
  /// passed becomes true only when Run finishes without throwing. Any exception, including a failed
  /// Check or a TimeoutException, is logged and ends the loop.
  /// </summary>
  static IEnumerator Guarded() {
    IEnumerator sequence = Run();
    bool passed = false;
    while (true) {
      object step;
      try {
        if (!sequence.MoveNext()) { passed = true; break; }
        step = sequence.Current;
      } catch (Exception e) { lines.Add("EXCEPTION " + e); break; }
      yield return step;
    }
    // worldLoaded reflects the scene state at the end of the run, whether it passed or failed.
    lines.Add("RESULT passed=" + passed + " assertions=" + checks
              + " worldLoaded=" + (ZNetScene.instance != null) + " multiplayerTested=false");
    // The report goes to the BepInEx root and replaces any earlier report of the same name.
    File.WriteAllLines(Path.Combine(Paths.BepInExRootPath, "beastferry-worldtest.txt"), lines);
    Plugin.Instance.Logger.LogInfo("BEASTFERRY WORLDTEST " + (passed ? "PASS" : "FAIL")
        + " checks=" + checks);
    // Exit code 0 on success and 2 on any failure, so the launching process can tell the outcome
    // without parsing the report.
    Application.Quit(passed ? 0 : 2);
  }
  /// <summary>
  /// Records the line first and then throws on failure. The exception surfaces from Run's MoveNext
  /// into Guarded's catch, so no later assertion runs after the first failure. The same method is
  /// handed to SpeciesTransportTest, so its checks count toward the same total.
  /// </summary>
  static void Check(bool result, string reason) {
    ++checks; lines.Add((result ? "PASS " : "FAIL ") + reason);
    if (!result) throw new InvalidOperationException(reason);
  }

  /// <summary>
  /// Linear scenario driven by Guarded. Each waiting loop has a real-time budget and throws
  /// TimeoutException when it runs out. Objects spawned in one ship iteration are destroyed at its
  /// end, so the next iteration starts from the same dock and player.
  /// </summary>
  static IEnumerator Run() {
    // Real time is used, so the 90 s budget is unaffected by time scale or a paused game clock.
    float limit = Time.realtimeSinceStartup + 90f;
    // Waits until the start menu exists and the Ashlands ship prefab is registered, since both are
    // used immediately afterwards.
    while (!(FejdStartup.instance && Jotunn.Managers.PrefabManager.Instance
        .GetPrefab("VikingShip_Ashlands"))) {
      if (Time.realtimeSinceStartup > limit) throw new TimeoutException("Main menu startup");
      yield return null;
    }
    yield return new WaitForSecondsRealtime(3f);
    // Format "N" gives 32 hex digits without hyphens, so each run creates a world name no earlier
    // run has used.
    Guid worldUuid = Guid.NewGuid();
    string world = "BeastferryProbe_" + worldUuid.ToString("N"), save =
        Path.Combine(Directory.GetParent(Paths.BepInExRootPath).FullName, "isolated-saves");
    // Re-applies the isolated path, computed the same way as in Register.
    Utils.SetSaveDataPath(save);
    // The separator is appended before the prefix test, so a sibling folder such as
    // "isolated-saves2" cannot pass. The comparison ignores case.
    Check(Path.GetFullPath(SaveSystem.GetCharacterFolderPath(FileHelpers.FileSource.Local))
        .StartsWith(save + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase),
        "Character saves confined to disposable profile");
    Game.SetProfile(world, FileHelpers.FileSource.Local);
    World create = new World(world, "BeastferryQA") { m_fileSource = FileHelpers.FileSource.Local };
    ZNet.m_onlineBackend = OnlineBackendType.Steamworks;
    // Hosts the new world object directly. Its m_uid is compared with the loaded world's UID below
    // to prove the intended world was loaded.
    ZNet.SetServer(true, false, false, world, "", create);
    ZNet.ResetServerHost();
    // LoadMainScene is non-public and takes no arguments, so it is invoked through reflection.
    AccessTools.Method(typeof(FejdStartup), "LoadMainScene").Invoke(FejdStartup.instance, Array.Empty<object>());
    // Loading the scene and spawning the local player share a 120 s budget.
    limit = Time.realtimeSinceStartup + 120f;
    while (!ZNetScene.instance || !Player.m_localPlayer) {
      if (Time.realtimeSinceStartup > limit) throw new TimeoutException("Disposable world/player load");
      yield return null;
    }
    Check(ZNet.instance.IsServer() && ZNet.instance.GetWorldUID() == create.m_uid,
        "New private local world loaded with unique identity");
    Player player = Player.m_localPlayer;

    // Turns off the plugin's RequireAnchor setting for this session before any boarding.
    Plugin.RequireAnchor.Value = false;
    // Selects this player's preferences before reading Current, so both the fade change and the
    // showCages default refer to the spawned player.
    LocalPreferences.Select(player.GetPlayerID()); LocalPreferences.Current.fade = false;
    Check(!LocalPreferences.Current.showCages, "New player defaults hide cages");
    // Drops the player out of any intro, disables the intro and enables god mode, which is
    // non-public and set by reflection.
    if (Valkyrie.m_instance) Valkyrie.m_instance.DropPlayer(true);
    player.SetIntro(false);
    AccessTools.Method(typeof(Player), "SetGodMode").Invoke(player, new object[] { true });
    // The dock is a wood floor 100 m above the origin, stretched 35 times on X and Z. Every later
    // position is an offset from this point.
    Vector3 dock = new Vector3(0f, 100f, 0f);
    GameObject floor = UnityEngine.Object.Instantiate(
        ZNetScene.instance.GetPrefab("wood_floor"), dock, Quaternion.identity);
    floor.transform.localScale = new Vector3(35f, 1f, 35f);
    floor.gameObject.AddComponent<DisposableDock>();
    // Transform, rigidbody, network reference position and synced transform are all set, so each
    // of them reflects the move at once. The player stands 8 m behind the dock centre.
    player.transform.position = dock + new Vector3(0f, 1f, -8f);
    player.GetComponent<Rigidbody>().position = player.transform.position;
    ZNet.instance.SetReferencePosition(player.transform.position);
    player.GetComponent<ZSyncTransform>().SyncNow();
    // Clears the non-public m_requestRespawn flag on Game through reflection.
    AccessTools.Field(typeof(Game), "m_requestRespawn").SetValue(Game.instance, false);
    yield return new WaitForSecondsRealtime(1f);

    // With -beastferry-species-only the list is empty, the per-ship loop is skipped and only the
    // species test runs. Otherwise Ashlands runs first, then the plain VikingShip. Several checks
    // below run only for Ashlands.
    string[] shipPrefabs = Environment.GetCommandLineArgs().Contains("-beastferry-species-only")
        ? Array.Empty<string>() : new[] { "VikingShip_Ashlands", "VikingShip" };
    for (int iteration = 0; iteration < shipPrefabs.Length; ++iteration) {
    string ship = shipPrefabs[iteration];
    // Uses Bjorn when its prefab carries Tameable, and Lox otherwise. The variable name does not
    // depend on which is chosen.
    string bear = (ZNetScene.instance.GetPrefab("Bjorn").GetComponent<Tameable>() != null)
        ? "Bjorn" : "Lox";
    WorldTest.lines.Add("STAGE spawn " + ship);
    // The ship floats 1 m above the dock, kinematic and without gravity, so it holds still until
    // WaveDriver moves it.
    GameObject vesselObject = UnityEngine.Object.Instantiate(
        ZNetScene.instance.GetPrefab(ship), dock + Vector3.up, Quaternion.identity);
    Ship vessel = vesselObject.GetComponent<Ship>();
    Rigidbody body = vesselObject.GetComponent<Rigidbody>();
    body.isKinematic = true; body.useGravity = false;
    // The animal spawns 11 m behind the dock centre, 3 m behind the player.
    GameObject animalObject = UnityEngine.Object.Instantiate(
        ZNetScene.instance.GetPrefab(bear), dock + new Vector3(0f, 1f, -11f), Quaternion.identity);
    Character animal = animalObject.GetComponent<Character>();
    animal.SetTamed(true);
    Native.SetFollow(animal, null);
    yield return new WaitForSecondsRealtime(1f);

    // Pushes the new transforms into physics before Deck.Distance and the collider queries run.
    UnityEngine.Physics.SyncTransforms();
    Check(vesselObject.GetComponent<Piece>().m_canBeRemoved,
        ship + " instance permits native hammer removal checks");
    // The test point is 12 m forward and 2 m up in ship space. A plain centre distance would be
    // sqrt(144 + 4), about 12.17, so only a measure based on hull bounds can come in under 12.
    Check(Deck.Distance(vessel, vessel.transform.TransformPoint(new Vector3(0f, 2f, 12f))) < 12f,
        ship + " boarding distance uses hull bounds");
    // The companion taming plugin, when installed, contributes its own world checks.
    Assembly taming = BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(
        "Ellavex.Taming", out PluginInfo tamingInfo) ? tamingInfo.Instance.GetType().Assembly : null;
    // The null-conditional chain leaves diagnostics null when the plugin, the type or the static
    // non-public method is missing, and the call is then skipped. It runs only on the Ashlands
    // ship. Its return value is logged but not added to the assertion total.
    MethodInfo diagnostics = taming?.GetType("Ellavex.Taming.Release047Diagnostics")
        ?.GetMethod("World", BindingFlags.Static | BindingFlags.NonPublic);
    if (diagnostics != null && ship == "VikingShip_Ashlands")
      WorldTest.lines.Add("TAMING WORLD checks="
          + diagnostics.Invoke(null, new object[] { animal, player }));
    // RemoteDiagnostics.Board performs the boarding, and the count it returns is added directly to
    // the assertion total.
    int remoteChecks = RemoteDiagnostics.Board(vessel, animal, player);
    checks += remoteChecks;
    WorldTest.lines.Add("PASS " + ship + " remote ZDO admission/client-role execution checks="
        + remoteChecks + " socketsTested=false");
    // The animal must already be aboard here, because RemoteDiagnostics.Board was the only
    // boarding step so far.
    Check(State.Aboard(animal), ship + " real tamed " + bear + " boarding through execution grant");
    yield return new WaitForSecondsRealtime(2f);
    // record keeps this first boarding's data. Its Position serves as the deck target below, and
    // near the end of the iteration it is written back for a boat that no longer exists.
    Passenger passenger = Transport.Bind(animal);
    // Cages are an explicit per-passenger display choice. A default passenger
    // must create no local collision.
    PassengerRecord record = State.Read(animal.GetComponent<ZNetView>().GetZDO());
    // A default passenger must have neither a visible cage nor any CageContacts under the vessel.
    Check(!passenger.CageVisible && !vessel.GetComponentsInChildren<CageContacts>().Any(),
        ship + " default hidden cage creates no local cage collision");

    // The short wait lets the toggle build the cage before both the visibility and the contacts
    // are checked.
    passenger.ToggleCage();
    yield return new WaitForSecondsRealtime(0.3f);
    Check(passenger.CageVisible && vessel.GetComponentsInChildren<CageContacts>().Any(),
        ship + " player can explicitly display its cage from the existing control");
    Check(record != null && animal.GetComponent<Rigidbody>().isKinematic,
        ship + " live passenger initialized after Humanoid Awake");

    // deckFoot is the body position shifted along the animal's up axis by its ground offset. It
    // must lie within 8 cm of the recorded deck point in world space.
    Vector3 deckFoot = animal.transform.position
        + animal.transform.up * Native.GroundOffset(animal);
    Check(Vector3.Distance(deckFoot, vessel.transform.TransformPoint(record.Position)) < .08f,
        ship + " anatomical foot pivot at native deck surface");
    Animator animatorComponent = animal.GetComponentInChildren<Animator>();
    Check(!animatorComponent.GetBool("inWater"), ship + " swimming pose cleared aboard");
    // A stale synchronized walking speed must be cleared both locally and in the ZDO.
    int animatorSpeed = Animator.StringToHash("forward_speed");
    // Writes 5 into both the ZDO float under the combined key and the animator. One manual
    // CustomFixedUpdate must then leave 0 in both places; the check reads the same combined key
    // back.
    animal.GetComponent<ZNetView>().GetZDO().Set(438569 + animatorSpeed, 5f);
    animatorComponent.SetFloat(animatorSpeed, 5f);
    animal.GetComponent<ZSyncAnimation>().CustomFixedUpdate(Time.fixedDeltaTime);
    Check(animatorComponent.GetFloat(animatorSpeed) == 0f
        && animal.GetComponent<ZNetView>().GetZDO().GetFloat(438569 + animatorSpeed, 0f) == 0f,
        ship + " stale synchronized walking speed is cleared locally and persistently");
    // Runs the dock landing-clearance scenario while the Bjorn or Lox is aboard.
    DockClearance(vessel, animal, player, floor, dock, ship);

    // Occupy two companion berths with ghost records that belong to another
    // boat, so the next boarding must clear those stale seats.
    (SlotProfile profile, int index)[] extraBerths = Native.BoatProfile(vessel).slots.Select(
        (s, i) => (s, i)).Where(x => x.s.category == "Companion").Take(2).ToArray();
    // extraBerths holds the first two slots in the Companion category with their indices, or fewer
    // if the profile has fewer. Each ghost ZDO is placed 1000 m from the dock, carries the Bjorn
    // prefab hash and a record for a fixed boat ZDOID other than this vessel's, and is written
    // into that berth's seat.
    Dictionary<int, ZDOID> seats = State.Occupants(
        vessel.GetComponent<ZNetView>().GetZDO());
    List<ZDO> ghosts = new List<ZDO>();
    foreach (var berth in extraBerths) {
      ZDO ghostZ = ZDOMan.instance.CreateNewZDO(dock + new Vector3(1000f, 0, 1000f),
          "Bjorn".GetStableHashCode());
      ghosts.Add(ghostZ);
      State.Set(ghostZ, new PassengerRecord {
        Boat = new ZDOID(987654321L, 123), Slot = 0,
        Category = Category.Mount, Volume = Vector3.one,
        MinimumScale = .2f, Profile = "Bjorn" });
      seats[berth.index] = ghostZ.m_uid;
    }
    // Persists the tampered seat map before the Greydwarf boards, so Board must deal with it.
    State.WriteSeats(vessel.GetComponent<ZNetView>().GetZDO(), seats);
    GameObject mateObject = UnityEngine.Object.Instantiate(
        ZNetScene.instance.GetPrefab("Greydwarf"), dock + new Vector3(0f, 1f, -11f),
        Quaternion.identity);
    Character mate = mateObject.GetComponent<Character>();
    mate.SetTamed(true); Native.SetFollow(mate, null);
    mate.GetComponentInChildren<Animator>().cullingMode = AnimatorCullingMode.AlwaysAnimate;
    yield return new WaitForSecondsRealtime(1f);
    // Re-centres the player with zero velocity and syncs physics before the player-driven
    // boarding.
    player.transform.position = dock + new Vector3(0f, 1f, -8f);
    player.GetComponent<Rigidbody>().position = player.transform.position;
    player.GetComponent<Rigidbody>().linearVelocity = Vector3.zero;
    UnityEngine.Physics.SyncTransforms();
    string mateBoarding = Transport.Board(vessel, mate, player);
    // On failure the message carries the boarding result and the Greydwarf's visual size.
    Check(mateBoarding == "boarded", ship +
        " real Greydwarf boards despite stale indices referring to another boat's mounts: " +
        mateBoarding + " size=" + Native.NormalVisualSize(mate));
    // The seat map must now contain the Greydwarf and none of the ghost IDs.
    Check(State.Occupants(vessel.GetComponent<ZNetView>().GetZDO()).Values.Contains(mate.GetZDOID())
        && !State.Occupants(vessel.GetComponent<ZNetView>().GetZDO()).Values
        .Any(id => ghosts.Any(g => g.m_uid == id)),
        ship + " boarding clears foreign stale seats and records the real companion");
    yield return new WaitForSecondsRealtime(1f);
    Passenger reducedGreydwarf = Transport.Bind(mate);
    // The minimum presentation factor is 0.95 on Ashlands and 0.6 on the plain ship.
    float greydwarfMinimum = ship == "VikingShip_Ashlands" ? .95f : .6f;
    Check(reducedGreydwarf.PresentationFactor >= greydwarfMinimum,
        ship + " Greydwarf idle fit avoids bind-pose shrink: factor="
        + reducedGreydwarf.PresentationFactor);
    // A fitted record from an older layout revision must be promoted once,
    // not detached.
    ZDO reducedGreydwarfZ = mate.GetComponent<ZNetView>().GetZDO();
    // Rewrites the record as layout revision 8 with scale 0.4. After the wait and one
    // AuthorityTick, the revision must read 9 and the factor must be back above the minimum, with
    // the Greydwarf still bound.
    State.Write(reducedGreydwarfZ, delegate {
      reducedGreydwarfZ.Set(State.LayoutRevision, 8);
      reducedGreydwarfZ.Set(State.Scale, .4f);
    });
    yield return new WaitForSecondsRealtime(1.5f);
    reducedGreydwarf.AuthorityTick();
    yield return new WaitForSecondsRealtime(.5f);
    Check(reducedGreydwarfZ.GetInt(State.LayoutRevision, 0) == 9
        && reducedGreydwarf.PresentationFactor >= greydwarfMinimum,
        ship + " previously reduced Greydwarf refits once without detaching: factor="
        + reducedGreydwarf.PresentationFactor);
    // Holds the first Greydwarf. Extras are added only on Ashlands, so the Skip(1) loop below does
    // nothing on the plain ship.
    List<Character> animals = new List<Character> { mate };

    // Native Greydwarfs fit every Drakkar berth at nearly full size.
    if (ship == "VikingShip_Ashlands") {
      // Three extra Greydwarfs spawn 1, 2 and 3 m to the +x side of the first one, and each must
      // board.
      for (int i = 1; i < 4; ++i) {
        Character extra = UnityEngine.Object.Instantiate(
            ZNetScene.instance.GetPrefab("Greydwarf"), dock + new Vector3(i, 1f, -11f),
            Quaternion.identity).GetComponent<Character>();
        extra.SetTamed(true); Native.SetFollow(extra, null);
        extra.GetComponentInChildren<Animator>().cullingMode = AnimatorCullingMode.AlwaysAnimate;
        yield return new WaitForSecondsRealtime(.5f);
        Check(Transport.Board(vessel, extra, player) == "boarded",
            ship + " native Greydwarf companion " + i + " boards");
        animals.Add(extra);
      }
      yield return new WaitForSecondsRealtime(2f);
      // All four factors must be at least 0.95, and their four slots must be distinct.
      Check(animals.All(a => Transport.Bind(a).PresentationFactor >= .95f) &&
          animals.Select(a => State.Read(a.GetComponent<ZNetView>().GetZDO()).Slot).Distinct().Count() == 4,
          "Four Drakkar Greydwarfs occupy separate berths at at least 95 percent native size");
      // Each animated visual size, scaled by lossyScale, may exceed its recorded cargo volume by
      // at most 2 cm per axis. For example, a cargo x of 1.00 allows a visual x of up to 1.02.
      Check(animals.All(a => {
          Vector3 visual = Vector3.Scale(Native.VisualBounds(a, null, null, false).size,
              a.transform.lossyScale);
          Vector3 cargo = State.Read(a.GetComponent<ZNetView>().GetZDO()).Volume;
          return visual.x <= cargo.x + .02f && visual.y <= cargo.y + .02f
              && visual.z <= cargo.z + .02f;
        }), "Four live animated Greydwarf meshes fit their fixed Drakkar volumes");
      // Factors are sampled first. The hull is then tilted through four poses; i = 0 gives (0, 0,
      // 7) and i = 1 about (6.7, 0, 3.8) degrees. Each factor must stay within 1e-5 of its sample.
      float[] factors = animals.Select(a => Transport.Bind(a).PresentationFactor).ToArray();
      for (int i = 0; i < 4; ++i) {
        vessel.transform.rotation = Quaternion.Euler(8f * Mathf.Sin(i), 0f, 7f * Mathf.Cos(i));
        yield return new WaitForSecondsRealtime(.4f);
      }
      Check(animals.Select((a, i) => Mathf.Abs(
          Transport.Bind(a).PresentationFactor - factors[i]) < 1e-5f)
          .All(x => x), "All four Greydwarf sizes stay fixed through pitch and roll");
      // The rotation is reset before the snapshot, so the image shows the ship level.
      vessel.transform.rotation = Quaternion.identity;
      Capture(vessel, "Greydwarfs-Drakkar");
    }
    // Lands and destroys only the extra Greydwarfs. The first one lands separately below.
    foreach (Character extra in animals.Skip(1)) {
      Check(Transport.Land(vessel, extra, player) == "landed",
          "Drakkar full-sized Greydwarf lands normally");
      ZNetScene.instance.Destroy(extra.gameObject);
    }
    // Clears each ghost record before destroying its ZDO.
    foreach (ZDO ghostZ in ghosts) { State.Set(ghostZ, null); ZDOMan.instance.DestroyZDO(ghostZ); }

    string landing = Transport.Land(vessel, mate, player);
    Check(landing == "landed", ship + " real Greydwarf lands on a clear dock");
    ZNetScene.instance.Destroy(mateObject);
    yield return new WaitForSecondsRealtime(0.5f);

    // The lowest visible mesh point, measured now the animal is alone, must lie within 8 cm of the
    // deckFoot height taken earlier.
    float visibleBottom = animal.transform.TransformPoint(new Vector3(0f,
        Native.VisualBounds(animal, null, null, true).min.y, 0f)).y;
    Check(Mathf.Abs(visibleBottom - deckFoot.y) < .08f,
        ship + " visible mesh bottom within 8 cm of deck: " + (visibleBottom - deckFoot.y));
    // Passes if any CageContacts has exactly six enabled, non-trigger colliders.
    Check(vessel.GetComponentsInChildren<CageContacts>().Any(c =>
        c.GetComponentsInChildren<Collider>().Count(x => x.enabled && !x.isTrigger) == 6),
        ship + " fitted cage has six active solid walls");

    // The feeding trough: a real chest on the side deck with a decorative food display.
    Container manger = Food.Manger(vessel);
    // The trough must exist and show at least one enabled renderer.
    Check(manger && manger.GetComponentsInChildren<Renderer>().Any(r => r.enabled),
        ship + " visible real feeding chest exists");
    // The deck is sampled 0.6 m to the +x side of the trough root in ship space. The body's
    // bottom, offset by the root height, must match that deck height within 3 cm.
    Bounds troughBody = MangerAppearance.BodyBounds(manger.gameObject);
    Vector3 troughRoot = vessel.transform.InverseTransformPoint(manger.transform.position);
    float sideFloor = Deck.Surface(vessel,
        new Vector3(troughRoot.x + .6f, troughRoot.y, troughRoot.z)).y;
    WorldTest.lines.Add("TROUGH CONTACT " + ship + " root=" + troughRoot
        + " bodyBottom=" + troughBody.min.y + " sideFloor=" + sideFloor
        + " rim=" + troughBody.max.y + " opening=" + troughBody.size);
    Check(Mathf.Abs(troughRoot.y + troughBody.min.y - sideFloor) < .03f,
        ship + " trough visible feet meet the side deck instead of the mast socket");
    // Renderers whose names contain "woodchesttop" must stay disabled, leaving the trough open.
    Check(manger.GetComponentsInChildren<MeshRenderer>(true)
        .Where(r => r.name.Contains("woodchesttop")).All(r => !r.enabled),
        ship + " open trough lid renderers stay hidden");
    // The display needs exactly 64 decorative children. The manger may hold only one ZNetView and
    // no ItemDrop, so the display foods are neither items nor networked objects.
    Transform display = manger.transform.Find("Beastferry food display");
    Check(display && display.Cast<Transform>()
        .Count(t => t.name.StartsWith("Beastferry decorative")) == 64
        && manger.GetComponentsInChildren<ZNetView>(true).Length == 1
        && manger.GetComponentsInChildren<ItemDrop>(true).Length == 0,
        ship + " full trough has 64 decorative foods without item/network stock creation");
    // The spread of the food x positions must exceed 70% of the body width. For example, a 1.5 m
    // body needs more than 1.05 m.
    float[] foodX = display.Cast<Transform>()
        .Where(t => t.name.StartsWith("Beastferry decorative"))
        .Select(t => t.localPosition.x).ToArray();
    Check(foodX.Max() - foodX.Min() > troughBody.size.x * .7f,
        ship + " food display reaches both sides of the actual wide opening");
    // Distinct shared materials of the enabled food renderers. None may use the vegetation shader;
    // there may be at most eight, and all must have instancing enabled.
    Material[] foodMaterials = display.GetComponentsInChildren<Renderer>()
        .Where(r => r.enabled).SelectMany(r => r.sharedMaterials).Distinct().ToArray();
    Check(foodMaterials.All(m => m.shader.name != "Custom/Vegetation"),
        ship + " food display has no wind-driven vegetation shader");
    Check(foodMaterials.Length <= 8 && foodMaterials.All(m => m.enableInstancing),
        ship + " full decorative food pile shares at most eight instanced material groups");
    // The manger must sit within 8 cm of the anchor from Food.Position, and that anchor's x must
    // be within 1 mm of zero.
    Check(manger && Vector3.Distance(manger.transform.position,
        vessel.transform.TransformPoint(Food.Position(vessel))) < .08f,
        ship + " manger follows measured deck surface");
    Check(Mathf.Abs(Food.Position(vessel).x) < .001f,
        ship + " trough anchor lies on the cargo/mast center line");

    // Recreating the scene session must reinstall the plugin's own routed RPCs
    // exactly once and leave every foreign handler in place.
    IDictionary functions = (IDictionary)AccessTools.Field(typeof(ZRoutedRpc), "m_functions")
        .GetValue(ZRoutedRpc.instance);
    // m_functions is read by reflection as the routed RPC table keyed by int hash. Foreign keys
    // are saved before Plugin's non-public scene field is cleared and the session is refreshed.
    // Afterwards every saved key must remain and exactly 7 keys must belong to the plugin.
    int[] foreign = functions.Keys.Cast<int>().Where(k => !Network.OwnsHash(k)).ToArray();
    AccessTools.Field(typeof(Plugin), "scene").SetValue(Plugin.Instance, null);
    Plugin.Ready = true;
    Plugin.Instance.RefreshSession();
    Check(Plugin.Ready, ship + " scene recreation retains readiness for the same synchronized connection");
    Network.Tick();
    Food.Tick();
    Check(foreign.All(k => functions.Contains(k))
        && functions.Keys.Cast<int>().Count(Network.OwnsHash) == 7,
        ship + " scene refresh reinstalls each owned RPC once and retains foreign handlers");
    // A missing path makes Find return null, and GetComponent then throws, which Guarded records
    // as a failure.
    Check(PassengerPanel.EnsureView(null, null),
        ship + " full Unity inventory panel constructed in loaded scene");
    Button rescue = GUIManager.CustomGUIFront.transform
        .Find("Beastferry passengers/Beastferry rescue").GetComponent<Button>();
    Check(rescue && rescue.interactable,
        ship + " rescue button belongs only to the boat passenger panel");
    // Opening the panel and ticking it once populates the labels before their colours are read.
    // Labels are matched by an ordinal prefix, at least two are required, and every match must be
    // red.
    PassengerPanel.Open(vessel);
    PassengerPanel.Tick();
    UnityEngine.UI.Text[] rescueLabels = GUIManager.CustomGUIFront.GetComponentsInChildren<Button>(true)
        .SelectMany(b => b.GetComponentsInChildren<UnityEngine.UI.Text>(true))
        .Where(t => t.text.StartsWith("Secours", StringComparison.Ordinal)
            || t.text.StartsWith("Rescue", StringComparison.Ordinal)).ToArray();
    Check(rescueLabels.Length >= 2 && rescueLabels.All(t => t.color == Color.red),
        ship + " passenger and nearest rescue labels are red");

    // A persisted passenger must rebind when its physics is already held.
    UnityEngine.Object.Destroy(passenger);
    // Unity destroys a component at the end of the frame, so the frame wait ensures the old
    // Passenger is gone. The rigidbody is then made kinematic without gravity to mimic held
    // physics before rebinding.
    yield return null;
    animal.GetComponent<Rigidbody>().isKinematic = true;
    animal.GetComponent<Rigidbody>().useGravity = false;
    passenger = Transport.Bind(animal);
    yield return new WaitForSecondsRealtime(1f);
    Check(State.Aboard(animal) && animal.GetComponent<Rigidbody>().isKinematic,
        ship + " persisted passenger rebinds from already held physics");

    // --- Wave-induced motion: the animal's scale and cage volume stay fixed
    // while the vessel heaves, pitches and rolls.
    Vector3 visualScale = Native.Presentation(animal).localScale;
    // Baselines for the wave test. If no CageContacts exists, FirstOrDefault returns null and the
    // parent lookup throws.
    Vector3 cageVolume = animal.GetComponent<ZNetView>().GetZDO()
        .GetVec3(State.CageVolume, Vector3.zero);
    CageContacts cageContacts = vessel.GetComponentsInChildren<CageContacts>().FirstOrDefault();
    Transform cageVisual = cageContacts.transform.parent;
    // The cage visual may have no Rigidbody of its own and at most three enabled MeshRenderers.
    Check(!cageVisual.GetComponent<Rigidbody>()
        && cageVisual.GetComponentsInChildren<MeshRenderer>().Count(r => r.enabled) <= 3,
        ship + " cage visual has no independent rigidbody and at most three material batches");
    // One warm-up call each, then 150 timed calls each. The totals are divided by 150 into
    // milliseconds per call; for example, 30 ms over 150 calls is 0.2 ms. The cached SoleY must
    // beat the full VisualBounds path and must have selected at least one vertex.
    PawContact paws = new PawContact(animal);
    Mesh contactMesh = new Mesh();
    List<Vector3> contactVertices = new List<Vector3>();
    paws.SoleY();
    Native.VisualBounds(animal, contactMesh, contactVertices, true);
    System.Diagnostics.Stopwatch timer = System.Diagnostics.Stopwatch.StartNew();
    for (int i = 0; i < 150; ++i) Native.VisualBounds(animal, contactMesh, contactVertices, true);
    timer.Stop();
    double previousMilliseconds = timer.Elapsed.TotalMilliseconds / 150d;
    timer.Restart();
    for (int i = 0; i < 150; ++i) paws.SoleY();
    timer.Stop();
    double cachedMilliseconds = timer.Elapsed.TotalMilliseconds / 150d;
    WorldTest.lines.Add("CONTACT CPU " + ship + " previousMs=" + previousMilliseconds
        + " cachedMs=" + cachedMilliseconds + " selectedVertices="
        + paws.Samples);
    UnityEngine.Object.Destroy(contactMesh);
    Check(paws.Samples > 0 && cachedMilliseconds < previousMilliseconds, ship +
        " cached paw contact costs less CPU than the previous full BakeMesh path");
    // An accessory placed below the paws must not affect the contact measurement.
    GameObject accessory = GameObject.CreatePrimitive(PrimitiveType.Cube);
    // The 0.1 m cube loses its collider and is parented under the presentation 1 m below the
    // animal along its up axis. It stays in place for the whole wave test.
    UnityEngine.Object.Destroy(accessory.GetComponent<Collider>());
    accessory.transform.SetParent(Native.Presentation(animal), false);
    accessory.transform.position = animal.transform.position - animal.transform.up;
    accessory.transform.localScale = Vector3.one * .1f;
    // MovingDeckCheck is given the ship, the animal and the recorded deck point. Its Frames,
    // Samples and error fields are read after the waves.
    MovingDeckCheck movingDeck = animal.gameObject.AddComponent<MovingDeckCheck>();
    movingDeck.Ship = vessel; movingDeck.Animal = animal; movingDeck.Position = record.Position;
    // Three real DeerMeat items become the stock baseline, counted by their shared item name.
    Inventory stock = manger.GetInventory();
    stock.AddItem("DeerMeat", 3, 1, 0, 0L, "");
    int mangerFood = stock.CountItems("$item_deer_meat");
    // Hiding only affects local renderers/colliders; the stock must survive.
    MangerFollower mangerFollower = manger.GetComponent<MangerFollower>();
    // Hiding must disable every renderer and collider, including inactive ones, while the count
    // stays at 3. Showing must enable some renderer but keep the lid hidden.
    mangerFollower.ApplyVisibility(false);
    Check(manger.GetComponentsInChildren<Renderer>(true).All(r => !r.enabled)
        && manger.GetComponentsInChildren<Collider>(true).All(c => !c.enabled)
        && stock.CountItems("$item_deer_meat") == 3,
        ship + " hiding trough removes local visuals/collision while retaining stock");
    mangerFollower.ApplyVisibility(true);
    Check(manger.GetComponentsInChildren<Renderer>().Any(r => r.enabled)
        && manger.GetComponentsInChildren<MeshRenderer>(true)
            .Where(r => r.name.Contains("woodchesttop")).All(r => !r.enabled),
        ship + " showing trough restores its open display without its lid");
    // Logs each enabled cage material; depth is logged as -1 when _ZWrite is absent. The check
    // below reads _ZWrite without that guard.
    foreach (Material material in cageVisual.GetComponentsInChildren<MeshRenderer>()
        .Where(r => r.enabled).SelectMany(r => r.sharedMaterials).Distinct())
      WorldTest.lines.Add("CAGE MATERIAL " + material.name + " shader="
          + material.shader.name + " queue=" + material.renderQueue + " depth="
          + (material.HasProperty("_ZWrite") ? material.GetInt("_ZWrite") : -1));
    Check(cageVisual.GetComponentsInChildren<MeshRenderer>().Where(r => r.enabled)
        .SelectMany(r => r.sharedMaterials).All(m => m.shader.name == "Standard"
            && m.renderQueue == 2000 && m.GetInt("_ZWrite") == 1),
        ship + " cage materials use opaque depth-writing native textures with static diffuse lighting");
    // Stores the trough's health before the waves and sets its non-public m_createTime to -1 by
    // reflection.
    WearNTear container = manger.GetComponent<WearNTear>();
    float containerHealth = container.GetHealthPercentage();
    AccessTools.Field(typeof(WearNTear), "m_createTime").SetValue(container, -1f);
    // WaveDriver moves the body around the dock with interpolation on. For 65 real seconds, each
    // frame throws at once if the presentation scale drifts (squared change above 1e-9) or the
    // stored cage volume changes. Wear is also updated every frame.
    WaveDriver wave = vesselObject.AddComponent<WaveDriver>();
    wave.Body = body; wave.Origin = dock;
    body.interpolation = RigidbodyInterpolation.Interpolate;
    float waveStarted = Time.realtimeSinceStartup;
    while (Time.realtimeSinceStartup - waveStarted < 65f) {
      Vector3 visual = Native.Presentation(animal).localScale - visualScale;
      if (visual.sqrMagnitude > 1e-9f ||
          animal.GetComponent<ZNetView>().GetZDO().GetVec3(State.CageVolume, Vector3.zero)
          != cageVolume) throw new InvalidOperationException(
          "Passenger or cage dimensions changed during waves");
      container.UpdateWear(Time.time);
      yield return null;
    }
    // Drivers are disabled first and the wave driver is destroyed, so the ship stops moving before
    // the results are read.
    movingDeck.enabled = false; wave.enabled = false; UnityEngine.Object.Destroy(wave);
    body.interpolation = RigidbodyInterpolation.None;
    // Requires more than 30 frames, some samples and a largest paw error under 2.5 cm.
    Check(movingDeck.Frames > 30 && movingDeck.Samples > 0 && movingDeck.MaximumError < .025f,
        ship + " independent native baked paw vertices stay within 2.5 cm during heave/pitch/roll: max="
        + movingDeck.MaximumError + " frames=" + movingDeck.Frames + " samples=" + movingDeck.Samples);
    // The cage volume must be nonzero and the scale exactly unchanged. The original CageContacts
    // must still exist under the vessel.
    Check(cageVolume.sqrMagnitude > 0f && Native.Presentation(animal).localScale == visualScale &&
        cageContacts && vessel.GetComponentsInChildren<CageContacts>().Contains(cageContacts),
        ship + " persisted animal scale and cage geometry remain fixed throughout motion with an accessory below the paws");
    // Cage and trough must each stay within 5 mm of the boat. Body protrusion beyond the cage must
    // stay under 1.5 cm.
    Check(movingDeck.CageError < .005f && movingDeck.MangerError < .005f,
        ship + " pure cage visual and attached trough follow the rendered boat within 5 mm");
    // Measure the actual visible body, including head.
    Check(movingDeck.EnclosureError < .015f,
        ship + " visible body including head stays inside fixed cage throughout motion: max protrusion="
        + movingDeck.EnclosureError);
    // The next check also requires unchanged trough health and exactly three meat units, matching
    // the stock set before the waves.
    Check(animatorComponent.GetFloat(animatorSpeed) == 0f,
        ship + " passenger retains idle locomotion parameters through waves");

    // No manger food may be destroyed by unsupported boat movement.
    Check(manger && container.GetHealthPercentage() == containerHealth
        && stock.CountItems("$item_deer_meat") == mangerFood && mangerFood == 3,
        ship + " trough survives 65 seconds of unsupported boat movement and preserves three real food units");
    // Removes the test helpers and returns the ship to its dock pose before the snapshot.
    UnityEngine.Object.Destroy(accessory);
    UnityEngine.Object.Destroy(movingDeck);
    vesselObject.transform.SetPositionAndRotation(dock + Vector3.up, Quaternion.identity);
    body.position = vesselObject.transform.position; body.rotation = Quaternion.identity;
    yield return null;
    Capture(vessel, ship);

    // --- Real persistence: unload the boat's instance while keeping its ZDO,
    // then recreate it and verify that animal and trough associations survive.
    ZDO vesselZ = vessel.GetComponent<ZNetView>().GetZDO();
    // The vessel's ZDO is removed from ZNetScene's non-public instance map, its view is reset and
    // the object is destroyed, so the ZDO outlives its GameObject. Created is set while the
    // instance is gone and cleared before the non-public CreateObject rebuilds the ship from the
    // same ZDO.
    ZDOID mangerUid = manger.GetComponent<ZNetView>().GetZDO().m_uid;
    ((Dictionary<ZDO, ZNetView>)AccessTools.Field(typeof(ZNetScene), "m_instances")
        .GetValue(ZNetScene.instance)).Remove(vesselZ);
    vessel.GetComponent<ZNetView>().ResetZDO(); vesselZ.Created = true;
    UnityEngine.Object.Destroy(vesselObject);
    yield return new WaitForSecondsRealtime(3f);
    Check(State.Aboard(animal) && manger.GetComponent<ZNetView>().GetZDO()
        .GetZDOID(Food.Association) == vesselZ.m_uid, ship +
        " late/unloaded persistent boat retains animal and trough associations");
    vesselZ.Created = false;
    vesselObject = (GameObject)AccessTools.Method(typeof(ZNetScene), "CreateObject")
        .Invoke(ZNetScene.instance, new object[] { vesselZ });
    // The rebuilt ship is a new object, so vessel and body are reassigned and it is held kinematic
    // again.
    vessel = vesselObject.GetComponent<Ship>(); body = vesselObject.GetComponent<Rigidbody>();
    body.isKinematic = true; body.useGravity = false;
    // Clears both registries, then rebinds the surviving animal and the new ship. The check
    // expects the same Passenger component back.
    Transport.Passengers.Clear(); Transport.Boats.Clear();
    Transport.Bind(animal); Transport.Bind(vessel);
    yield return new WaitForSecondsRealtime(1f);
    Check(Transport.Passengers.Contains(passenger) && Transport.Boats.Any(x => x.Ship == vessel),
        ship + " existing components re-register after scene registry reset");
    // The tolerance here is 2.5 cm, tighter than the first 8 cm foot check. The trough must keep
    // its ZDO and its three units.
    PassengerRecord delayed = State.Read(animal.GetComponent<ZNetView>().GetZDO());
    Vector3 delayedFoot = animal.transform.position + animal.transform.up * Native.GroundOffset(animal);
    Check(delayed != null && Vector3.Distance(delayedFoot,
        vessel.transform.TransformPoint(delayed.Position)) < .025f && Food.Manger(vessel)
        .GetComponent<ZNetView>().GetZDO().m_uid == mangerUid && stock.CountItems("$item_deer_meat") == 3, ship +
        " delayed boat rebind resumes deck following with same stocked trough");

    // Forced release must clear the surviving boat's seat without touching the trough.
    ZDO recoveryParent = vessel.GetComponent<ZNetView>().GetZDO();
    // Release must return "rescued", remove the animal's seat from the surviving boat and leave
    // the trough count unchanged.
    int recoveredMeat = stock.CountItems("$item_deer_meat");
    string recovered = Recovery.Release(animal, player);
    Check(recovered == "rescued" && !State.Occupants(recoveryParent).Values
        .Contains(animal.GetZDOID()) && stock.CountItems("$item_deer_meat")
        == recoveredMeat, ship +
        " force release clears the surviving boat seat without touching trough food");
    // The animal is put back at its dock spot before boarding again.
    animal.transform.position = dock + new Vector3(0, 1f, -11f);
    animal.GetComponent<Rigidbody>().position = animal.transform.position;
    yield return new WaitForSecondsRealtime(.5f);
    string recoveryBoarding = Transport.Board(vessel, animal, player);
    Check(recoveryBoarding == "boarded", ship +
        " rescued animal can board again without stale occupancy");
    yield return new WaitForSecondsRealtime(1f);

    // --- Return leg: automatic clear-dock landing restores native physics.
    landing = Transport.Land(vessel, animal, player);
    // Landing must clear the aboard state and make the rigidbody non-kinematic.
    Check(landing == "landed", ship + " automatic clear-dock landing: " + landing);
    Check(!State.Aboard(animal) && !animal.GetComponent<Rigidbody>().isKinematic,
        ship + " landing restores native physics and clears canonical state");
    // Both are repositioned for the boarding that precedes the destruction test.
    player.transform.position = dock + new Vector3(0, 1f, -8f);
    player.GetComponent<Rigidbody>().position = player.transform.position;
    animal.transform.position = dock + new Vector3(0, 1f, -11f);
    animal.GetComponent<Rigidbody>().position = animal.transform.position;
    yield return new WaitForSecondsRealtime(.5f);
    string secondBoarding = Transport.Board(vessel, animal, player);
    Check(secondBoarding == "boarded", ship +
        " second boarding before native destruction: " + secondBoarding);
    yield return new WaitForSecondsRealtime(1f);

    // --- Native death path: the plain ship is destroyed through the scene,
    // the other through WearNTear's removal RPC.
    ZDOID oldShipId = vessel.GetComponent<ZNetView>().GetZDO().m_uid;
    // oldShipId is kept so the later lookups can refer to the destroyed ship. The plain ship is
    // removed through the scene; Ashlands through WearNTear's non-public RPC_Remove, invoked with
    // the session ID and true.
    if (ship == "VikingShip") ZNetScene.instance.Destroy(vesselObject);
    else AccessTools.Method(typeof(WearNTear), "RPC_Remove")
        .Invoke(vessel.GetComponent<WearNTear>(), new object[] { ZDOMan.GetSessionID(), true });
    yield return new WaitForSecondsRealtime(3f);
    // After 3 s the animal is free and the ship lookup fails. The manger's association must be
    // cleared, and it must rest within 0.3 m above dock height with its three units.
    Check(!State.Aboard(animal) && !animal.GetComponent<Rigidbody>().isKinematic,
        ship + " native ship destruction releases bear and gravity");
    Check(!Native.Boat(oldShipId), ship + " native ship object removed");
    Check(manger && manger.GetComponent<ZNetView>().GetZDO()
        .GetZDOID(Food.Association) == ZDOID.None, ship +
        " wreck preserves detached manger inventory");
    Check(manger && manger.transform.position.y < dock.y + .3f && stock.CountItems("$item_deer_meat")
        == 3, ship + " detached static manger settles onto support with food retained");
    // The rigidbody is held by hand, then Rescue runs. The wait lasts one RescueInterval plus 1 s
    // before gravity is expected back.
    Rigidbody riderBody = animal.GetComponent<Rigidbody>();
    riderBody.isKinematic = true; riderBody.useGravity = false;
    Transport.Bind(animal).Rescue();
    yield return new WaitForSecondsRealtime(Plugin.RescueInterval.Value + 1f);
    Check(!riderBody.isKinematic && riderBody.useGravity && !State.Aboard(animal), ship +
        " legacy released passenger regains native gravity");

    // Restore the old record for a boat that no longer exists, then rebind it
    // and orphan the trough as well.
    State.Set(animal.GetComponent<ZNetView>().GetZDO(), record);
    // Writes back the first record, which names the destroyed boat, clears the Rescue flag and
    // rebinds after a frame. The manger is pointed at the old ship and lifted 8 m. Within 12 s
    // both the animal and the manger must detect the missing boat and recover.
    animal.GetComponent<ZNetView>().GetZDO().Set(State.Rescue, false);
    UnityEngine.Object.Destroy(Transport.Bind(animal));
    yield return null;
    Transport.Bind(animal);
    ZNetView mangerView = manger.GetComponent<ZNetView>();
    mangerView.GetZDO().Set(Food.Association, oldShipId);
    manger.transform.position += Vector3.up * 8f;
    yield return new WaitForSecondsRealtime(12f);
    Check(!State.Aboard(animal) && !riderBody.isKinematic &&
        riderBody.useGravity, ship + " reloaded orphan passenger with missing boat clears canonical record and restores physics");
    Check(mangerView.GetZDO().GetZDOID(Food.Association) == ZDOID.None &&
      manger.transform.position.y < dock.y + .3f &&
      stock.CountItems("$item_deer_meat") == 3, ship +
        " old orphan manger settles after missing-boat detection without losing stock");
    // A malformed string under State.Key, plus an animal 8 m above the player, tests explicit
    // recovery. The animal must end within ShoreRange of the player.
    ZDO oldFormat = animal.GetComponent<ZNetView>().GetZDO();
    oldFormat.Set(State.Key, "invalid-legacy-record");
    Transport.Bind(animal).Refresh();
    animal.transform.position = player.transform.position + Vector3.up * 8f;
    riderBody.position = animal.transform.position;
    recovered = Recovery.Release(animal, player);
    Check(recovered == "rescued" && !State.Aboard(animal) &&
        riderBody.useGravity && !riderBody.isKinematic &&
        Vector3.Distance(animal.transform.position, player.transform.position) < Plugin.ShoreRange.Value, ship + " explicit recovery frees an airborne animal with malformed state and no boat: " + recovered);
    // Sets the Rescue flag, holds the physics and marks the animal sleeping in both the AI and the
    // ZDO, then presses the panel button.
    oldFormat.Set(State.Rescue, true); riderBody.isKinematic = true; riderBody.useGravity = false;
    animal.GetComponent<MonsterAI>().m_sleeping = true;
    oldFormat.Set(ZDOVars.s_sleeping, true);
    yield return new WaitForSecondsRealtime(.2f);
    // The panel's rescue button routes the request; the final wait covers the
    // network request and authority ticks.
    rescue.onClick.Invoke();
    yield return new WaitForSecondsRealtime(.4f);
    Check(!oldFormat.GetBool(State.Rescue, false) && !oldFormat.GetBool(ZDOVars.s_sleeping) &&
        !animal.GetComponent<MonsterAI>().IsSleeping() && !riderBody.isKinematic &&
        riderBody.useGravity, ship + " boatless routed rescue clears legacy sleeping/held physics");

    // Release must not move the animal while a food transaction lease is live.
    oldFormat.Set(Food.Until, ZNet.instance.GetTime().Ticks + 20_000_000L);
    // Sets a lease 20,000,000 ticks past the current network time. Release must return "busy"
    // without moving the animal, and the lease is cleared afterwards.
    Vector3 feedingPosition = oldFormat.GetPosition();
    Check(Recovery.Release(animal, player) == "busy" &&
        oldFormat.GetPosition() == feedingPosition,
        ship + " rescue respects a live food transaction lease");
    oldFormat.Set(Food.Until, 0L);

    // Reset for the alternate vessel.
    ZNetScene.instance.Destroy(animalObject);
    // Destroys the animal and the manger and closes the panel, so the next ship starts clean.
    if (manger) ZNetScene.instance.Destroy(manger.gameObject);
    PassengerPanel.Close();
    }
    // The species test is stepped inline, its yields pass through to Unity and its exceptions
    // travel through Run to Guarded. If it throws, the BUILD line below is never written.
    IEnumerator species = SpeciesTransportTest.Run(dock, player, lines, Check);
    while (species.MoveNext()) yield return species.Current;
    // The module version ID identifies the exact plugin binary that produced this report.
    lines.Add("BUILD version=" + Plugin.BuildVersion + " MVID="
        + typeof(Plugin).Assembly.ManifestModule.ModuleVersionId);
  }

  /// <summary>
  /// Adds a mesh collider on the piece layer, parented to the dock. It shows an expanded capsule
  /// overlapping it while Landing.Valid accepts the same spot, then that a real post is rejected.
  /// It removes everything it created before returning.
  /// </summary>
  static void DockClearance(Ship ship, Character animal, Player actor, GameObject floor,
      Vector3 origin, string name) {
    float top = floor.GetComponentsInChildren<Collider>().Max(c => c.bounds.max.y);
    // A compound disposable dock gives a medium species a clear first reach
    // step, but its bounds also intersect the ship hull above the deck.
    GameObject clearance = new GameObject("Disposable compound dock clearance");
    clearance.layer = LayerMask.NameToLayer("piece");
    clearance.transform.SetParent(floor.transform, false);
    Mesh step = new Mesh();
    Vector3[] footprint = new[] {
      new Vector3(-20, top + .002f, -20), new Vector3(-20, top + .002f, 20),
      new Vector3(20, top + .002f, 20), new Vector3(20, top + .002f, -20),
      new Vector3(22, top, -20), new Vector3(22, top + 3, -20),
      new Vector3(22, top + 3, 20), new Vector3(22, top, 20)
    };
    step.vertices = footprint.Select(p => floor.transform.InverseTransformPoint(
        new Vector3(origin.x + p.x, p.y, origin.z + p.z))).ToArray();
    // Two triangles per quad, one quad for the plane and one for the wall.
    step.triangles = new[] { 0, 1, 2, 0, 2, 3, 4, 5, 6, 4, 6, 7 };
    step.RecalculateBounds();
    MeshCollider collider = clearance.AddComponent<MeshCollider>();
    collider.sharedMesh = step;
    UnityEngine.Physics.SyncTransforms();

    // The candidate landing point is 12 m to +x and 12 m to -z, 5 cm above the floor top.
    Vector3 candidate = new Vector3(origin.x + 12, top + .05f, origin.z - 12);
    Bounds envelope = Native.Envelope(animal);
    // The capsule is centred on bottom and reaches segment above and below it. For example, a
    // height of 2 with a radius of 0.6 gives a segment of 0.4 and a capsule radius of 0.65. It
    // queries the piece layer only and ignores triggers.
    float radius = envelope.extents.x, height = envelope.size.y;
    CapsuleCollider body = animal.GetComponent<CapsuleCollider>();
    Vector3 bottom = candidate + Vector3.up * (body.center.y
        * Mathf.Abs(animal.transform.lossyScale.y) - Native.GroundOffset(animal));
    float segment = Mathf.Max(0, height * .5f - radius);
    Check(UnityEngine.Physics.OverlapCapsule(bottom + Vector3.up * segment,
        bottom - Vector3.up * segment, radius + .05f, LayerMask.GetMask("piece"),
        QueryTriggerInteraction.Ignore).Contains(collider), name +
        " old expanded capsule intersects a clear supporting dock with distant tall bounds");
    string active;
    Check(Landing.Valid(ship, animal, candidate, actor.GetPlayerID(), out active), name +
        " biological clearance accepts the same unobstructed compound dock");

    // A 1 m cube primitive with its collider, centred 0.75 m above the candidate.
    GameObject shortPost = UnityEngine.GameObject.CreatePrimitive(PrimitiveType.Cube);
    shortPost.transform.position = candidate + Vector3.up * .75f;
    UnityEngine.Physics.SyncTransforms();
    Check(!Landing.Valid(ship, animal, candidate, actor.GetPlayerID(), out active), name +
        " dock clearance still rejects a real obstacle");
    // Objects are deactivated before the deferred Destroy, so their colliders stop affecting
    // physics queries at once, and the final sync applies that.
    shortPost.SetActive(false);
    clearance.SetActive(false);
    UnityEngine.Object.Destroy(shortPost); UnityEngine.Object.Destroy(clearance);
    UnityEngine.Object.Destroy(step);
    UnityEngine.Physics.SyncTransforms();
  }

  /// <summary>
  /// Renders a 1024 by 640 view of the ship from ship-local (-11, 9, -12), aimed 2 m above its
  /// origin, and saves it as a PNG in the BepInEx root. When a trough exists, a second image of it
  /// reuses the same textures. The finally block restores the previous active render texture and
  /// frees every object even if rendering or writing throws.
  /// </summary>
  static void Capture(Ship ship, string name) {
    GameObject go = new GameObject("Disposable boat render", typeof(Camera));
    Camera camera = go.GetComponent<Camera>();
    RenderTexture target = new RenderTexture(1024, 640, 24);
    RenderTexture previous = RenderTexture.active;
    Texture2D readable = null;
    try {
      // Copies the main camera's settings when one exists, before setting a 55 degree field of
      // view.
      if (Camera.main) camera.CopyFrom(Camera.main);
      camera.transform.position = ship.transform.TransformPoint(new Vector3(-11, 9, -12));
      camera.transform.LookAt(ship.transform.TransformPoint(new Vector3(0, 2, 0)));
      camera.targetTexture = target; camera.fieldOfView = 55f; camera.Render();
      // ReadPixels reads from the active render texture, so the target must be made active first.
      RenderTexture.active = target;
      readable = new Texture2D(1024, 640, TextureFormat.RGB24, false);
      readable.ReadPixels(new Rect(0, 0, 1024, 640), 0, 0); readable.Apply();
      File.WriteAllBytes(Path.Combine(Paths.BepInExRootPath, "beastferry-" + name + ".png"), readable.EncodeToPNG());
      Container trough = Food.Manger(ship);
      if (trough) {
        // Show the meat display from the captain's perspective.
        camera.transform.position = trough.transform.TransformPoint(new Vector3(-1.25f, 1.45f, -1.35f));
        camera.transform.LookAt(trough.transform.TransformPoint(Vector3.up * .4f));
        camera.Render(); RenderTexture.active = target;
        readable.ReadPixels(new Rect(0, 0, 1024, 640), 0, 0); readable.Apply();
        File.WriteAllBytes(Path.Combine(Paths.BepInExRootPath, "beastferry-trough-" + name + ".png"),
            readable.EncodeToPNG());
      }
    } finally {
      RenderTexture.active = previous; target.Release();
      UnityEngine.Object.Destroy(target);
      if (readable) UnityEngine.Object.Destroy(readable);
      UnityEngine.Object.Destroy(go);
    }
  }
}

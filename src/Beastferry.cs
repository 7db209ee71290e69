/*
 * Reads vertex positions and bone weights from skinned meshes, runs an in-game coroutine test that
 * ferries tamed Asksvin and Moose adults and juveniles on two ship prefabs, and declares the
 * record that State.Read returns for a passenger. SkinTopology caches one result per Mesh and
 * takes vertices from GPU vertex buffers when the mesh is not CPU-readable. The test boards each
 * animal, drives the ship through waves, and checks scale, deck contact, feeding, growth and
 * landing through Transport, State, Food and Native. Results go to the caller's check callback and
 * lines list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using TMPro;

namespace Ellavex.Beastferry;
/// <summary>
/// Holds a mesh's vertex positions and four-bone weights, either both filled or both empty.
/// </summary>
internal sealed class SkinTopology
{
    /// <summary>
    /// Keys are held weakly, so an entry is dropped when its Mesh is collected. A failed load is
    /// cached as empty arrays, so the warning below is logged once per mesh and the load is not
    /// retried.
    /// </summary>
    static readonly ConditionalWeakTable<Mesh, SkinTopology> cache = new ConditionalWeakTable<Mesh, SkinTopology>();
    /// <summary>
    /// Defaults to empty arrays, so callers can test Length instead of null.
    /// </summary>
    internal Vector3[] Points = Array.Empty<Vector3>();
    internal BoneWeight[] Weights = Array.Empty<BoneWeight>();

    /// <summary>
    /// GetValue calls Load only for the first request on a given Mesh instance; later calls return
    /// that same object.
    /// </summary>
    internal static SkinTopology Read(Mesh mesh) => cache.GetValue(mesh, Load);

    static SkinTopology Load(Mesh mesh)
    {
        SkinTopology topology = new SkinTopology();
        // Readable meshes use the managed accessors directly; only non-readable meshes read the
        // GPU buffers below.
        if (mesh.isReadable)
        {
            topology.Points = mesh.vertices;
            topology.Weights = mesh.boneWeights;
            return topology;
        }
        try
        {
            // Only three-component Float32 positions are decoded. Any other layout throws into the
            // catch below and yields empty arrays.
            if (mesh.GetVertexAttributeFormat(VertexAttribute.Position) != VertexAttributeFormat.Float32 ||
                mesh.GetVertexAttributeDimension(VertexAttribute.Position) != 3)
                throw new InvalidOperationException("Unsupported native position layout: " + mesh.name);
            int stream = mesh.GetVertexAttributeStream(VertexAttribute.Position);
            int stride = mesh.GetVertexBufferStride(stream);
            int offset = mesh.GetVertexAttributeOffset(VertexAttribute.Position);
            // checked makes an oversized vertexCount * stride throw OverflowException, which the
            // catch handles. For example, 10,000 vertices with a 48-byte stride need 480,000
            // bytes.
            byte[] raw = new byte[checked(mesh.vertexCount * stride)];
            // The whole interleaved stream is copied, and using disposes the GraphicsBuffer right
            // after the copy.
            using (GraphicsBuffer buffer = mesh.GetVertexBuffer(stream)) buffer.GetData(raw);
            topology.Points = new Vector3[mesh.vertexCount];
            // Each vertex starts at i * stride, and x, y and z follow the attribute offset at
            // 4-byte steps. With stride 48 and offset 12, vertex 2 reads bytes 108, 112 and 116.
            for (int i = 0; i < topology.Points.Length; ++i)
                topology.Points[i] = new Vector3(BitConverter.ToSingle(raw, i * stride + offset),
                    BitConverter.ToSingle(raw, i * stride + offset + 4),
                    BitConverter.ToSingle(raw, i * stride + offset + 8));
            topology.Weights = new BoneWeight[mesh.vertexCount];
            // The buffer is read as SkinWeights.FourBones, which matches the BoneWeight element
            // type.
            using (GraphicsBuffer buffer = mesh.GetBoneWeightBuffer(SkinWeights.FourBones)) buffer.GetData(topology.Weights);
        }
        catch (Exception error)
        {
            // Both arrays are reset because Points may already be filled when reading the weights
            // fails, and callers must not see one array without the other.
            topology.Points = Array.Empty<Vector3>();
            topology.Weights = Array.Empty<BoneWeight>();
            Plugin.Instance.Logger.LogWarning("Native foot topology unavailable; retain baked ground fallback for " + mesh.name + ": " + error.Message);
        }
        return topology;
    }
}

/// <summary>
/// Coroutine test for ferrying new mount species, skipped when the Taming plugin is not loaded.
/// </summary>
internal static class SpeciesTransportTest
{
    /// <summary>
    /// Waits use WaitForSecondsRealtime, so the timing ignores Time.timeScale. Each
    /// check(condition, message) reports one assertion, and lines collects the diagnostic text.
    /// Needs ZNetScene.instance, the ship and animal prefabs, and an actor with a Rigidbody.
    /// </summary>
    internal static IEnumerator Run(Vector3 origin, Player actor, List<string> lines, Action<bool, string> check)
    {
        if (!Chainloader.PluginInfos.TryGetValue("Ellavex.Taming", out BepInEx.PluginInfo taming)) { lines.Add("SPECIES TEST SKIPPED: Taming integration is absent"); yield break; }
        Assembly assembly = taming.Instance.GetType().Assembly;
        // Compares only the first three version components, so any build number is ignored.
        check(assembly.GetName().Version.ToString(3) == "0.1.35", "New mounts qualified against Taming 0.1.35");
        Type body = assembly.GetType("Ellavex.Taming.SexBody");
        // SexBody.Bind and Refresh are reached by reflection, so there is no compile-time
        // reference to the Taming assembly.
        MethodInfo bind = AccessTools.Method(body, "Bind"), refresh = AccessTools.Method(body, "Refresh");
        // Each boat runs the per-species loop. The Ashlands boat gets different sex, coat and
        // level values, and it also runs the mixed-pair test.
        foreach (string boatName in new[] { "VikingShip_Ashlands", "VikingShip" })
        {
            Ship ship = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(boatName), origin + Vector3.up, Quaternion.identity).GetComponent<Ship>();
            Rigidbody shipBody = ship.GetComponent<Rigidbody>();
            // Kinematic and without gravity, the ship stays at its spawn pose until WaveDriver
            // moves it.
            shipBody.isKinematic = true; shipBody.useGravity = false;
            // The ship is bound and ticked once, and the food stock is looked up only after a
            // one-second wait.
            Transport.Bind(ship).Tick();
            yield return new WaitForSecondsRealtime(1f);
            // A missing manger throws, which ends this coroutine for all remaining boats.
            Container stock = Food.Manger(ship) ?? throw new InvalidOperationException(boatName + " native food stock missing");
            check(stock.GetComponent<ZNetView>().IsValid(), boatName + " native food stock exists for new species");
            foreach (string prefab in new[] { "Asksvin", "Moose", "Asksvin_hatchling", "Moose_calf" })
            {
                // Asksvin_hatchling starts with Asksvin, so its species is Asksvin. Moose_calf
                // falls to Moose.
                string species = prefab.StartsWith("Asksvin", StringComparison.Ordinal) ? "Asksvin" : "Moose", label = boatName + " " + prefab;
                // A prefab counts as juvenile when its name differs from its species, so only the
                // two plain names are adults.
                bool juvenile = prefab != species;
                actor.transform.position = origin + new Vector3(0f, 1f, -9f);
                // The Rigidbody position is set as well, so physics does not move the actor back
                // to its old spot. The actor ends up 3 m from the animal's spawn point.
                actor.GetComponent<Rigidbody>().position = actor.transform.position;
                Character animal = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), origin + new Vector3(0f, 1f, -12f), Quaternion.identity).GetComponent<Character>();
                animal.SetTamed(true); Native.SetFollow(animal, null);
                ZDO z = animal.GetComponent<ZNetView>().GetZDO();
                // Beastferry does not own biological age. Keep a qualified
                // native juvenile arriving from another region, and exercise
                // its genuine native GrowUpdate after the ferry journey.
                if (juvenile)
                {
                    // CancelInvoke stops Growup's repeating update, and the huge grow time keeps
                    // the juvenile from maturing during the wave phase.
                    Growup timer = animal.GetComponent<Growup>();
                    timer.CancelInvoke();
                    timer.m_growTime = 1e12f;
                    lines.Add("FIXTURE " + label + " native maturity held during waves; native GrowUpdate forced afterward");
                }
                // The Ashlands boat writes sex 1, coat 2 and level 2; the other boat writes sex 2,
                // coat 3 and level 1.
                z.Set("zf_sex_v1", boatName == "VikingShip_Ashlands" ? 1 : 2);
                if (species == "Asksvin") z.Set("zf_asksvin_coat_v1", boatName == "VikingShip_Ashlands" ? 2 : 3);
                z.Set(ZDOVars.s_tamedName, "Beastferry QA " + prefab);
                // Only adults get a level and a saddle. SetSaddle is called by reflection after
                // the saddle flag is written to the ZDO.
                if (!juvenile)
                {
                    animal.SetLevel(boatName == "VikingShip_Ashlands" ? 2 : 1);
                    Tameable tame = animal.GetComponent<Tameable>();
                    z.Set(ZDOVars.s_haveSaddleHash, true);
                    AccessTools.Method(typeof(Tameable), "SetSaddle").Invoke(tame, new object[] { true });
                }
                // Bind returns the Taming body object, and Refresh is then invoked on that object.
                refresh.Invoke(bind.Invoke(null, new object[] { animal }), null);
                Animator animator = animal.GetComponentInChildren<Animator>();
                // AlwaysAnimate keeps the animator evaluating when the creature is off-screen, so
                // its pose stays current during the measurements.
                animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                yield return new WaitForSecondsRealtime(1f);
                // Syncs transform changes into physics before the baseline values below are taken.
                Physics.SyncTransforms();
                // Scale, traits, level and health are snapshotted here and compared again after
                // the waves and after feeding.
                Vector3 biological = animal.transform.localScale;
                int sex = z.GetInt("zf_sex_v1"), coat = z.GetInt("zf_asksvin_coat_v1");
                int level = animal.GetLevel();
                float hp = animal.GetHealth();
                CreatureProfile profile = Native.CreatureProfile(animal);
                // A null profile makes the condition false instead of throwing.
                check(profile?.prefab == species && profile.category == "Mount", label + " native adult/juvenile resolves to a mount berth");
                if (!juvenile)
                {
                    // Adults board through the remote-role diagnostic path; juveniles board
                    // through Transport.Board directly.
                    int remoteChecks = RemoteDiagnostics.Board(ship, animal, actor);
                    lines.Add("REMOTE " + label + " checks=" + remoteChecks + " socketConnection=false");
                    check(State.Aboard(animal), label + " authenticated remote-role commit boards real saddled animal");
                }
                else
                {
                    string boarded = Transport.Board(ship, animal, actor);
                    check(boarded == "boarded", label + " native juvenile boards: " + boarded + " tameable=" + (bool)animal.GetComponent<Tameable>() + " tamed=" + animal.IsTamed() + " attack=" + animal.InAttack() + " pos=" + animal.transform.position + " actor=" + actor.transform.position);
                }
                yield return new WaitForSecondsRealtime(1f);
                Passenger passenger = Transport.Bind(animal);
                PassengerRecord saved = State.Read(z);
                check(saved.Category == Category.Mount && saved.Profile == species, label + " saved category and native species retained");
                check(!passenger.CageVisible, label + " cage hidden by default");
                passenger.ToggleCage();
                yield return new WaitForSecondsRealtime(0.2f);
                // After one toggle, the ship must hold exactly one CageContacts component.
                check(passenger.CageVisible && ship.GetComponentsInChildren<CageContacts>().Length == 1, label + " optional fitted cage is displayable");
                PawContact contact = new PawContact(animal);
                check(contact.Samples > 0, label + " native foot/hoof vertices used for deck contact");
                Vector3 scale = Native.Presentation(animal).localScale;
                float factor = passenger.PresentationFactor;
                Vector3 volume = z.GetVec3(State.CageVolume, Vector3.zero);
                // Native pathfinding cannot be asserted while the boat is
                // moving. Move only the rendered creature here to measure
                // native paw-to-deck contact through the actual waves.
                MovingDeckCheck motion = animal.gameObject.AddComponent<MovingDeckCheck>();
                // The check is given the berth position from the saved record.
                motion.Ship = ship; motion.Animal = animal; motion.Position = saved.Position;
                WaveDriver driver = ship.gameObject.AddComponent<WaveDriver>();
                driver.Body = shipBody; driver.Origin = origin;
                float start = Time.realtimeSinceStartup;
                // The wave phase lasts 6 s for juveniles and 22 s for adults. Sampling every 0.5 s
                // gives about 12 or 44 scale checks.
                while (Time.realtimeSinceStartup - start < (juvenile ? 6 : 22))
                {
                    check(animal.transform.localScale == biological && Native.Presentation(animal).localScale == scale && z.GetVec3(State.CageVolume, Vector3.zero) == volume,
                        label + " fixed biological, display and cage scale during waves: root=" + animal.transform.localScale + " reference=" + biological);
                    yield return new WaitForSecondsRealtime(0.5f);
                }
                // The driver and the check are disabled before their statistics are read, so the
                // values stop changing.
                driver.enabled = false; motion.enabled = false;
                lines.Add("SPECIES MOTION " + label + " factor=" + factor + " biological=" + biological + " pawVertices=" + contact.Samples + " frames=" + motion.Frames + " footError=" + motion.MaximumError + " cageError=" + motion.CageError + " enclosureError=" + motion.EnclosureError);
                // More than 20 frames are required so that a short run cannot pass with a small
                // sample.
                check(motion.Frames > 20 && motion.MaximumError < 0.025f, label + " native baked soles follow rolling deck within 2.5 cm");
                check(motion.EnclosureError < 0.015f, label + " head, antlers and saddle stay inside fixed cage");
                check(motion.CageError < 0.005f && motion.MangerError < 0.005f, label + " cage and trough follow rendered deck within 5 mm");
                // Only Float parameters with these three names are checked; a controller without
                // them adds no checks.
                foreach (AnimatorControllerParameter parameter in animator.parameters.Where(p => p.type == AnimatorControllerParameterType.Float && (p.name == "forward_speed" || p.name == "sideway_speed" || p.name == "turn_speed")))
                    check(Mathf.Abs(animator.GetFloat(parameter.nameHash)) < 0.001f, label + " native locomotion remains idle " + parameter.name);
                UnityEngine.Object.Destroy(driver); UnityEngine.Object.Destroy(motion);
                // The ship is returned to a level pose at the origin, so feeding and landing are
                // not done on a tilted deck.
                ship.transform.SetPositionAndRotation(origin + Vector3.up, Quaternion.identity);
                shipBody.position = ship.transform.position; shipBody.rotation = ship.transform.rotation;
                // Setting the last feeding time to 0 makes the adult hungry before the trough
                // test.
                z.Set(ZDOVars.s_tameLastFeeding, 0L);
                // A juvenile's diet is taken from the adult species prefab. First throws if that
                // diet is empty.
                ItemDrop food = Food.Diet(juvenile ? ZNetScene.instance.GetPrefab(species).GetComponent<Character>() : animal).First();
                string foodName = food.m_itemData.m_shared.m_name;
                stock.GetInventory().RemoveAll();
                // With three items stocked, an adult eats once and leaves 2, and a second feed
                // returns fed with 2 still left. A juvenile returns diet and leaves all 3.
                stock.GetInventory().AddItem(Utils.GetPrefabName(food.gameObject), 3, 1, 0, 0L, "", false, false);
                if (juvenile)
                    check(Food.FeedManger(ship, animal, actor) == "diet" && stock.GetInventory().CountItems(foodName) == 3, label + " native non-feeding juvenile consumes no food");
                else
                {
                    check(Food.FeedManger(ship, animal, actor) == "ate" && stock.GetInventory().CountItems(foodName) == 2 && !animal.GetComponent<Tameable>().IsHungry(), label + " trough consumes exactly one native diet item");
                    check(Food.FeedManger(ship, animal, actor) == "fed" && stock.GetInventory().CountItems(foodName) == 2, label + " fed animal cannot consume a duplicate meal");
                }
                check(z.GetInt("zf_sex_v1") == sex && z.GetInt("zf_asksvin_coat_v1") == coat && animal.GetLevel() == level && Mathf.Abs(animal.GetHealth() - hp) < .001f, label + " Taming sex, coat, level and health preserved");
                // Hides the cage again before growth and landing.
                passenger.ToggleCage();
                if (juvenile)
                {
                    // Growing replaces the juvenile with a new object and ZDO, so the old id is
                    // kept to prove that the berth now holds a different one.
                    ZDOID previous = z.m_uid;
                    Growup timer = animal.GetComponent<Growup>();
                    timer.CancelInvoke();
                    timer.m_growTime = 0f;
                    AccessTools.Method(typeof(Growup), "GrowUpdate").Invoke(timer, null);
                    yield return new WaitForSecondsRealtime(3f);
                    // Single throws unless the ship records exactly one occupant after growth.
                    ZDOID grown = State.Occupants(ship.GetComponent<ZNetView>().GetZDO()).Values.Single();
                    animal = Native.Animal(grown);
                    z = animal.GetComponent<ZNetView>().GetZDO();
                    check(grown != previous && Utils.GetPrefabName(animal.gameObject) == species && !animal.GetComponent<Growup>(), label + " actual native GrowUpdate replaces juvenile in the same berth");
                    check(z.GetInt("zf_sex_v1") == sex && z.GetInt("zf_asksvin_coat_v1") == coat && State.Read(z)?.Boat == ship.GetComponent<ZNetView>().GetZDO().m_uid, label + " native growth retains Taming traits and stable boat association");
                    check(z.GetInt(State.LayoutRevision) == 9 && z.GetVec3(State.CageVolume, Vector3.zero).sqrMagnitude > 0f, label + " grown rig gets a new fixed fit after Taming initializes its size");
                    // World size is the visual bounds scaled by lossyScale. Each axis may exceed
                    // the fitted cage by at most 1 cm.
                    Vector3 grownSize = Vector3.Scale(Native.VisualBounds(animal).size, animal.transform.lossyScale);
                    Vector3 fitted = z.GetVec3(State.CageVolume, Vector3.zero);
                    check(grownSize.x <= fitted.x + .01f && grownSize.y <= fitted.y + .01f && grownSize.z <= fitted.z + .01f,
                        label + " grown native mesh fits its refitted berth: size=" + grownSize + " cage=" + fitted + " factor=" + Transport.Bind(animal).PresentationFactor);
                    // The grown adult has a new root scale, so the landing check compares against
                    // it.
                    biological = animal.transform.localScale;
                }
                string landed = Transport.Land(ship, animal, actor);
                check(landed == "landed" && !State.Aboard(animal) && !animal.GetComponent<Rigidbody>().isKinematic, label + " clear-dock landing restores native movement: " + landed);
                check(animal.transform.localScale == biological, label + " landing retains original biological sex/star size");
                ZNetScene.instance.Destroy(animal.gameObject); yield return new WaitForSecondsRealtime(.5f);
            }
            // Only the Ashlands boat runs the two-species test.
            if (boatName == "VikingShip_Ashlands")
            {
                // The shared Drakkar table supports multiple native species
                // at once, so Asksvin and Moose may share a two-berth boat.
                List<Character> mixed = new List<Character>();
                List<MovingDeckCheck> motion = new List<MovingDeckCheck>();
                foreach (string prefab in new[] { "Asksvin", "Moose" })
                {
                    string label = prefab;
                    // Each animal spawns 3 m further along x, so the pair does not overlap.
                    Character animal = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(label), origin + new Vector3(mixed.Count * 3f, 1f, -12f), Quaternion.identity).GetComponent<Character>();
                    animal.SetTamed(true); Native.SetFollow(animal, null);
                    yield return new WaitForSecondsRealtime(1f);
                    check(Transport.Board(ship, animal, actor) == "boarded", "Drakkar mixed native pair boards " + label);
                    mixed.Add(animal);
                }
                yield return new WaitForSecondsRealtime(1f);
                // The two passengers must report two distinct slot numbers.
                check(mixed.Select(c => State.Read(c.GetComponent<ZNetView>().GetZDO()).Slot).Distinct().Count() == 2, "Native Asksvin and Moose occupy separate Drakkar mount berths");
                Character overflow = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Asksvin"), origin + new Vector3(0f, 1f, -12f), Quaternion.identity).GetComponent<Character>();
                // One frame is yielded so the overflow animal is set up before boarding is
                // attempted.
                overflow.SetTamed(true); yield return null;
                check(Transport.Board(ship, overflow, actor) == "mount_full", "Drakkar rejects a third native mount with a mixed pair aboard");
                ZNetScene.instance.Destroy(overflow.gameObject);
                foreach (Character animal in mixed)
                {
                    MovingDeckCheck deck = animal.gameObject.AddComponent<MovingDeckCheck>();
                    deck.Ship = ship; deck.Animal = animal; deck.Position = State.Read(animal.GetComponent<ZNetView>().GetZDO()).Position;
                    motion.Add(deck);
                }
                // Presentation factors are snapshotted before the waves and compared with a
                // 0.00001 tolerance afterwards.
                float[] factors = mixed.Select(c => Transport.Bind(c).PresentationFactor).ToArray();
                WaveDriver mixedDriver = ship.gameObject.AddComponent<WaveDriver>();
                mixedDriver.Body = shipBody; mixedDriver.Origin = origin;
                yield return new WaitForSecondsRealtime(12f);
                mixedDriver.enabled = false;
                check(motion.All(m => m.Frames > 20 && m.MaximumError < 0.025f && m.EnclosureError < 0.015f), "Both mixed Drakkar passengers fit and follow the rolling deck simultaneously");
                check(mixed.Select((c, i) => Mathf.Abs(Transport.Bind(c).PresentationFactor - factors[i]) < .00001f).All(x => x), "Both mixed Drakkar sizes remain fixed");
                UnityEngine.Object.Destroy(mixedDriver);
                foreach (MovingDeckCheck deck in motion)
                {
                    deck.enabled = false;
                    UnityEngine.Object.Destroy(deck);
                }
                ship.transform.SetPositionAndRotation(origin + Vector3.up, Quaternion.identity);
                shipBody.position = ship.transform.position; shipBody.rotation = ship.transform.rotation;
                foreach (Character animal in mixed)
                {
                    check(Transport.Land(ship, animal, actor) == "landed", "Mixed Drakkar passenger lands normally: " + Utils.GetPrefabName(animal.gameObject));
                    ZNetScene.instance.Destroy(animal.gameObject);
                    yield return new WaitForSecondsRealtime(.3f);
                }
            }
            ZNetScene.instance.Destroy(ship.gameObject);
            // The stock is destroyed only when the Unity object still exists.
            if (stock) ZNetScene.instance.Destroy(stock.gameObject);
            yield return new WaitForSecondsRealtime(1f);
        }
    }
}

/// <summary>
/// Saved passenger state as returned by State.Read; the test reads Boat, Slot, Category, Profile
/// and Position from it. String fields start empty instead of null.
/// </summary>
internal sealed class PassengerRecord
{
    internal ZDOID Boat, Follow;
    internal int Slot;
    internal Category Category;
    internal bool Cage;
    internal string PreviousFollow = "", Profile = "", CageStyle = "";
    internal long PreviousOwner;
    internal Vector3 Position, Volume;
    internal float Yaw, MinimumScale;
}

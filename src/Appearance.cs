/*
 * Dresses a manger object: it hides the lid and snow meshes, lines the open body with wooden
 * boards, and fills it with up to 64 small food models in two layers. BodyBounds measures the
 * chest body in the root's local space, and Start sizes both the lining and the food grid from
 * that box. Food meshes are copied from registered item prefabs. Each item is scaled so its
 * largest side is 0.3 units and seated on its bottom, and each source material gets one clone.
 * Each group of generated objects goes to Decoration.Combine only once it is complete.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Ellavex.Beastferry
{
    internal sealed class MangerAppearance : MonoBehaviour
    {
        /// <summary>
        /// Number of food slots. The grid in Start places 8 columns by 4 rows in each 32-slot
        /// layer, so 64 gives two layers.
        /// </summary>
        internal const int DisplayCount = 64;

        /// <summary>
        /// Returns the axis-aligned box, in root-local coordinates, around the first "woodchest"
        /// filter that has a mesh assigned. The search runs inside the WearNTear m_new object when
        /// there is one, else inside the root. First throws if no such filter exists. All eight
        /// corners of the mesh bounds are transformed, not just min and max, so the box stays
        /// correct when the body is rotated or scaled relative to the root.
        /// </summary>
        internal static Bounds BodyBounds(GameObject root)
        {
            var wear = root.GetComponent<WearNTear>();
            var body = (wear && wear.m_new ? wear.m_new : root).GetComponentsInChildren<MeshFilter>(true)
                .First(f => f.name == "woodchest" && f.sharedMesh);
            var b = body.sharedMesh.bounds;
            // Chains mesh-local to world with world to root-local, so the corners end up relative
            // to the root.
            var matrix = root.transform.worldToLocalMatrix * body.transform.localToWorldMatrix;
            var result = new Bounds();
            var first = true;
            foreach (var x in new[] { b.min.x, b.max.x })
                foreach (var y in new[] { b.min.y, b.max.y })
                    foreach (var z in new[] { b.min.z, b.max.z })
                    {
                        var point = matrix.MultiplyPoint3x4(new Vector3(x, y, z));
                        // The first corner seeds a zero-size box, because starting from new
                        // Bounds() would wrongly include the origin.
                        if (first) { result = new Bounds(point, Vector3.zero); first = false; }
                        else result.Encapsulate(point);
                    }
            return result;
        }

        private void Start()
        {
            // Inactive children are included too, so lid or snow parts that are activated later
            // still have their renderer switched off.
            foreach (var renderer in GetComponentsInChildren<MeshRenderer>(true))
                if (renderer.name.IndexOf("woodchesttop", StringComparison.OrdinalIgnoreCase) >= 0
                    || renderer.name.IndexOf("snow", StringComparison.OrdinalIgnoreCase) >= 0)
                    renderer.enabled = false;
            Decoration.StabilizeMaterials(gameObject);

            var bounds = BodyBounds(gameObject);
            // The inner size keeps 0.09 of clearance on each side but never drops below 0.4; a
            // body 1.2 wide gives 1.02.
            var width = Mathf.Max(.4f, bounds.size.x - .18f);
            var depth = Mathf.Max(.4f, bounds.size.z - .18f);
            // The surface sits 0.08 below the body top. The base board is 0.2 below it, and the
            // 0.2-high walls are centred 0.1 below it, so they span from the base up to the
            // surface.
            var surface = bounds.max.y - .08f;

            var liner = Decoration.Root(transform, "Beastferry trough lining", Vector3.zero, Quaternion.identity);
            var wood = new Color(.25f, .14f, .075f);
            Decoration.Box(liner.transform, "inner base", new Vector3(bounds.center.x, surface - .2f, bounds.center.z),
                new Vector3(width, .04f, depth), wood, false);
            foreach (var side in new[] { -width * .5f, width * .5f })
                Decoration.Box(liner.transform, "inner side", new Vector3(bounds.center.x + side, surface - .1f, bounds.center.z),
                    new Vector3(.025f, .2f, depth), wood, false);
            foreach (var end in new[] { -depth * .5f, depth * .5f })
                Decoration.Box(liner.transform, "inner end", new Vector3(bounds.center.x, surface - .1f, bounds.center.z + end),
                    new Vector3(width, .2f, .025f), wood, false);
            Decoration.Combine(liner);

            var display = Decoration.Root(transform, "Beastferry food display", Vector3.zero, Quaternion.identity);
            var generated = display.AddComponent<GeneratedResources>();
            // Maps each source material to its single clone, so all food copies in this manger
            // share one material per source.
            var materials = new Dictionary<Material, Material>();
            var foods = new[] { "Carrot", "Turnip", "RawMeat", "FishRaw" };
            for (var index = 0; index < DisplayCount; index++)
            {
                // Slot layout: the layer is index/32, the column 0 to 7 and the row 0 to 3. Index
                // 45 gives layer 1, column 5 and row 1, so the food is (5+3+1)%4 = 1, Turnip. Its
                // x is centre + (5/7 − .5)·(width − .18), its height is surface − .04, and its yaw
                // is 45·137 % 360 = 45 degrees.
                var layer = index / 32;
                var column = index % 8;
                var row = index / 8 % 4;
                var foodName = foods[(column + row * 3 + layer) % foods.Length];
                var local = new Vector3(
                    bounds.center.x + (column / 7f - .5f) * (width - .18f),
                    surface - .15f + layer * .11f,
                    bounds.center.z + (row / 3f - .5f) * (depth - .18f));
                var prefab = Jotunn.Managers.PrefabManager.Instance.GetPrefab(foodName);
                // A missing prefab, or one with no visible meshes, leaves that slot empty instead
                // of failing.
                if (!prefab)
                    continue;
                var filters = prefab.GetComponentsInChildren<MeshFilter>(true)
                    .Where(f => f.sharedMesh && Visible(f, prefab.transform)).ToArray();
                if (filters.Length == 0)
                    continue;
                // Looks for a supported built-in Standard shader among this prefab's own
                // materials. When none is found, vegetation materials keep their shader.
                var shader = filters.SelectMany(f => f.GetComponent<MeshRenderer>().sharedMaterials)
                    .Select(m => m.shader).FirstOrDefault(s =>
                        s && s.name == "Standard" && s.isSupported);
                var actual = Decoration.Root(display.transform, "Beastferry decorative " + foodName + " " + index, local, Quaternion.Euler(0f, (index * 137) % 360, 0f));
                var combined = new Bounds();
                var first = true;
                foreach (var filter in filters)
                {
                    // This is the same root-relative transform used below for the copy's position,
                    // rotation and scale, so the combined box matches where the copies end up.
                    var matrix = prefab.transform.worldToLocalMatrix * filter.transform.localToWorldMatrix;
                    var r = filter.sharedMesh.bounds;
                    foreach (var x in new[] { r.min.x, r.max.x })
                        foreach (var y in new[] { r.min.y, r.max.y })
                            foreach (var z in new[] { r.min.z, r.max.z })
                            {
                                var point = matrix.MultiplyPoint3x4(new Vector3(x, y, z));
                                if (first) { combined = new Bounds(point, Vector3.zero); first = false; }
                                else combined.Encapsulate(point);
                            }
                    var copy = Decoration.Root(actual.transform, "food mesh",
                        prefab.transform.InverseTransformPoint(filter.transform.position),
                        Quaternion.Inverse(prefab.transform.rotation) * filter.transform.rotation);
                    // The lossy-scale ratio reproduces the mesh's size relative to the prefab root
                    // under the actual parent, which is scaled afterwards.
                    copy.transform.localScale = new Vector3(
                        filter.transform.lossyScale.x / prefab.transform.lossyScale.x,
                        filter.transform.lossyScale.y / prefab.transform.lossyScale.y,
                        filter.transform.lossyScale.z / prefab.transform.lossyScale.z);
                    copy.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
                    var source = filter.GetComponent<MeshRenderer>();
                    var target = copy.AddComponent<MeshRenderer>();
                    var shared = source.sharedMaterials;
                    for (var i = 0; i < shared.Length; i++)
                    {
                        if (!materials.TryGetValue(shared[i], out var material))
                        {
                            material = new Material(shared[i]) { enableInstancing = true };
                            // Vegetation materials are switched to Standard in cutout mode: alpha
                            // test at 0.45, opaque blending with depth writes, and the alpha-test
                            // render queue 2450.
                            if (shader && shared[i].shader.name == "Custom/Vegetation")
                            {
                                material.shader = shader;
                                material.SetFloat("_Mode", 1f);
                                material.SetFloat("_Cutoff", .45f);
                                material.SetFloat("_Glossiness", .1f);
                                material.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.One);
                                material.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.Zero);
                                material.SetInt("_ZWrite", 1);
                                material.SetOverrideTag("RenderType", "TransparentCutout");
                                material.DisableKeyword("_ALPHABLEND_ON");
                                material.EnableKeyword("_ALPHATEST_ON");
                                material.renderQueue = 2450;
                            }
                            materials[shared[i]] = material;
                            // Each clone is recorded in the Owned list of the display's
                            // GeneratedResources component.
                            generated.Owned.Add(material);
                        }
                        shared[i] = material;
                    }
                    target.sharedMaterials = shared;
                    target.shadowCastingMode = source.shadowCastingMode;
                    // Copies any per-renderer property overrides from the source renderer onto the
                    // copy.
                    var properties = new MaterialPropertyBlock();
                    source.GetPropertyBlock(properties);
                    target.SetPropertyBlock(properties);
                }
                // Scales the item so its largest extent becomes 0.3; a 0.15-unit item gets a
                // factor of 2. The .001 floor avoids dividing by zero for a flat or empty box.
                var fit = .3f / Mathf.Max(.001f, Mathf.Max(combined.size.x, Mathf.Max(combined.size.y, combined.size.z)));
                actual.transform.localScale = Vector3.one * fit;
                // Children are shifted in unscaled local units. This puts the box's horizontal
                // centre and its bottom at the slot point, so the food rests on the surface.
                foreach (Transform child in actual.transform)
                    child.localPosition -= new Vector3(combined.center.x, combined.min.y, combined.center.z);
            }

            // Runs only after every slot is built, so all copies are included.
            Decoration.Combine(display);
        }

        /// <summary>
        /// Accepts a mesh only if it has an enabled renderer that draws more than shadows. Every
        /// object from the filter up to, but not including, the prefab root must also be active
        /// itself.
        /// </summary>
        private static bool Visible(MeshFilter filter, Transform prefab)
        {
            var renderer = filter.GetComponent<MeshRenderer>();
            if (!renderer || !renderer.enabled || renderer.shadowCastingMode == UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly)
                return false;
            for (var transform = filter.transform; transform && transform != prefab; transform = transform.parent)
                if (!transform.gameObject.activeSelf)
                    return false;
            return true;
        }
    }
}

/*
 * Builds the look and the collision of a passenger carried on a ship: a mooring ring, plus either
 * a cage of beams and bars or a rope, and invisible cage walls. Box makes each beam by stretching
 * a native wood mesh, or falls back to a cube whose material NativeMaterial borrows from the ship
 * or from game prefabs. Passenger then calls Combine, which merges the enabled meshes by material
 * and hands the result to StabilizeMaterials for shader swaps. Generated meshes and materials are
 * recorded in GeneratedResources, and CageContacts keeps the cage walls from pushing the ship or
 * nearby characters.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace Ellavex.Beastferry {
	internal static class Decoration {
		/// <summary>
		/// Returns the first mesh filter under the prefab's m_new object (or the prefab itself)
		/// that has a mesh and an enabled renderer whose materials all exist and are not the snow
		/// shader. Every bounding axis must also exceed .001, because Box divides by these sizes.
		/// Returns null when the prefab or a match is missing.
		/// </summary>
		internal static MeshFilter WoodSource(string name = "wood_pole") {
			GameObject prefab = PrefabManager.Instance.GetPrefab(name);
			var wear = prefab ? prefab.GetComponent<WearNTear>() : null;
			var root = wear && wear.m_new ? wear.m_new : prefab;
			return root ? root.GetComponentsInChildren<MeshFilter>(true).FirstOrDefault(f =>
				f.sharedMesh && f.GetComponent<MeshRenderer>() && f.GetComponent<MeshRenderer>().enabled &&
				f.GetComponent<MeshRenderer>().sharedMaterials.All(m => m && m.shader && m.shader.name != "Valheim/Snow Mesh") &&
				f.sharedMesh.bounds.size.x > .001f && f.sharedMesh.bounds.size.y > .001f && f.sharedMesh.bounds.size.z > .001f) : null;
		}

		/// <summary>
		/// Any kind other than "iron" (including "rope") first tries the wood pole material. If no
		/// exact match is found, candidate materials are pooled from the ship and from a few
		/// prefabs. The pick is the first whose name contains the kind, else one containing "wood",
		/// else any; the result is null if none is usable.
		/// </summary>
		internal static Material NativeMaterial(Transform parent, string kind) {
			if (kind == "iron") {
				GameObject iron = PrefabManager.Instance.GetPrefab("iron_wall_1x1");
				var ironWear = iron ? iron.GetComponent<WearNTear>() : null;
				var renderer = ironWear && ironWear.m_new ? ironWear.m_new.GetComponentsInChildren<MeshRenderer>(true).FirstOrDefault(r => r.sharedMaterials.Any(m => m && m.name == "metalwall")) : null;
				var exact = renderer ? renderer.sharedMaterials.FirstOrDefault(m => m && m.name == "metalwall" && m.shader && m.shader.isSupported) : null;
				if (exact) return exact;
			} else {
				var source = WoodSource();
				if (source) return source.GetComponent<MeshRenderer>().sharedMaterial;
			}
			var ship = parent.GetComponentInParent<Ship>();
			List<Material> materials = new List<Material>();
			if (ship) foreach (var r in ship.GetComponentsInChildren<Renderer>(true)) {
				bool generated = false;
				// Walks up to the ship root; a Beastferry-prefixed ancestor marks decoration made
				// here, whose materials are left out of the pool.
				for (Transform t = r.transform; t && t != ship.transform; t = t.parent) if (t.name.StartsWith("Beastferry", System.StringComparison.Ordinal)) { generated = true; break; }
				if (!generated) materials.AddRange(r.sharedMaterials);
			}
			string[] prefabs = kind == "iron" ? new[] { "forge", "piece_chest" } : new[] { "piece_chest_wood", "piece_chest", "wood_floor" };
			foreach (string name in prefabs) {
				var prefab = PrefabManager.Instance.GetPrefab(name);
				if (prefab) materials.AddRange(prefab.GetComponentsInChildren<Renderer>(true).SelectMany(x => x.sharedMaterials));
			}
			// Distinct keeps first-seen order, so the ship's own materials are preferred over
			// prefab ones when several names match.
			var variants = materials.Where(m => m && m.shader && m.shader.isSupported && m.shader.name != "Hidden/InternalErrorShader").Distinct().ToArray();
			return variants.FirstOrDefault(m => m.name.IndexOf(kind, System.StringComparison.OrdinalIgnoreCase) >= 0) ?? variants.FirstOrDefault(m => m.name.IndexOf("wood", System.StringComparison.OrdinalIgnoreCase) >= 0) ?? variants.FirstOrDefault();
		}

		/// <summary>
		/// Static, so the warning below is logged at most once per process.
		/// </summary>
		static bool missingMaterialReported;

		/// <summary>
		/// Applies the chosen material, or hides the renderer when none exists, so the missing
		/// cosmetic is skipped without blocking anything else.
		/// </summary>
		static void Material(Renderer renderer, Transform parent, string kind) {
			var material = NativeMaterial(parent, kind);
			if (material) renderer.sharedMaterial = material;
			else {
				renderer.enabled = false;
				if (!missingMaterialReported) {
					missingMaterialReported = true;
					Plugin.Instance.Logger.LogWarning("No supported native decoration material; affected cosmetic hidden, transport remains available.");
				}
			}
		}
		/// <summary>
		/// On a dedicated server no renderer is built: only an empty object, with a collider if
		/// requested. On clients, a color whose red and green differ by more than .04 counts as
		/// wood and gets a stretched wood mesh. For example, the wood color (.25, .14) differs by
		/// .11, while the iron color (.18, .19) differs by .01 and takes the cube path.
		/// </summary>
		internal static GameObject Box(Transform parent, string name, Vector3 position, Vector3 size, Color color, bool collision = false) {
			bool dedicated = ZNet.instance && ZNet.instance.IsDedicated();
			if (!dedicated && Mathf.Abs(color.r - color.g) > .04f) {
				var source = WoodSource();
				if (source) {
					var outer = Root(parent, name, position, Quaternion.identity);
					var instance = Root(outer.transform, "Native wood beam", Vector3.zero, Quaternion.identity);
					var bounds = source.sharedMesh.bounds;
					var extents = bounds.size;
					// Aligns the mesh's longest axis with the requested longest axis. For example,
					// a pole that is longest in y, asked for size (.06, .06, 1.2), is rotated from
					// up to forward. The inverse rotation expresses size in mesh axes; Abs removes
					// sign flips before dividing by the mesh extents.
					var sourceAxis = extents.x > extents.y && extents.x > extents.z ? Vector3.right : extents.y > extents.z ? Vector3.up : Vector3.forward;
					var targetAxis = size.x > size.y && size.x > size.z ? Vector3.right : size.y > size.z ? Vector3.up : Vector3.forward;
					var rotation = Quaternion.FromToRotation(sourceAxis, targetAxis);
					var oriented = Quaternion.Inverse(rotation) * size;
					var scale = new Vector3(Mathf.Abs(oriented.x) / extents.x, Mathf.Abs(oriented.y) / extents.y, Mathf.Abs(oriented.z) / extents.z);
					instance.transform.localRotation = rotation;
					instance.transform.localScale = scale;
					// Shifts the instance by its scaled, rotated bounds center, so the beam is
					// centred on outer rather than on the mesh's pivot.
					instance.transform.localPosition = -(rotation * Vector3.Scale(bounds.center, scale));
					instance.AddComponent<MeshFilter>().sharedMesh = source.sharedMesh;
					instance.AddComponent<MeshRenderer>().sharedMaterials = source.GetComponent<MeshRenderer>().sharedMaterials;
					// The collider goes on outer, which keeps unit scale, so size is used as is.
					if (collision) outer.AddComponent<BoxCollider>().size = size;
					return outer;
				}
			}
			// CreatePrimitive already adds a BoxCollider; below it is disabled before Destroy
			// because Destroy only takes effect at the end of the frame.
			var cube = dedicated ? new GameObject(name) : GameObject.CreatePrimitive(PrimitiveType.Cube);
			cube.name = name; cube.transform.SetParent(parent, false);
			cube.transform.localPosition = position; cube.transform.localScale = size;
			if (dedicated) {
				if (collision) cube.AddComponent<BoxCollider>();
				return cube;
			}
			var collider = cube.GetComponent<Collider>();
			if (!collision) { collider.enabled = false; Object.Destroy(collider); }
			// The same red/green test picks the kind; wood-colored boxes also land here when
			// WoodSource finds nothing.
			Material(cube.GetComponent<Renderer>(), parent, Mathf.Abs(color.r - color.g) < .04f ? "iron" : "wood");
			return cube;
		}
		internal static GameObject Root(Transform parent, string name, Vector3 position, Quaternion rotation) {
			var go = new GameObject(name); go.transform.SetParent(parent, false);
			go.transform.localPosition = position; go.transform.localRotation = rotation;
			return go;
		}
		/// <summary>
		/// Builds a torus with 16 steps around the ring and 6 around the tube, radius .15 with tube
		/// radius .025. The 90° roll about z stands it upright.
		/// </summary>
		internal static GameObject Ring(Transform parent, Vector3 position) {
			var go = Root(parent, "Beastferry mooring ring", position, Quaternion.Euler(0, 0, 90));
			const int radial = 16, tubular = 6; Vector3[] vertices = new Vector3[radial * tubular];
			List<int> triangles = new List<int>(); Mesh mesh = new Mesh();
			for (int r = 0; r < radial; r++) for (int u = 0; u < tubular; u++) {
				float major = r * Mathf.PI * 2 / radial, minor = u * Mathf.PI * 2 / tubular, x = .15f + .025f * Mathf.Cos(minor);
				vertices[r * tubular + u] = new Vector3(x * Mathf.Cos(major), .025f * Mathf.Sin(minor), x * Mathf.Sin(major));
			}
			for (int r = 0; r < radial; r++) for (int u = 0; u < tubular; u++) {
				// The modulo wraps the last ring and tube step back to index 0, closing the
				// surface; each quad emits the triangles a,b,c and c,b,d.
				int a = r * tubular + u, b = ((r + 1) % radial) * tubular + u, c = r * tubular + (u + 1) % tubular;
				int d = ((r + 1) % radial) * tubular + (u + 1) % tubular;
				triangles.AddRange(new[] { a, b, c, c, b, d });
			}
			mesh.SetVertices(vertices.ToList()); mesh.SetTriangles(triangles, 0); mesh.RecalculateNormals();
			go.AddComponent<MeshFilter>().mesh = mesh;
			// i / tubular is integer division giving the ring step, so u runs over 0..15/16 along
			// the ring and v over 0..5/6 around the tube.
			mesh.SetUVs(0, Enumerable.Range(0, vertices.Length).Select(i => new Vector2(i / tubular / (float)radial, i % tubular / (float)tubular)).ToList());
			Material(go.AddComponent<MeshRenderer>(), parent, "iron"); go.AddComponent<GeneratedResources>().Owned.Add(mesh);
			return go;
		}
		internal static GameObject Passenger(Ship ship, PassengerRecord r) { return Passenger(ship.transform, r); }
		/// <summary>
		/// The optional arguments override the record's cage flag, volume and position. If building
		/// throws, the half-built root is destroyed before rethrowing.
		/// </summary>
		internal static GameObject Passenger(Transform parent, PassengerRecord r, bool? cageOverride = null, Vector3? volume = null, Vector3? position = null) {
			var root = Root(parent, "Beastferry " + r.CageStyle, position ?? r.Position, Quaternion.Euler(0, r.Yaw, 0));
			try {
				var wood = new Color(.25f, .14f, .075f); var iron = new Color(.18f, .19f, .2f); var size = volume ?? r.Volume;
				Ring(root.transform, new Vector3(0, .15f, -size.z * .45f));
				bool cage = cageOverride ?? r.Cage;
				if (cage) {
					// Heavier cage styles get thicker poles: .12 for lox, .09 for bear, .06
					// otherwise.
					float pole = r.CageStyle == "lox" ? .12f : r.CageStyle == "bear" ? .09f : .06f;
					foreach (float x in new[] { -size.x * .5f, size.x * .5f }) foreach (float z in new[] { -size.z * .5f, size.z * .5f })
						Box(root.transform, "corner", new Vector3(x, size.y * .5f, z), new Vector3(pole, size.y, pole), wood);
					// Rails at 30%, 70% and the full height; they are shortened by one pole width.
					foreach (float y in new[] { size.y * .3f, size.y * .7f, size.y }) {
						foreach (float x in new[] { -size.x * .5f, size.x * .5f }) Box(root.transform, "side rail", new Vector3(x, y, 0), new Vector3(pole, pole, size.z - pole), wood);
						foreach (float z in new[] { -size.z * .5f, size.z * .5f }) Box(root.transform, "end rail", new Vector3(0, y, z), new Vector3(size.x - pole, pole, pole), wood);
					}
					if (r.CageStyle != "lox") {
						// For example, with size.z 1.2 this gives ceil(2.67) = 3, so i runs 1..2
						// and places two bars per side at z -.2 and .2. Lox cages get no bars or
						// roof rails.
						int bars = Mathf.CeilToInt(size.z / .45f);
						for (int i = 1; i < bars; i++) foreach (float x in new[] { -size.x * .5f, size.x * .5f }) Box(root.transform, "iron bar", new Vector3(x, size.y * .5f, -size.z * .5f + size.z * i / bars), new Vector3(.03f, size.y, .03f), iron);
						foreach (float x in new[] { -size.x * .25f, 0, size.x * .25f }) Box(root.transform, "roof rail", new Vector3(x, size.y, 0), new Vector3(.055f, .055f, size.z - pole), wood);
					}
					AddCageWalls(root.transform, size);
				} else {
					// The rope runs from the ring up to .6 above the centre. Since it is a
					// LineRenderer and not a MeshRenderer, Combine leaves it alone.
					var rope = Root(root.transform, "Rope", Vector3.zero, Quaternion.identity).AddComponent<LineRenderer>();
					rope.useWorldSpace = false; rope.positionCount = 3; rope.SetPositions(new[] { new Vector3(0, .15f, -size.z * .45f), new Vector3(0, .5f, -size.z * .15f), new Vector3(0, .6f, 0) });
					rope.startWidth = rope.endWidth = .035f; Material(rope, parent, "rope");
				}
				Combine(root);
				root.AddComponent<CameraFade>();
				return root;
			} catch { Object.Destroy(root); throw; }
		}
		/// <summary>
		/// Each submesh of an enabled, readable mesh is grouped by its material, with its transform
		/// taken into the root's local space. Each group becomes one child mesh. Unreadable meshes
		/// are skipped and stay visible on their own.
		/// </summary>
		internal static void Combine(GameObject root) {
			var groups = new Dictionary<Material, List<CombineInstance>>();
			var filters = root.GetComponentsInChildren<MeshFilter>(); var sources = new HashSet<MeshFilter>();
			foreach (var source in filters) {
				var renderer = source.GetComponent<MeshRenderer>();
				if (!renderer || !renderer.enabled || !source.sharedMesh || !source.sharedMesh.isReadable) continue;
				sources.Add(source);
				var materials = renderer.sharedMaterials;
				for (int i = 0; i < source.sharedMesh.subMeshCount && i < materials.Length; i++) if (materials[i]) {
					if (!groups.TryGetValue(materials[i], out var list)) groups[materials[i]] = list = new List<CombineInstance>();
					list.Add(new CombineInstance { mesh = source.sharedMesh, subMeshIndex = i, transform = root.transform.worldToLocalMatrix * source.transform.localToWorldMatrix });
				}
			}
			var owner = root.GetComponent<GeneratedResources>();
			if (!owner) owner = root.AddComponent<GeneratedResources>();
			foreach (var group in groups) {
				var go = Root(root.transform, "Beastferry combined " + group.Key.name, Vector3.zero, Quaternion.identity);
				var mesh = new Mesh(); mesh.CombineMeshes(group.Value.ToArray(), true, true);
				go.AddComponent<MeshFilter>().sharedMesh = mesh; go.AddComponent<MeshRenderer>().sharedMaterial = group.Key;
				owner.Owned.Add(mesh);
			}
			// Sources are only disabled, not destroyed, so any colliders on them keep working.
			foreach (var source in sources) { var renderer = source.GetComponent<MeshRenderer>(); if (renderer) renderer.enabled = false; }
			StabilizeMaterials(root);
		}
		/// <summary>
		/// Borrows the Standard shader from the Carrot prefab and does nothing if it is absent or
		/// unsupported. Only enabled renderers are visited, so after Combine only the combined
		/// meshes and still-separate parts are converted.
		/// </summary>
		internal static void StabilizeMaterials(GameObject root) {
			GameObject carrot = PrefabManager.Instance.GetPrefab("Carrot");
			Shader standard = carrot ? carrot.GetComponentsInChildren<MeshRenderer>(true).SelectMany(r => r.sharedMaterials).Where(m => m && m.shader).Select(m => m.shader).FirstOrDefault(s => s.name == "Standard" && s.isSupported) : null;
			if (!standard) return;
			var owner = root.GetComponent<GeneratedResources>();
			if (!owner) owner = root.AddComponent<GeneratedResources>();
			var converted = new Dictionary<Material, Material>();
			foreach (var renderer in root.GetComponentsInChildren<MeshRenderer>().Where(r => r.enabled)) {
				var materials = renderer.sharedMaterials;
				for (int i = 0; i < materials.Length; i++) {
					var source = materials[i]; if (!source) continue;
					if (source.shader.name != "Custom/Piece" && source.shader.name != "Standard") continue;
					// Non-opaque Standard modes (_Mode other than 0) are left untouched.
					if (source.HasProperty("_Mode") && source.GetFloat("_Mode") != 0) continue;
					// Each source material is copied once per call and shared by every renderer
					// using it. The copy is forced opaque with low gloss, and is slightly metallic
					// when its name contains "metal".
					if (!converted.TryGetValue(source, out var replacement)) {
						replacement = new Material(source) { shader = standard, enableInstancing = true, renderQueue = 2000 };
						replacement.SetFloat("_Mode", 0); replacement.SetFloat("_Glossiness", .08f); replacement.SetFloat("_Metallic", source.name.IndexOf("metal", System.StringComparison.OrdinalIgnoreCase) >= 0 ? .15f : 0);
						replacement.SetFloat("_SpecularHighlights", 0); replacement.SetFloat("_GlossyReflections", 0);
						replacement.EnableKeyword("_SPECULARHIGHLIGHTS_OFF"); replacement.EnableKeyword("_GLOSSYREFLECTIONS_OFF");
						replacement.DisableKeyword("_ALPHABLEND_ON"); replacement.DisableKeyword("_ALPHATEST_ON"); replacement.DisableKeyword("_EMISSION");
						replacement.SetColor("_EmissionColor", Color.black); replacement.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.One);
						replacement.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.Zero); replacement.SetInt("_ZWrite", 1); replacement.SetOverrideTag("RenderType", "Opaque");
						converted[source] = replacement; owner.Owned.Add(replacement);
					}
					materials[i] = replacement;
				}
				renderer.sharedMaterials = materials;
			}
		}
		/// <summary>
		/// Adds six .1-thick box colliders on the "piece" layer, centred on the cage faces. The
		/// floor is centred at -.05 so its top sits at y 0. They share a child with a kinematic,
		/// gravity-free Rigidbody, so they act as one compound body moving with the cage.
		/// </summary>
		internal static void AddCageWalls(Transform root, Vector3 size) {
			GameObject collision(string name, Vector3 center, Vector3 volume) {
				var go = Root(root, name, center, Quaternion.identity); go.layer = LayerMask.NameToLayer("piece");
				var box = go.AddComponent<BoxCollider>(); box.size = volume; return go;
			}
			root = Root(root, "Beastferry cage collision", Vector3.zero, Quaternion.identity).transform;
			var body = root.gameObject.AddComponent<Rigidbody>(); body.isKinematic = true; body.useGravity = false;
			float thick = .1f;
			collision("Cage left wall", new Vector3(-size.x * .5f, size.y * .5f, 0), new Vector3(thick, size.y, size.z));
			collision("Cage right wall", new Vector3(size.x * .5f, size.y * .5f, 0), new Vector3(thick, size.y, size.z));
			collision("Cage front wall", new Vector3(0, size.y * .5f, size.z * .5f), new Vector3(size.x, size.y, thick));
			collision("Cage rear wall", new Vector3(0, size.y * .5f, -size.z * .5f), new Vector3(size.x, size.y, thick));
			collision("Cage floor", new Vector3(0, -.05f, 0), new Vector3(size.x, thick, size.z));
			collision("Cage roof", new Vector3(0, size.y, 0), new Vector3(size.x, thick, size.z));
			root.gameObject.AddComponent<CageContacts>();
		}
	}
	/// <summary>
	/// Every half second of unscaled time, marks collisions as ignored between each cage wall and
	/// every collider of the enclosing ship. The same applies to every character within 16 units
	/// (256 is 16 squared) except the local player, so the local player still collides with the
	/// cage. Repeating the pass picks up characters that come into range; colliders under this
	/// object are skipped so walls are never paired with each other.
	/// </summary>
	internal sealed class CageContacts : MonoBehaviour {
		float next;
		void FixedUpdate() {
			if (Time.unscaledTime < next) return;
			next = Time.unscaledTime + .5f;
			var local = GetComponentsInChildren<Collider>(true);
			var ship = GetComponentInParent<Ship>();
			var others = new List<Collider>();
			if (ship) others.AddRange(ship.GetComponentsInChildren<Collider>(true));
			foreach (var character in Character.GetAllCharacters()) if (character && character != Player.m_localPlayer && (character.transform.position - transform.position).sqrMagnitude < 256) others.AddRange(character.GetComponentsInChildren<Collider>(true));
			foreach (var wall in local) foreach (var other in others) if (wall && other && wall != other && !other.transform.IsChildOf(transform)) Physics.IgnoreCollision(wall, other, true);
		}
	}
}

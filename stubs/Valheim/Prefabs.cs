// Stand-in for Valheim's content: blank placeholder prefabs under the game's names, with the components and children
// that Beastferry looks up. Boxes stand in for the art; sizes are chosen so each animal fits its berth.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

static class Prefabs {
  internal static readonly List<GameObject> Catalog = new();
  internal static GameObject Find(string name) => Jotunn.Managers.PrefabManager.Instance.Custom.FirstOrDefault(p => p && p.name == name) ?? Catalog.FirstOrDefault(p => p && p.name == name);
  static readonly Dictionary<string, Material> materials = new();
  static Material Mat(string name, string shader = "Custom/Piece") {
    if (materials.TryGetValue(name, out var m) && m) return m;
    materials[name] = m = new Material(Shader.Find(shader)) { name = name }; m.SetTexture("_MainTex", new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = name }); return m;
  }

  internal static void Build() {
    if (Catalog.Any(p => p)) return;
    Catalog.Clear();
    using var scope = Engine.AssetScope();
    var foods = new Dictionary<string, ItemDrop>();
    foreach (var (name, item) in new[] { ("Carrot", "$item_carrot"), ("Turnip", "$item_turnip"), ("RawMeat", "$item_meat_raw"), ("FishRaw", "$item_fish_raw"), ("DeerMeat", "$item_deer_meat") }) {
      var g = Root(name, typeof(ZNetView)); var drop = g.AddComponent<ItemDrop>(); drop.m_itemData.m_shared.m_name = item; drop.m_itemData.m_dropPrefab = g;
      Shape(g.transform, "model", new Vector3(.2f, .2f, .3f), Vector3.up * .1f, Mat(name.ToLowerInvariant(), "Standard"));
      foods[name] = drop;
    }
    var player = Root("Player", typeof(Rigidbody), typeof(ZNetView), typeof(ZSyncTransform), typeof(Player));
    player.GetComponent<ZNetView>().m_persistent = false; Capsule(player, .4f, 1.8f); player.layer = LayerMask.NameToLayer("character");
    var creatures = new (string name, bool humanoid, Vector3 size, string[] diet, bool saddle)[] {
      ("Lox", false, new(2.8f, 3f, 4f), new[] { "Carrot", "Turnip" }, true), ("Bjorn", false, new(1.4f, 1.6f, 2.4f), new[] { "RawMeat", "FishRaw" }, false),
      ("Greydwarf", true, new(.8f, 1.4f, .9f), new[] { "RawMeat" }, false), ("Asksvin", false, new(1.2f, 2f, 3f), new[] { "RawMeat", "DeerMeat", "FishRaw" }, true),
      ("Moose", false, new(1.4f, 2.4f, 3f), new[] { "Carrot", "Turnip" }, true) };
    // Each creature here gets a Tameable and a diet, including the Greydwarf, which the game does
    // not let players tame; the diets differ too, since the game's Lox eats barley, cloudberries
    // and flax rather than carrots and turnips.
    foreach (var c in creatures) {
      var g = Creature(c.name, c.humanoid, c.size);
      g.AddComponent<Tameable>(); g.GetComponent<MonsterAI>().m_consumeItems.AddRange(c.diet.Select(d => foods[d]));
      if (c.saddle) new GameObject("Saddle", typeof(Sadle)).transform.SetParent(g.transform, false);
    }
    foreach (var (name, adult) in new[] { ("Asksvin_hatchling", "Asksvin"), ("Moose_calf", "Moose") }) {
      var size = Catalog.First(p => p.name == adult).GetComponent<CapsuleCollider>();
      var g = Creature(name, false, new Vector3(size.radius, size.height * .5f, size.radius * 2));
      var grow = g.AddComponent<Growup>(); grow.m_grownPrefab = Catalog.First(p => p.name == adult);
      Catalog.First(p => p.name == adult).GetComponent<Procreation>().m_offspring = g;
    }
    var chest = Piece("piece_chest_wood", new Vector3(1.5f, .8f, .8f), false);
    chest.AddComponent<Container>().m_name = "$piece_chest_wood";
    Shape(chest.GetComponent<WearNTear>().m_new.transform, "woodchest", new Vector3(1.5f, .6f, .8f), Vector3.up * .3f, Mat("wood"));
    Shape(chest.GetComponent<WearNTear>().m_new.transform, "woodchesttop", new Vector3(1.5f, .2f, .8f), Vector3.up * .7f, Mat("wood"));
    Shape(Piece("wood_pole", new Vector3(.2f, 2, .2f), true).GetComponent<WearNTear>().m_new.transform, "pole", new Vector3(.2f, 2, .2f), Vector3.up, Mat("wood"));
    Shape(Piece("wood_floor", new Vector3(2, .1f, 2), false).GetComponent<WearNTear>().m_new.transform, "floor", new Vector3(2, .1f, 2), Vector3.zero, Mat("wood"));
    Shape(Piece("iron_wall_1x1", new Vector3(1, 1, .1f), true).GetComponent<WearNTear>().m_new.transform, "wall", new Vector3(1, 1, .1f), Vector3.up * .5f, Mat("metalwall"));
    var ward = Piece("guard_stone", new Vector3(.5f, 1.5f, .5f), true); ward.AddComponent<PrivateArea>().m_radius = 32;
    Boat("VikingShip", new Vector3(4, .5f, 10), 1f);
    Boat("VikingShip_Ashlands", new Vector3(9, 1, 16), 1.7f);
  }

  static GameObject Root(string name, params System.Type[] components) { var g = new GameObject(name, components); Catalog.Add(g); return g; }
  static void Shape(Transform parent, string name, Vector3 size, Vector3 center, Material material) {
    var g = new GameObject(name); g.transform.SetParent(parent, false);
    g.AddComponent<MeshFilter>().sharedMesh = Mesh.Cube(size, center); g.AddComponent<MeshRenderer>().sharedMaterial = material;
    g.GetComponent<MeshFilter>().sharedMesh.name = name;
  }
  static void Capsule(GameObject g, float radius, float height) { var c = g.AddComponent<CapsuleCollider>(); c.radius = radius; c.height = height; c.center = Vector3.up * height * .5f; }
  static GameObject Creature(string name, bool humanoid, Vector3 size) {
    var g = Root(name, typeof(Rigidbody), typeof(ZNetView), typeof(ZSyncTransform), typeof(ZSyncAnimation), humanoid ? typeof(Humanoid) : typeof(Character), typeof(MonsterAI), typeof(Procreation));
    g.GetComponent<Character>().m_name = name; g.layer = LayerMask.NameToLayer("character_net");
    Capsule(g, Mathf.Min(size.x, size.z) * .5f, size.y);
    var visual = new GameObject("Visual"); visual.transform.SetParent(g.transform, false);
    var animator = visual.AddComponent<Animator>(); animator.runtimeAnimatorController = new RuntimeAnimatorController { name = name };
    foreach (var f in new[] { "forward_speed", "sideway_speed", "turn_speed" }) animator.Declare(f, AnimatorControllerParameterType.Float);
    foreach (var b in new[] { "inWater", "onGround", "falling", "flying" }) animator.Declare(b, AnimatorControllerParameterType.Bool);
    var spine = new GameObject("Spine").transform; spine.SetParent(visual.transform, false);
    var foot = new GameObject("Foot").transform; foot.SetParent(visual.transform, false);
    var body = new GameObject("Body").AddComponent<SkinnedMeshRenderer>(); body.transform.SetParent(visual.transform, false);
    var mesh = Mesh.Cube(size, Vector3.up * size.y * .5f); mesh.name = name;
    mesh.boneWeights = mesh.vertices.Select(v => new BoneWeight { boneIndex0 = v.y < size.y * .25f ? 1 : 0, weight0 = 1 }).ToArray();
    mesh.bindposes = new[] { Matrix4x4.identity, Matrix4x4.identity };
    body.sharedMesh = mesh; body.bones = new[] { spine, foot }; body.sharedMaterial = Mat(name.ToLowerInvariant(), "Standard");
    return g;
  }
  static GameObject Piece(string name, Vector3 size, bool standsAlone) {
    var g = Root(name, typeof(ZNetView), typeof(Piece), typeof(WearNTear)); g.layer = LayerMask.NameToLayer("piece");
    var box = g.AddComponent<BoxCollider>(); box.size = size; box.center = Vector3.up * size.y * .5f;
    var wear = g.GetComponent<WearNTear>(); wear.m_noSupportWear = !standsAlone;
    wear.m_new = new GameObject("New"); wear.m_new.transform.SetParent(g.transform, false);
    return g;
  }
  /// A hull of colliders on the vehicle layer: a deck whose top is at deck height, low gunwales, a drawn deck and a chest.
  static void Boat(string name, Vector3 deck, float gunwale) {
    var g = Root(name, typeof(Rigidbody), typeof(ZNetView), typeof(Piece), typeof(WearNTear), typeof(Ship)); g.layer = LayerMask.NameToLayer("vehicle");
    g.GetComponent<Piece>().m_name = name;
    var wear = g.GetComponent<WearNTear>(); wear.m_noSupportWear = false; wear.m_new = new GameObject("ship"); wear.m_new.transform.SetParent(g.transform, false);
    Shape(wear.m_new.transform, "hull", new Vector3(deck.x, .2f, deck.z), Vector3.up * (deck.y - .1f), Mat("wood"));
    void Box(string part, Vector3 center, Vector3 size) { var b = new GameObject(part) { layer = g.layer }; b.transform.SetParent(wear.m_new.transform, false); var c = b.AddComponent<BoxCollider>(); c.center = center; c.size = size; }
    Box("Deck", new Vector3(0, deck.y * .5f, 0), new Vector3(deck.x, deck.y, deck.z));
    foreach (var side in new[] { -1, 1 }) {
      Box("Gunwale", new Vector3(side * (deck.x * .5f - .05f), (deck.y + gunwale) * .5f, 0), new Vector3(.1f, gunwale - deck.y, deck.z));
      Box("Gunwale", new Vector3(0, (deck.y + gunwale) * .5f, side * (deck.z * .5f - .05f)), new Vector3(deck.x, gunwale - deck.y, .1f));
    }
    var chest = new GameObject("piece_chest") { layer = LayerMask.NameToLayer("piece") }; chest.transform.SetParent(g.transform, false);
    chest.transform.localPosition = new Vector3(-deck.x * .5f + .6f, deck.y, -deck.z * .5f + .6f);
    var storage = chest.AddComponent<Container>(); storage.m_name = "$msg_cart_storage"; storage.m_width = 4; storage.m_height = 2;
    var lid = chest.AddComponent<BoxCollider>(); lid.size = new Vector3(1, .6f, .6f); lid.center = Vector3.up * .3f;
    Shape(chest.transform, "chest", new Vector3(1, .6f, .6f), Vector3.up * .3f, Mat("wood"));
  }
}

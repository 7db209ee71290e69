/*
 * Resolves network IDs to live scene objects and components, reads private game fields through
 * Harmony accessors and reflection, decides which creatures count as tamed passengers, looks up
 * creature and boat profiles by prefab name, and measures creatures. Size comes either from the
 * capsule collider (Envelope, GroundOffset) or from rendered mesh vertices (VisualBounds).
 * VisualBounds can keep only vertices skinned mostly to foot, toe or hoof bones, falling back to
 * the whole mesh and then to a radius and height box. NormalVisualSize divides out the Passenger
 * presentation factor, so it reports size before presentation scaling.
 */
namespace Ellavex.Beastferry {
using System; using System.Collections.Generic; using System.Linq; using System.Reflection; using UnityEngine; using HarmonyLib; using Jotunn.Managers;
internal static class Native {
  internal static readonly AccessTools.FieldRef<InventoryGui,Container> Current=AccessTools.FieldRefAccess<InventoryGui,Container>("m_currentContainer");
  internal static readonly AccessTools.FieldRef<Character,Rigidbody> Body=AccessTools.FieldRefAccess<Character,Rigidbody>("m_body");
  internal static readonly System.Reflection.FieldInfo Dead=AccessTools.Field(typeof(ZDOMan),"m_deadZDOs");
  /// <summary>
  /// Returns false when no ZDOMan exists; otherwise checks the reflected dead-ZDO dictionary by
  /// key.
  /// </summary>
  internal static bool Destroyed(ZDOID id)=>ZDOMan.instance!=null&&((Dictionary<ZDOID,long>)Dead.GetValue(ZDOMan.instance)).ContainsKey(id);
  internal static GameObject Find(ZDOID id)=>!ZNetScene.instance?null:ZNetScene.instance.FindInstance(id);
  internal static GameObject Follow(Character c)=>c.GetComponent<MonsterAI>()?.GetFollowTarget();
  internal static void SetFollow(Character c,GameObject target){ var ai=c.GetComponent<MonsterAI>(); if(ai) ai.SetFollowTarget(target); }
  internal static Character Animal(ZDOID id) { var g=Find(id); return g?g.GetComponent<Character>():null; }
  internal static Ship Boat(ZDOID id) { var g=Find(id); return g?g.GetComponent<Ship>():null; }
  /// <summary>
  /// For a growing young the grown prefab's name is used, so offspring match the adult's profile;
  /// null when profiles are not loaded or no prefab matches.
  /// </summary>
  internal static CreatureProfile CreatureProfile(Character c) { var growup=c.GetComponent<Growup>(); var name=growup&&growup.m_grownPrefab?Utils.GetPrefabName(growup.m_grownPrefab):Utils.GetPrefabName(c.gameObject); var profiles=Plugin.Profiles; return profiles?.creatures.FirstOrDefault(x=>x.prefab==name); }
  internal static bool TamedPassenger(Character c) {
    // Dead, destroyed or untamed creatures are rejected before any component checks.
    if(!c||c.IsDead()||!c.IsTamed()) return false;
    if(c.GetComponent<Tameable>()) return true;
    // Without Tameable, only young whose grown prefab is Asksvin or Moose and itself carries
    // Tameable are accepted.
    var g=c.GetComponent<Growup>(); var grown=g?g.m_grownPrefab:null;
    return grown&&(Utils.GetPrefabName(grown)=="Asksvin"||Utils.GetPrefabName(grown)=="Moose")&&grown.GetComponent<Tameable>();
  }
  internal static BoatProfile BoatProfile(Ship s)=>Plugin.Profiles?.boats.FirstOrDefault(x=>x.prefab==Utils.GetPrefabName(s.gameObject));
  /// <summary>
  /// Capsule radius scales by the larger of |x| and |z|, and height is at least the diameter;
  /// radius 0.5 at scale (2,1,3) gives radius 1.5 and height max(h, 3). The box is in world space,
  /// centred on the capsule centre.
  /// </summary>
  internal static Bounds Envelope(Character c) { var cap=c.GetComponent<CapsuleCollider>(); if(cap){ var scale=c.transform.lossyScale; float radius=cap.radius*Mathf.Max(Mathf.Abs(scale.x),Mathf.Abs(scale.z)); float height=Mathf.Max(cap.height*Mathf.Abs(scale.y),radius*2f); return new Bounds(c.transform.TransformPoint(cap.center),new Vector3(radius*2f,height,radius*2f)); } return new Bounds(c.transform.position,new Vector3(c.GetRadius()*2f,c.GetHeight(),c.GetRadius()*2f)); }
  /// <summary>
  /// Distance from the pivot to the capsule bottom, scaled by |y|: centre 0.5, height 2, radius 0.4
  /// gives (0.5-1)·s = -0.5·s. Zero without a capsule.
  /// </summary>
  internal static float GroundOffset(Character c) { var cap=c.GetComponent<CapsuleCollider>(); return cap?(cap.center.y-Mathf.Max(cap.height*.5f,cap.radius))*Mathf.Abs(c.transform.lossyScale.y):0; }
  /// <summary>
  /// Climbs from the first Animator to the direct child of the character root; null when the
  /// Animator sits on the root itself.
  /// </summary>
  internal static Transform Presentation(Character c) { var animator=c.GetComponentInChildren<Animator>(); if(!animator) return null; var child=animator.transform; while(child.parent&&child.parent!=c.transform) child=child.parent; return child!=c.transform&&child.IsChildOf(c.transform)?child:null; }
  internal static Bounds VisualBounds(Character c,Mesh scratch=null,List<Vector3> points=null,bool pawsOnly=false) {
    // The result is in the character's local space; the fallback box stands half its height above
    // the pivot.
    var root=Presentation(c); if(!root) return new Bounds(Vector3.up*c.GetHeight()*.5f,new Vector3(c.GetRadius()*2f,c.GetHeight(),c.GetRadius()*2f));
    // ActivePresentation is needed because activeSelf only reflects each object's own flag.
    var renderers=root.GetComponentsInChildren<Renderer>(true).Where(x=>x.enabled&&(x is SkinnedMeshRenderer||x is MeshRenderer)&&ActivePresentation(x.transform,root)).ToArray(); Bounds result=default; bool first=true;
    // Callers may pass a scratch mesh and vertex list to reuse; a mesh created here is destroyed
    // in the finally block.
    var mesh=scratch; bool ownMesh=scratch==null;
    var vertices=points??new List<Vector3>();
    try {
      foreach(var renderer in renderers) {
        Mesh source;
        if(renderer is SkinnedMeshRenderer skinned&&skinned.sharedMesh) { if(!mesh) mesh=new Mesh(); skinned.BakeMesh(mesh,true); source=mesh; }
        else { var filter=renderer.GetComponent<MeshFilter>(); if(!filter||!filter.sharedMesh) continue; source=filter.sharedMesh; }
        source.GetVertices(vertices);
        // BakeMesh returns mesh vertices in space of the SkinnedMeshRenderer's transform, whereas
        // Transform.position of a skinned child may be an unrelated bind-pose position. Always
        // convert renderer-local points through the world matrix.
        var matrix=c.transform.worldToLocalMatrix*renderer.transform.localToWorldMatrix;
        // Paws-only mode needs per-vertex bone weights and the renderer's bone array; vertices
        // lacking either, or beyond the weight count, are skipped below.
        var skin=pawsOnly&&renderer is SkinnedMeshRenderer sk&&sk.sharedMesh?SkinTopology.Read(sk.sharedMesh).Weights:null;
        var bones=pawsOnly&&renderer is SkinnedMeshRenderer usedBones?usedBones.bones:null;
        for(int i=0;i<vertices.Count;i++) {
          if(pawsOnly && (skin==null||bones==null||i>=skin.Length)) continue;
          // A vertex stays only if its weights on foot-like bones sum to at least 0.7: Foot 0.5
          // plus Toe 0.3 is kept, Foot 0.6 plus Spine 0.4 is dropped.
          if(pawsOnly){ var weight=skin[i]; if(FootWeight(bones,weight.boneIndex0,weight.weight0)+FootWeight(bones,weight.boneIndex1,weight.weight1)+FootWeight(bones,weight.boneIndex2,weight.weight2)+FootWeight(bones,weight.boneIndex3,weight.weight3)<.7f) continue; }
          var point=matrix.MultiplyPoint3x4(vertices[i]);
          if(first){ result=new Bounds(point,Vector3.zero); first=false; } else result.Encapsulate(point);
        }
      }
    } finally { if(ownMesh&&mesh) UnityEngine.Object.Destroy(mesh); }
    // When no vertex survived, paws-only retries with every vertex; otherwise the radius and
    // height box is returned.
    if(first) return pawsOnly?VisualBounds(c,scratch,points,false):new Bounds(Vector3.up*c.GetHeight()*.5f,new Vector3(c.GetRadius()*2f,c.GetHeight(),c.GetRadius()*2f));
    return result;
  }
  /// <summary>
  /// Zero for a non-positive weight, an index past the bone array or a missing bone; names match
  /// case-insensitively.
  /// </summary>
  static float FootWeight(Transform[] bones,int index,float weight){ if(weight<=0||index>=bones.Length||!bones[index]) return 0; var name=bones[index].name; return name.IndexOf("Foot",StringComparison.OrdinalIgnoreCase)<0&&name.IndexOf("Toe",StringComparison.OrdinalIgnoreCase)<0&&name.IndexOf("Hoof",StringComparison.OrdinalIgnoreCase)<0?0:weight; }
  /// <summary>
  /// Flags come from the registered prefab's Rigidbody; without one the body becomes non-kinematic
  /// with gravity, and constraints and interpolation are left unchanged.
  /// </summary>
  internal static void RestorePhysics(Character c) { var body=Body(c); if(!body) return; var prefab=PrefabManager.Instance.GetPrefab(Utils.GetPrefabName(c.gameObject)); var source=prefab?prefab.GetComponent<Rigidbody>():null; body.isKinematic=source&&source.isKinematic; body.useGravity=!source||source.useGravity; if(source) { body.constraints=source.constraints; body.interpolation=source.interpolation; } }
  static bool ActivePresentation(Transform child,Transform root) { for(var t=child;t&&t!=root;t=t.parent) if(!t.gameObject.activeSelf) return false; return true; }
  internal static Vector3 NormalVisualSize(Character c) {
    var bounds=VisualBounds(c); var passenger=c.GetComponent<Passenger>();
    // The divisor is clamped at 0.2; size 2 at scale 1 with factor 0.5 gives 4.
    float presentation=passenger?passenger.PresentationFactor:1f; return Vector3.Scale(bounds.size,c.transform.lossyScale)/Mathf.Max(.2f,presentation);
  }
}
}

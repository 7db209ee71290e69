/*
 * Works out where a point lies against a ship's hull and deck, skipping objects whose name path
 * starts with "Beastferry" and colliders belonging to characters. Surface first asks a HullSurface
 * component cached on the ship. If that fails, it raycasts the hull colliders. It then refines the
 * height against readable rendered mesh triangles. Points are in the ship's local space.
 */
using System;using System.Linq;
namespace Ellavex.Beastferry;
internal static class Deck {
internal static float Distance(Ship ship,UnityEngine.Vector3 point){
var hull=ship.GetComponentsInChildren<UnityEngine.Collider>(true).Where(c=>c.enabled&&!c.isTrigger&&!Generated(c.transform,ship.transform)&&!c.GetComponentInParent<Character>());
// Bounds are axis-aligned boxes, so this is an approximate distance. When no collider qualifies,
// it falls back to the distance from the ship's origin.
var deck=float.PositiveInfinity;foreach(var item in hull)deck=UnityEngine.Mathf.Min(deck,UnityEngine.Vector3.Distance(point,item.bounds.ClosestPoint(point)));return float.IsInfinity(deck)?UnityEngine.Vector3.Distance(point,ship.transform.position):deck;
}
/// <summary>
/// Walks from child up to root, excluding root, and matches names case-sensitively.
/// </summary>
internal static bool Generated(UnityEngine.Transform child,UnityEngine.Transform root){for(var t=child;t&&t!=root;t=t.parent)if(t.name.StartsWith("Beastferry",StringComparison.Ordinal))return true;return false;}
internal static UnityEngine.Vector3 Surface(Ship ship,UnityEngine.Vector3 proposed){
// The HullSurface is added and prepared only on first use, then reused on later calls.
var cached=ship.GetComponent<HullSurface>();if(!cached){cached=ship.gameObject.AddComponent<HullSurface>();cached.Prepare(ship.transform);}if(cached.Try(proposed,out var accepted))return accepted;
var hull=ship.GetComponentsInChildren<UnityEngine.Collider>(true).Where(c=>!Generated(c.transform,ship.transform)&&!c.GetComponentInParent<Character>()&&!c.GetComponentInParent<Container>());
var fallback=TrySurface(ship.transform,hull,proposed,out var surface)?surface:proposed;
return VisibleSurface(ship.transform,fallback);
}
internal static UnityEngine.Vector3 VisibleSurface(UnityEngine.Transform boat,UnityEngine.Vector3 proposed){
// Starting best at 0.5 means a mesh height is accepted only within 0.5 units of the proposed y.
// Otherwise proposed is returned unchanged.
var best=0.5f;var result=proposed;
foreach(var filter in boat.GetComponentsInChildren<UnityEngine.MeshFilter>()){
var renderer=filter.GetComponent<UnityEngine.MeshRenderer>();var mesh=filter.sharedMesh;if(!renderer||!renderer.enabled||!mesh||!mesh.isReadable||Generated(filter.transform,boat)||filter.GetComponentInParent<Container>())continue;
var vertices=mesh.vertices;var triangles=mesh.triangles;var matrix=boat.worldToLocalMatrix*filter.transform.localToWorldMatrix;
// Triangles whose normal has a y part below 0.6 are skipped, so walls and steep faces are never
// used.
for(int index=0;index+2<triangles.Length;index+=3){var a=matrix.MultiplyPoint3x4(vertices[triangles[index]]);var b=matrix.MultiplyPoint3x4(vertices[triangles[index+1]]);var c=matrix.MultiplyPoint3x4(vertices[triangles[index+2]]);if(UnityEngine.Vector3.Cross(b-a,c-a).normalized.y<0.6f)continue;
// A near-zero denominator means the triangle is edge-on in the XZ plane, so it has no usable
// barycentric weights.
float denominator=(b.z-c.z)*(a.x-c.x)+(c.x-b.x)*(a.z-c.z);if(UnityEngine.Mathf.Abs(denominator)<0.0000001f)continue;
// Barycentric weights in XZ. For example, with a=(0,1,0), b=(1,1,0), c=(0,1,1) and point
// (0.2,_,0.2), the denominator is 1, wa is 0.6, wb is 0.2 and the third weight is 0.2, so the
// point lies inside.
float wa=((b.z-c.z)*(proposed.x-c.x)+(c.x-b.x)*(proposed.z-c.z))/denominator;float wb=((c.z-a.z)*(proposed.x-c.x)+(a.x-c.x)*(proposed.z-c.z))/denominator;if(wa<0||wb<0||wa+wb>1)continue;
// Interpolates the triangle's height and lifts it by 0.005. In the example, y is 1.005, and a
// proposed y of 1.3 gives a distance of 0.295, which is accepted.
float y=wa*a.y+wb*b.y+(1-wa-wb)*c.y+0.005f;float distance=UnityEngine.Mathf.Abs(y-proposed.y);if(distance>=best)continue;best=distance;result.y=y;
}
}
return result;
}
internal static bool TrySurface(UnityEngine.Transform boat,System.Collections.Generic.IEnumerable<UnityEngine.Collider> colliders,UnityEngine.Vector3 proposed,out UnityEngine.Vector3 surface){
// The ray starts 6 units above along the boat's up axis and reaches 12, so it covers hits from 6
// above to 6 below the proposed height.
surface=proposed;float best=float.PositiveInfinity;bool found=false;var ray=new UnityEngine.Ray(boat.TransformPoint(proposed+UnityEngine.Vector3.up*6f),-boat.up);
// Keeps the upward-facing hit closest to the proposed height, keeps the proposed x and z, and
// returns false when nothing qualifies.
foreach(var collider in colliders){if(!collider||!collider.enabled||collider.isTrigger||!collider.Raycast(ray,out var hit,12f)||UnityEngine.Vector3.Dot(hit.normal,boat.up)<0.6f)continue;var local=boat.InverseTransformPoint(hit.point);float distance=UnityEngine.Mathf.Abs(local.y-proposed.y);if(distance>=best)continue;best=distance;surface=new UnityEngine.Vector3(proposed.x,local.y+0.005f,proposed.z);found=true;}
return found;
}}

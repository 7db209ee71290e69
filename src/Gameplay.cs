/*
 * Adds per-boat passenger mooring, passenger-panel access, owned-object cleanup and
 * camera-occlusion fading. BoatLayout joins Transport.Boats in Awake and leaves it in OnDestroy,
 * while its Tick is driven from outside. On non-dedicated peers, Tick builds one interactable
 * Mooring near slot 0. Where this peer may write the ship's ZDO, Tick also cleans occupants,
 * clears the gangway flag and runs food upkeep. CameraFade swaps renderers to translucent material
 * copies while they block the camera's view of the local player, then restores them.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
namespace Ellavex.Beastferry {
internal sealed class BoatLayout:MonoBehaviour{
 internal Ship Ship;
 GameObject anchor;
 void Awake(){Ship=GetComponent<Ship>();Transport.Boats.Add(this);Piece piece=GetComponent<Piece>();if(piece)piece.m_canBeRemoved=true;}
 internal void Tick(){
  if(!Ship||!Ship.GetComponent<ZNetView>()||!Ship.GetComponent<ZNetView>().IsValid())return;
  BoatProfile profile=Native.BoatProfile(Ship);
  if(profile==null)return;
  // Built once per boat, only on peers that render, offset from the first slot's position; later
  // ticks skip it because anchor stays set.
  if(!ZNet.instance.IsDedicated()&&!anchor){
   SlotProfile slot=profile.slots[0];
   anchor=Decoration.Root(transform,"Beastferry passenger mooring",State.Vec(slot.position)+new Vector3(.3f,.1f,-.5f),Quaternion.identity);
   Decoration.Ring(anchor.transform,Vector3.zero);
   BoxCollider c=anchor.AddComponent<BoxCollider>();c.size=new Vector3(.4f,.35f,.4f);c.isTrigger=true;
   anchor.layer=LayerMask.NameToLayer("piece");
   anchor.AddComponent<Mooring>().Ship=Ship;
  }
  ZDO z=Ship.GetComponent<ZNetView>().GetZDO();
  // Writes only when this is the server and no remote lease covers the ZDO, or when
  // RemoteAuthority grants write access.
  if((ZNet.instance.IsServer()&&!RemoteAuthority.Leased(z.m_uid))||RemoteAuthority.CanWrite(z)){
   Transport.Clean(State.Occupants(z),z);
   // Writes only when the flag is set, so ticks do not repeat an unchanged write.
   if(z.GetBool(State.Gangway,false))State.Write(z,()=>z.Set(State.Gangway,false));
   if(Plugin.Manger.Value)Food.EnsureManger(Ship);
   Food.Auto(Ship);
  }
 }
 void OnDestroy(){
  if(anchor)Destroy(anchor);
  Transport.Boats.Remove(this);
 }
}
internal sealed class Mooring:MonoBehaviour,Hoverable,Interactable{
 internal Ship Ship;
 public string GetHoverName()=>"Beastferry";
 public float GetHoverOffset()=>0f;
 public string GetHoverText()=>"Beastferry\n[<color=yellow>$KEY_Use</color>] "+Text.T("Passagers","Passengers");
 /// <summary>
 /// Only a tap by the local player opens the panel; holds and other humanoids return false.
 /// </summary>
 public bool Interact(Humanoid user,bool hold,bool alt){if(hold||user!=Player.m_localPlayer)return false;PassengerPanel.Open(Ship);return true;}
 public bool UseItem(Humanoid user,ItemDrop.ItemData item)=>false;
}
internal sealed class GeneratedResources:MonoBehaviour{
 internal readonly List<Object> Owned=new List<Object>();
 void OnDestroy(){foreach(Object o in Owned)if(o)Destroy(o);Owned.Clear();}
}
internal sealed class CameraFade:MonoBehaviour{
 /// <summary>
 /// next limits Update to one check per 0.15 s of unscaled time, and clearSince marks when the view
 /// last became clear.
 /// </summary>
 readonly List<Entry> entries=new List<Entry>();float clearSince=-1f,next;bool fading;Renderer[] visible=System.Array.Empty<Renderer>();
 sealed class Entry{internal Renderer Renderer;internal Material[] Original;internal Material[] Faded;internal bool Active;}
 void Awake()=>visible=GetComponentsInChildren<Renderer>().Where(r=>r.enabled).ToArray();
 void Update(){
  if(Time.unscaledTime<next)return;next=Time.unscaledTime+.15f;
  Camera camera=Camera.main;Player player=Player.m_localPlayer;
  if(Plugin.TransparencyLocal.Value&&camera&&player&&Obstructs(camera.transform.position,player.GetEyePoint())){
   fading=true;clearSince=-1f;
  }else if(fading){
   if(clearSince<0)clearSince=Time.unscaledTime;
   // Fading ends only after more than 0.5 s clear: a view cleared at 10.0 stays faded until a
   // check after 10.5. Fading ends at once if the option is off.
   if(!Plugin.TransparencyLocal.Value ||Time.unscaledTime-clearSince>.5f){fading=false;clearSince=-1f;}
  }
  bool target=fading;
  // Entries are captured once, when fading first starts. They include this object's renderers plus
  // those of passengers on the same boat whose decoration is this object.
  if(target&&entries.Count==0){
   List<Renderer> renderers=new List<Renderer>(visible);
   Ship boat=GetComponentInParent<Ship>();
   if(boat)foreach(Passenger other in Transport.Passengers)if(other&&other.Record?.Boat==boat.GetComponent<ZNetView>().GetZDO().m_uid&&other.decoration==gameObject)
    renderers.AddRange(other.GetComponentsInChildren<Renderer>());
   foreach(Renderer renderer in renderers.Distinct()){
    Entry entry=new Entry{Renderer=renderer,Original=renderer.sharedMaterials};
    entry.Faded=entry.Original.Select(Make).ToArray();entries.Add(entry);
   }
  }
  foreach(Entry entry in entries)if(entry.Renderer){
   // When other code replaced the materials while faded, the old copies are discarded and the
   // current set is recaptured. Active is reset so the next step reapplies the fade.
   if(entry.Active&&!entry.Renderer.sharedMaterials.SequenceEqual(entry.Faded)){
    foreach(Material material in entry.Faded)if(material)Destroy(material);
    entry.Original=entry.Renderer.sharedMaterials;entry.Faded=entry.Original.Select(Make).ToArray();entry.Active=false;
   }
   if(entry.Active!=target){entry.Renderer.sharedMaterials=target?entry.Faded:entry.Original;entry.Active=target;}
  }
 }
 bool Obstructs(Vector3 a,Vector3 b){
  Vector3 delta=b-a;float distance=delta.magnitude;if(distance<.01f)return false;Ray ray=new Ray(a,delta/distance);
  // While fading, the bounds grow by 0.3 so the fade does not flicker at the edge. A hit closer
  // than the eye means a renderer lies between the camera and the eye.
  foreach(Renderer r in visible)if(r){Bounds bounds=r.bounds;if(fading)bounds.Expand(.3f);if(bounds.IntersectRay(ray,out float hit)&&hit<distance)return true;}
  return false;
 }
 /// <summary>
 /// Copies the material and applies transparent blend settings: alpha 0.25, source-alpha blending,
 /// no depth write and render queue 3000.
 /// </summary>
 static Material Make(Material source){
  Material material=new Material(source);
  if(material.HasProperty("_Color")){Color color=material.color;color.a=.25f;material.color=color;}
  material.SetFloat("_Mode",2);material.SetOverrideTag("RenderType","Transparent");material.DisableKeyword("_ALPHATEST_ON");material.DisableKeyword("_ALPHAPREMULTIPLY_ON");
  material.SetInt("_SrcBlend",(int)UnityEngine.Rendering.BlendMode.SrcAlpha);material.SetInt("_DstBlend",(int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
  material.SetInt("_ZWrite",0);material.EnableKeyword("_ALPHABLEND_ON");material.renderQueue=3000;return material;
 }
 /// <summary>
 /// Originals go back only if the faded set is still applied, and the copies are destroyed in every
 /// case.
 /// </summary>
 void OnDestroy(){foreach(Entry entry in entries){if(entry.Renderer&&entry.Active&&entry.Renderer.sharedMaterials.SequenceEqual(entry.Faded))entry.Renderer.sharedMaterials=entry.Original;foreach(Material material in entry.Faded)if(material)Destroy(material);}entries.Clear();}
}
}

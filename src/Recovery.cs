/*
 * Rescues stuck tamed animals and runs transport actions, either directly or by lending ZDO
 * ownership to the requesting client. Recovery.Release clears the animal's stored transport state
 * and removes it from boat seat indexes. It then restores physics, sets the animal to follow the
 * player and places it at a landing point or in front of the player. On the server,
 * RemoteAuthority.Begin vets a request through Admit, hands ownership of the animal, boat and any
 * manger stock to the sender, and sends a grant. The client queues the grant, runs Execute from
 * Tick once it owns every granted ZDO, and acknowledges with the resulting state. The server's
 * Tick finishes the lease once that state has replicated back, or after 12 seconds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
namespace Ellavex.Beastferry;

internal static class Recovery
{
 /// <summary>
 /// Picks the closest candidate by squared distance, which gives the same order as true distance
 /// without a square root, and returns null when no tamed, living, stuck animal the player may
 /// access is within RescueRange.
 /// </summary>
 internal static Character Nearest(Player actor)=>Character.GetAllCharacters().Where(c=>c&&!c.IsPlayer()&&c.IsTamed()&&!c.IsDead()&&Stuck(c)&&Vector3.Distance(c.transform.position,actor.transform.position)<=Plugin.RescueRange.Value&&Integrations.AnimalAccess(c,actor.GetPlayerID())).OrderBy(c=>(c.transform.position-actor.transform.position).sqrMagnitude).FirstOrDefault();
 /// <summary>
 /// With no local player or no candidate, only the status text and a centre message are set.
 /// Otherwise a Rescue request goes out with a null boat, because the boat is taken from the
 /// animal's record later.
 /// </summary>
 internal static void RequestNearest(){var a=Player.m_localPlayer;var c=a?Nearest(a):null;if(!c){PassengerPanel.Status=Text.Get("missing");if(a)a.Message(MessageHud.MessageType.Center,PassengerPanel.Status);return;}Network.Send(null,c,ActionKind.Rescue);}
 internal static string Release(Character c,Player actor)
 {
  // A client may proceed only while a delegated grant is executing and covers this animal's ZDO,
  // which the client must also own. The server skips that check.
  if(!ZNet.instance||!ZNet.instance.IsServer()&&!RemoteAuthority.CanWrite(c.GetComponent<ZNetView>().GetZDO())||!actor||actor.IsDead()||actor.IsTeleporting())return"denied";
  if(!c||c.IsPlayer()||c.IsDead()||!c.IsTamed())return"tame";
  if(Vector3.Distance(c.transform.position,actor.transform.position)>Plugin.RescueRange.Value)return"range";
  if(!Integrations.AnimalAccess(c,actor.GetPlayerID()))return"denied";
  if(c.HaveRider()||Food.Busy(c)||Integrations.InventoryBusy(c))return"busy";
  var v=c.GetComponent<ZNetView>();if(!v||!v.IsValid())return"missing";
  // The record is null when the animal has no stored transport state, and then no boat permission
  // is checked.
  var z=v.GetZDO();var record=State.Read(z);var boat=record!=null?Native.Boat(record.Boat):null;
  if(boat&&!Integrations.BoatAccess(boat,actor.GetPlayerID(),true))return"denied";
  Vector3 p;var dry=Landing.Search(null,c,actor.GetPlayerID(),out p,out var reason);
  // Without a dry landing the animal goes 3 units ahead of the player and 1 up, and the result
  // becomes "rescued_water".
  if(!dry)p=actor.transform.position+actor.transform.forward*3f+Vector3.up;
  if(!Integrations.Ward(actor.GetPlayerID(),p))return"denied";
  // Ownership is taken before the state fields are written.
  z.SetOwner(ZDOMan.GetSessionID());
  // Resets every transport field. The birth flag becomes true only when the pregnancy tick value
  // is nonzero.
  State.Write(z,()=>{z.Set(State.Key,"");z.Set(PersistentLinks.AnimalBoat,"");z.Set(State.Rescue,false);z.Set(State.Birth,z.GetLong(ZDOVars.s_pregnant,0L)!=0L);z.Set(State.Scale,1f);z.Set(State.CageVolume,Vector3.zero);z.Set(State.CageCenter,Vector3.zero);z.Set(State.LayoutRevision,0);});
  // Seat entries are dropped from every boat Transport tracks. The next line covers a recorded
  // boat whose ZDO exists even if it is not tracked. Repeats are harmless because RemoveSeat
  // returns early when no slot matches.
  foreach(var known in Transport.Boats.ToArray())if(known&&known.Ship)RemoveSeat(known.Ship.GetComponent<ZNetView>().GetZDO(),z.m_uid);
  if(record!=null){var old=ZDOMan.instance.GetZDO(record.Boat);if(old!=null)RemoveSeat(old,z.m_uid);}
  Transport.Bind(c).ReleaseLocal();Native.RestorePhysics(c);
  // Sleep is cleared in the AI, the ZDO and the animator, and every peer is asked to wake the
  // animal, so no copy keeps it asleep.
  var ai=c.GetComponent<MonsterAI>();if(ai){ai.m_sleeping=false;z.Set(ZDOVars.s_sleeping,false);var animator=c.GetComponent<ZSyncAnimation>();if(animator)animator.SetBool("sleeping",false);v.InvokeRPC(ZNetView.Everybody,"RPC_Wakeup");}
  c.SetRun(false);c.SetMoveDir(Vector3.zero);if(c.GetComponent<BaseAI>())c.GetComponent<BaseAI>().StopMoving();
  Native.SetFollow(c,actor.gameObject);z.Set(ZDOVars.s_follow,actor.GetPlayerName());
  // Lowering by the ground offset puts the animal's base at p, and only the player's yaw is kept,
  // so the animal stands upright.
  c.transform.SetPositionAndRotation(p-Vector3.up*Native.GroundOffset(c),Quaternion.Euler(0f,actor.transform.eulerAngles.y,0f));
  // The rigidbody is moved with the transform and its velocities are zeroed, so no leftover motion
  // carries it off the landing point.
  var body=Native.Body(c);if(body){body.position=c.transform.position;body.rotation=c.transform.rotation;body.linearVelocity=Vector3.zero;body.angularVelocity=Vector3.zero;body.WakeUp();}
  // Only dry landings are reserved, sized by half the envelope's width.
  z.SetPosition(c.transform.position);z.SetRotation(c.transform.rotation);if(dry)Landing.Reserve(p,Native.Envelope(c).extents.x);
  Plugin.Instance.Logger.LogInfo($"Explicit rescue animal={z.m_uid} boat={record?.Boat} dryLanding={dry} destination={p}");
  return dry?"rescued":"rescued_water";
 }
 private static void RemoveSeat(ZDO boat,ZDOID animal)
 {
  // Removes every slot mapped to this animal and writes the index only if something changed. A
  // read or write exception is logged and the boat's index stays as it was.
  try{var seats=State.Occupants(boat);var slots=seats.Where(s=>s.Value==animal).Select(s=>s.Key).ToArray();if(slots.Length==0)return;foreach(var slot in slots)seats.Remove(slot);State.WriteSeats(boat,seats);}catch(Exception exception){Plugin.Instance.Logger.LogWarning($"Recovery retained unreadable boat index {boat.m_uid}: {exception.Message}");}
 }
 /// <summary>
 /// An animal counts as stuck when its view is valid and it is recorded aboard, flagged for rescue,
 /// or frozen with a kinematic body and gravity off.
 /// </summary>
 internal static bool Stuck(Character c){var view=c.GetComponent<ZNetView>();var body=Native.Body(c);return view&&view.IsValid()&&(State.Aboard(c)||view.GetZDO().GetBool(State.Rescue,false)||(body&&body.isKinematic&&!body.useGravity));}
}

internal static class RemoteAuthority
{
 internal const string GrantRpc="Beastferry_Execute_v1",AckRpc="Beastferry_Executed_v1";
 /// <summary>
 /// Peer and Resources are used on the server when the lease finishes. Result, AnimalState and
 /// Seats are filled by the first acknowledgement. Allowed lists the ZDOs that may be written
 /// during execution.
 /// </summary>
 private sealed class Grant{internal long Peer,Player;internal string Token="";internal ZDOID Boat,Animal,Stock;internal ActionKind Action;internal float Until;internal string Result="";internal string AnimalState="",Seats="";internal string[] Resources=Array.Empty<string>();internal readonly HashSet<ZDOID> Allowed=new HashSet<ZDOID>();}
 /// <summary>
 /// Leases are keyed by sender and token on the server, and incoming grants by token on the client.
 /// A token in executed is never run again, and current is set only while Execute runs.
 /// </summary>
 private static ZRoutedRpc rpc;private static Grant current;private static readonly Dictionary<string,Grant> leases=new Dictionary<string,Grant>();
 private static readonly Dictionary<string,Grant> incoming=new Dictionary<string,Grant>();private static readonly HashSet<string> executed=new HashSet<string>();
 internal static bool Executing=>current!=null;
 internal static bool Leased(ZDOID id)=>leases.Values.Any(g=>g.Allowed.Contains(id));
 internal static bool Inflight(long peer,string token)=>leases.ContainsKey(peer+":"+token);
 /// <summary>
 /// Health is read from the ZDO, falling back to stored max health and then to the prefab's health.
 /// It must be finite and above zero.
 /// </summary>
 internal static bool Alive(ZDO z){var prefab=ZNetScene.instance.GetPrefab(z.GetPrefab());var c=prefab?prefab.GetComponent<Character>():null;if(!c)return false;var health=z.GetFloat(ZDOVars.s_health,z.GetFloat(ZDOVars.s_maxHealth,c.m_health));return Profiles.Finite(health)&&health>0f;}
 internal static bool CanWrite(ZDO z)=>current!=null&&current.Allowed.Contains(z.m_uid)&&z.IsOwner();
 /// <summary>
 /// Food objects created during a delegated execution join the grant, so later writes to them pass
 /// CanWrite.
 /// </summary>
 internal static void Created(ZDO z){if(current!=null&&z.IsOwner()&&z.GetPrefab()==Food.Prefab.GetStableHashCode())current.Allowed.Add(z.m_uid);}
 /// <summary>
 /// Resolves the acting player's ZDO. A local sender must be the living local player with the same
 /// ID. A remote peer's character must be owned by that peer, carry the player ID and be alive.
 /// </summary>
 internal static bool Actor(long sender,long player,out ZDO z)
 {
  z=null;if(!ZNet.instance||ZDOMan.instance==null||sender==0||player==0)return false;
  if(sender==ZDOMan.GetSessionID()){var local=Player.m_localPlayer;if(!local||local.GetPlayerID()!=player||local.IsDead()||local.IsTeleporting())return false;z=local.GetComponent<ZNetView>().GetZDO();}
  else{var peer=ZNet.instance.GetPeer(sender);z=peer==null?null:ZDOMan.instance.GetZDO(peer.m_characterID);if(z==null||z.GetOwner()!=sender||z.GetLong(ZDOVars.s_playerID,0L)!=player||!Alive(z))return false;}
  return z!=null&&State.Finite(z.GetPosition());
 }
 /// <summary>
 /// For animal A, requested boat B and recorded boat C this gives "a:A", "b:B", "b:C". Without a
 /// record C equals B and is deduplicated, and entries for an empty boat ID are dropped.
 /// </summary>
 internal static string[] Resources(ZDOID boat,ZDOID animal){var record=State.Read(ZDOMan.instance.GetZDO(animal));return new[]{"a:"+animal,"b:"+boat,"b:"+(record?.Boat??boat)}.Where(r=>r!="b:"+ZDOID.None).Distinct().ToArray();}
 /// <summary>
 /// Returns an empty string when the request may go ahead, otherwise the refusal code.
 /// </summary>
 internal static string Admit(long sender,long player,ZDOID boatId,ZDOID animalId,ActionKind action)
 {
  if(!Actor(sender,player,out var actor)) return "denied";
  var animal=ZDOMan.instance.GetZDO(animalId);var boat=ZDOMan.instance.GetZDO(boatId);
  if(animal==null)return "missing";
  if(!animal.GetBool(ZDOVars.s_tamed,false)||!Alive(animal))return "tame";
  float range=action==ActionKind.Rescue?Plugin.RescueRange.Value:Plugin.BoardRange.Value;
  if(Vector3.Distance(actor.GetPosition(),animal.GetPosition())>range)return "range";
  // A rescue ignores the requested boat and uses the recorded one, which may be null.
  if(action==ActionKind.Rescue)boat=ZDOMan.instance.GetZDO(State.Read(animal)?.Boat??ZDOID.None);
  else if(boat==null||!PersistentLinks.IsBoat(boat))return "missing";
  if(!Integrations.RecordAccess(animal,player,false)||boat!=null&&!Integrations.RecordAccess(boat,player,true))return "denied";
  if(action!=ActionKind.Rescue&&boat!=null&&Vector3.Distance(actor.GetPosition(),boat.GetPosition())>Plugin.BoardRange.Value+45f)return "range";
  // The anchor is demanded only when both the plugin setting and the integration require it.
  if(action!=ActionKind.Rescue&&boat!=null&&Plugin.RequireAnchor.Value&&Integrations.AnchorRequired&&!boat.GetBool("VS_anchored",false))return "anchor";
  // The animal is busy while a feeding token is set and its end time in ticks is still ahead.
  var feed=animal.GetString(Food.Token,"");if(feed.Length>0&&animal.GetLong(Food.Until,0L)>ZNet.instance.GetTime().Ticks)return "busy";
  return "";
 }
 internal static string Begin(long sender,long player,string token,ZDOID boat,ZDOID animal,ActionKind action,string[] resources)
 {
  string reply=Admit(sender,player,boat,animal,action);if(reply.Length>0)return reply;
  if(action==ActionKind.Rescue)boat=State.Read(ZDOMan.instance.GetZDO(animal))?.Boat??ZDOID.None;
  if(ZDOMan.instance.GetZDO(boat)==null)boat=ZDOID.None;
  // The server lease lasts 12 seconds and the client keeps its copy of the grant for 8, so the
  // client gives up first.
  var grant=new Grant{Peer=sender,Player=player,Token=token,Boat=boat,Animal=animal,Action=action,Until=Time.realtimeSinceStartup+12f,Resources=resources};
  grant.Allowed.Add(animal);if(boat!=ZDOID.None&&ZDOMan.instance.GetZDO(boat)!=null)grant.Allowed.Add(boat);
  var targetBoat=ZDOMan.instance.GetZDO(boat);
  // The manger stock is checked for existence and use before any ownership changes, so a refusal
  // leaves ownership untouched.
  if(action==ActionKind.Manger&&targetBoat!=null){grant.Stock=targetBoat.GetZDOID(Food.MangerId);var stock=ZDOMan.instance.GetZDO(grant.Stock);if(stock==null)return"missing";if(stock.GetInt(ZDOVars.s_inUse,0)!=0)return"busy";grant.Allowed.Add(grant.Stock);}
  // Ownership of each granted ZDO moves to the sender and is force-sent, so the client holds
  // current data before it executes.
  leases[sender+":"+token]=grant;foreach(var id in grant.Allowed){var z=ZDOMan.instance.GetZDO(id);z.SetOwner(sender);ZDOMan.instance.ForceSendZDO(sender,id);}
  // Field order must match the reads in Receive.
  var p=new ZPackage();p.Write(ZNet.instance.GetWorldUID());p.Write(token);p.Write(player);p.Write(boat);p.Write(animal);p.Write(grant.Stock);p.Write((int)action);rpc.InvokeRoutedRPC(sender,GrantRpc,p);
  Plugin.Instance.Logger.LogInfo($"Transport delegated action={action} boat={boat} animal={animal} peer={sender}");return "delegated";
 }
 internal static void Register(ZRoutedRpc owner)
 {
  rpc=owner;
  owner.Register<ZPackage>(GrantRpc,new Action<long,ZPackage>(Receive));
  owner.Register<ZPackage>(AckRpc,new Action<long,ZPackage>(Acknowledge));
 }
 private static void Receive(long sender,ZPackage p)
 {
  // Only packets from the server peer of at most 512 bytes are read, and the server never handles
  // its own grants.
  if(!ZNet.instance||ZNet.instance.IsServer()||sender!=ZNet.instance.GetServerPeer()?.m_uid||p.Size()>512)return;
  try{
  if(p.ReadLong()!=ZNet.instance.GetWorldUID())return;
  var grant=new Grant{Token=p.ReadString(),Player=p.ReadLong(),Boat=p.ReadZDOID(),Animal=p.ReadZDOID(),Stock=p.ReadZDOID(),Action=(ActionKind)p.ReadInt(),Until=Time.realtimeSinceStartup+8f};
  // Drops packets with trailing bytes, tokens that are not 32-digit GUIDs or not pending on this
  // client, undefined actions, and tokens already queued or run.
  if(p.GetPos()!=p.Size()||!Guid.TryParseExact(grant.Token,"N",out _)||!Network.Pending(grant.Token)||!Enum.IsDefined(typeof(ActionKind),grant.Action)
    ||executed.Contains(grant.Token)||incoming.ContainsKey(grant.Token))return;
  grant.Allowed.Add(grant.Animal);if(grant.Boat!=ZDOID.None)grant.Allowed.Add(grant.Boat);if(grant.Stock!=ZDOID.None)grant.Allowed.Add(grant.Stock);
  // At most 32 grants wait at once, and further ones are dropped without a reply.
  if(incoming.Count<32)incoming[grant.Token]=grant;
  }catch(Exception exception){Plugin.Instance.Logger.LogWarning("Transport execution packet rejected: "+exception.GetType().Name);}
 }
 internal static string Execute(Ship ship,Character animal,Player actor,ActionKind action)
 {
  if(!actor||actor.IsDead()||actor.IsTeleporting()||!animal||!Integrations.AnimalAccess(animal,actor.GetPlayerID()))return"denied";
  // Rescue goes to Release before any boat check, because rescued animals may have no loaded ship.
  if(action==ActionKind.Rescue)return Recovery.Release(animal,actor);
  if(!ship||!Integrations.BoatAccess(ship,actor.GetPlayerID(),true))return"denied";
  if(Food.Busy(animal)||Integrations.InventoryBusy(animal))return"busy";
  switch(action)
  {
   case ActionKind.Board:return Transport.Board(ship,animal,actor);
   case ActionKind.Land:return Transport.Land(ship,animal,actor);
   case ActionKind.Cage:case ActionKind.Direct:return Transport.Mode(ship,animal,actor,action==ActionKind.Cage);
   case ActionKind.Feed:return Food.FeedPlayer(ship,animal,actor);
   case ActionKind.Manger:return Food.FeedManger(ship,animal,actor);
   default:return "invalid";
  }
 }
 internal static void Tick()
 {
  if(!ZNet.instance||rpc==null)return;
  foreach(var grant in incoming.Values.ToArray())
  {
   var result="missing";bool expired=Time.realtimeSinceStartup>grant.Until;
   var localPlayer=Player.m_localPlayer;var animalCharacter=Native.Animal(grant.Animal);var grantedBoat=Native.Boat(grant.Boat);
   if(!expired)
   {
    // A live grant waits for the plugin, the player, the animal and, except for rescues, the boat.
    if(!Plugin.Ready||!localPlayer||!animalCharacter||grant.Action!=ActionKind.Rescue&&!grantedBoat)continue;
    // Execution also waits until every granted ZDO has arrived and is owned here.
    if(grant.Allowed.Any(id=>{var z=ZDOMan.instance.GetZDO(id);return z==null||!z.IsOwner();}))continue;
   }
   // The token is marked executed before running, so even a throwing action is never retried.
   incoming.Remove(grant.Token);executed.Add(grant.Token);
   // An expired grant or one for another player is not run, but it is still acknowledged as
   // "missing".
   if(!expired&&localPlayer&&animalCharacter&&localPlayer.GetPlayerID()==grant.Player)
   {
    try{current=grant;result=Execute(grantedBoat,animalCharacter,localPlayer,grant.Action);}
    catch(Exception exception){result="invalid";Plugin.Instance.Logger.LogWarning("Transport delegated execution failed: "+exception);}
    finally{current=null;}
   }
   // Granted ZDOs are sent back so the server can compare them with the acknowledgement.
   foreach(var id in grant.Allowed)ZDOMan.instance.ForceSendZDO(ZNet.instance.GetServerPeer().m_uid,id);
   var ack=new ZPackage();ack.Write(grant.Token);ack.Write(result);ack.Write(ZDOMan.instance.GetZDO(grant.Animal)?.GetString(State.Key,"")??"");ack.Write(ZDOMan.instance.GetZDO(grant.Boat)?.GetString(State.Seats,"")??"");
   rpc.InvokeRoutedRPC(ZNet.instance.GetServerPeer().m_uid,AckRpc,ack);
  }
  foreach(var pair in leases.ToArray())
  {
   var grant=pair.Value;var expired=Time.realtimeSinceStartup>grant.Until;
   if(!expired)
   {
    // The server finishes only after an acknowledgement and once its own animal state and seat
    // index match the acknowledged strings.
    if(grant.Result.Length==0)continue;
    if(ZDOMan.instance.GetZDO(grant.Animal)?.GetString(State.Key,"")!=grant.AnimalState)continue;
    if(grant.Boat!=ZDOID.None&&ZDOMan.instance.GetZDO(grant.Boat)?.GetString(State.Seats,"")!=grant.Seats)continue;
   }
   // An expired lease reports "timeout" whatever was acknowledged.
   leases.Remove(pair.Key);var result=expired?"timeout":grant.Result;
   Plugin.Instance.Logger.LogInfo($"Transport action={grant.Action} boat={grant.Boat} animal={grant.Animal} result={result} delegated=True");
   Network.FinishRemote(grant.Peer,grant.Token,result,grant.Resources);
  }
 }
 private static void Acknowledge(long sender,ZPackage p)
 {
  if(!ZNet.instance||!ZNet.instance.IsServer()||p.Size()>12288)return;
  try{
  var token=p.ReadString();var result=p.ReadString();var animal=p.ReadString();var seats=p.ReadString();
  // Accepts only the first acknowledgement for a lease from that same sender, within the length
  // limits.
  if(p.GetPos()!=p.Size()||!leases.TryGetValue(sender+":"+token,out var grant)||grant.Result.Length>0||result.Length==0||result.Length>32||animal.Length>4096||seats.Length>4096)return;
  grant.Result=result;grant.AnimalState=animal;grant.Seats=seats;
  }catch(Exception exception){Plugin.Instance.Logger.LogWarning("Transport acknowledgement rejected: "+exception.GetType().Name);}
 }
 internal static void Clear(ZRoutedRpc owner)
 {
  // Detaches both RPCs and drops all leases, queued grants, executed tokens and the running grant.
  Network.Detach(owner,GrantRpc,AckRpc);leases.Clear();incoming.Clear();executed.Clear();current=null;rpc=null;
 }
}

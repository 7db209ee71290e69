/*
 * Moves tamed creatures on and off ships and keeps their shared state consistent. Tick is the
 * periodic driver. It attaches Passenger components to aboard or rescued characters and BoatLayout
 * components to profiled ships, then ticks them, with the server doing authority work and clients
 * running only owned rescues. Candidate, Board, Land and Mode each return a short reason code:
 * Board writes a PassengerRecord plus the boat's seat map, and Land or ReleaseBoat undo it. A
 * ZDO-destroyed hook, kept on the current ZDOMan, frees seats and releases occupants when a boat
 * or passenger disappears, and End tears down all of this state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
namespace Ellavex.Beastferry;
internal static class Transport {
 /// <summary>
 /// Components currently being driven; entries can be destroyed Unity objects, so readers check
 /// truthiness before use.
 /// </summary>
 internal static readonly HashSet<Passenger> Passengers=new();
 internal static readonly HashSet<BoatLayout> Boats=new();
 /// <summary>
 /// Real-time deadlines: next gates the whole tick to once per second, nextBoats gates the ship
 /// scan to every five seconds.
 /// </summary>
 static float next,nextBoats;
 /// <summary>
 /// ZDOMan whose destroy event is hooked; compared by reference so a new session's manager gets the
 /// handler moved to it.
 /// </summary>
 static ZDOMan manager;
 internal static void Tick(){
  // Runs before the Ready/Ending gate so the hook follows the manager even while the plugin is
  // idle.
  if(!ReferenceEquals(manager,ZDOMan.instance)){if(manager!=null)manager.m_onZDODestroyed-=Destroyed;manager=ZDOMan.instance;if(manager!=null)manager.m_onZDODestroyed+=Destroyed;}
  // Example: a tick at 10.0 sets next to 11.0, so calls until then return here.
  if(!Plugin.Ready||Plugin.Ending||Time.realtimeSinceStartup<next)return;next=Time.realtimeSinceStartup+1;
  PersistentLinks.Tick();
  // Characters flagged for rescue are bound too, so a release that happened while they were
  // unloaded is finished once they load.
  foreach(Character c in Character.GetAllCharacters()) if(c&&!c.IsPlayer()&&c.GetComponent<ZNetView>()&&c.GetComponent<ZNetView>().IsValid()&&(State.Aboard(c)||c.GetComponent<ZNetView>().GetZDO().GetBool(State.Rescue,false)))Bind(c);
  if(Time.realtimeSinceStartup>=nextBoats){nextBoats=Time.realtimeSinceStartup+5;
   // Ships without a boat profile are skipped; the full scene search runs at most every five
   // seconds.
   foreach(Ship s in UnityEngine.Object.FindObjectsByType<Ship>(FindObjectsSortMode.None))if(s&&s.GetComponent<ZNetView>()&&s.GetComponent<ZNetView>().IsValid()&&Native.BoatProfile(s)!=null)Bind(s);
  }
  // Iterates a copy because destroyed layouts are removed from the set during the loop.
  foreach(BoatLayout l in Boats.ToArray()) if(l)l.Tick();else Boats.Remove(l);
  // Clients only act on passengers whose ZDO they own and that carry the Rescue flag; everything
  // else is server authority.
  if(ZNet.instance.IsServer()){foreach(Passenger p in Passengers.ToArray())if(p)p.AuthorityTick();}
  else foreach(Passenger p in Passengers.ToArray()){if(!p)continue;ZNetView v=p.GetComponent<ZNetView>();if(v&&v.IsValid()&&v.IsOwner()&&v.GetZDO().GetBool(State.Rescue,false))p.Rescue();}
 }
 /// <summary>
 /// Reuses an existing component, and the HashSet keeps repeated binds from adding duplicates.
 /// </summary>
 internal static Passenger Bind(Character c){Passenger p=c.GetComponent<Passenger>();if(!p)p=c.gameObject.AddComponent<Passenger>();Passengers.Add(p);return p;}
 internal static BoatLayout Bind(Ship s){BoatLayout l=s.GetComponent<BoatLayout>();if(!l)l=s.gameObject.AddComponent<BoatLayout>();Boats.Add(l);return l;}
 /// <summary>
 /// Dry-run check for one specific slot, returning an empty string when boarding would pass. Unlike
 /// Board it does not look at current occupancy, but it does also check Food.Busy and boat access.
 /// </summary>
 internal static string Candidate(Ship ship,Character c,Player actor,int slot){
  if(!Native.TamedPassenger(c))return "tame";if(c.HaveRider())return "rider";if(c.InAttack()||Integrations.InventoryBusy(c)||Food.Busy(c))return "busy";
  if(!TransportRules.WithinBoardingRange(Vector3.Distance(c.transform.position,actor.transform.position),Deck.Distance(ship,c.transform.position),Plugin.BoardRange.Value))return "range";
  if(!Integrations.BoatAccess(ship,actor.GetPlayerID(),true)||!Integrations.AnimalAccess(c,actor.GetPlayerID()))return "denied";
  string moving=Integrations.Stationary(ship);if(moving.Length>0)return moving;
  BoatProfile boat=Native.BoatProfile(ship);CreatureProfile creature=Native.CreatureProfile(c);
  // An out-of-range slot index reports "profile" rather than throwing.
  if(boat==null||creature==null||slot<0||slot>=boat.slots.Length)return "profile";
  if(!Native.Presentation(c))return "visual";
  SlotProfile berth=boat.slots[slot];
  if(berth.allowedProfiles!=null&&berth.allowedProfiles.Length>0&&!berth.allowedProfiles.Contains(creature.prefab))return "profile";
  // Envelope half-width must fit the smaller of the creature's and the berth's radius limit.
  if(Native.Envelope(c).extents.x>Mathf.Min(creature.maxNormalRadius,berth.maxNormalRadius))return "size";
  // A negative result from Scale means no allowed scale fits the berth volume.
  Vector3 visual=Native.NormalVisualSize(c);if(TransportRules.Scale(TransportRules.BerthVolume(boat,berth,creature.prefab),visual.x,visual.y,visual.z,creature.minimumScale,true)<0)return "size";
  return "";
 }
 /// <summary>
 /// Returns "boarded" on success, otherwise the first failing reason code.
 /// </summary>
 internal static string Board(Ship ship,Character c,Player actor){
  if(!Native.TamedPassenger(c))return "tame";
  // An animal already aboard reports whether it is on this ship or another, based on the stored
  // record.
  if(State.Aboard(c)){ZDOID? value=State.Read(c.GetComponent<ZNetView>().GetZDO())?.Boat;return value==ship.GetComponent<ZNetView>().GetZDO().m_uid?"already":"other_boat";}
  if(c.HaveRider())return "rider";if(c.InAttack()||Integrations.InventoryBusy(c))return "busy";
  if(!TransportRules.WithinBoardingRange(Vector3.Distance(actor.transform.position,c.transform.position),Deck.Distance(ship,c.transform.position),Plugin.BoardRange.Value))return "range";
  string moving=Integrations.Stationary(ship);if(moving.Length>0)return moving;
  if(!Integrations.AnimalAccess(c,actor.GetPlayerID()))return "denied";
  BoatProfile boat=Native.BoatProfile(ship);CreatureProfile creature=Native.CreatureProfile(c);
  if(boat==null||creature==null)return "profile";
  if(!Native.Presentation(c))return "visual";
  ZDO boatZdo=ship.GetComponent<ZNetView>().GetZDO();
  ZDO animal=c.GetComponent<ZNetView>().GetZDO();
  // Stale seat entries are purged first so they do not count against the limits below.
  Dictionary<int,ZDOID> occupants=State.Occupants(boatZdo);Clean(occupants,boatZdo);
  Category category=(Category)Enum.Parse(typeof(Category),creature.category);
  int limit=category==Category.Mount?boat.mounts:boat.companions;
  // Per-category cap check. Example: with boat.mounts 1 and one mount already seated, a second
  // mount gets "mount_full" before any free slot is searched.
  if(occupants.Count(x=>{PassengerRecord item=State.Read(ZDOMan.instance.GetZDO(x.Value));return item!=null&&item.Category==category;})>=limit)return (category==Category.Mount?"mount_full":"companion_full");
  int slot=TransportRules.FreeSlot(boat,category,occupants.Keys.ToArray()); if(slot<0)return (category==Category.Mount?"mount_full":"companion_full");
  SlotProfile berth=boat.slots[slot];Bounds env=Native.Envelope(c);
  if(berth.allowedProfiles!=null&&berth.allowedProfiles.Length>0&&!berth.allowedProfiles.Contains(creature.prefab))return "profile";
  if(env.extents.x>Mathf.Min(creature.maxNormalRadius,berth.maxNormalRadius))return "size";
  float[] volume=TransportRules.BerthVolume(boat,berth,creature.prefab);Vector3 visual=Native.NormalVisualSize(c);
  if(TransportRules.Scale(volume,visual.x,visual.y,visual.z,creature.minimumScale,true)<0)return "size";
  GameObject prior=Native.Follow(c);
  // Captures the prior follow target and owner so Land and the rollback below can restore them.
  PassengerRecord record=new(){Boat=boatZdo.m_uid,Slot=slot,Category=category,Cage=true,Follow=prior&&prior.GetComponent<ZNetView>()?prior.GetComponent<ZNetView>().GetZDO().m_uid:ZDOID.None,PreviousFollow=animal.GetString(ZDOVars.s_follow,""),PreviousOwner=animal.GetOwner(),Profile=creature.prefab,Position=Deck.Surface(ship,State.Vec(berth.position)),Volume=State.Vec(volume),Yaw=berth.yaw,MinimumScale=creature.minimumScale,CageStyle=creature.cageStyle};
  try{
   // Takes ownership of the animal ZDO for this session after writing the record and presentation.
   State.Set(animal,record);PersistentLinks.AttachAnimal(animal,boatZdo);State.SetPresentation(animal,record,c);animal.SetOwner(ZDOMan.GetSessionID());
   occupants.Add(slot,animal.m_uid);State.WriteSeats(boatZdo,occupants);
   State.Write(animal,()=>{animal.Set(State.Rescue,false);animal.Set(State.LayoutRevision,9);});
   Bind(c).Refresh();Bind(ship).Tick();return "boarded";
  }catch{State.Set(animal,null);animal.SetOwner(record.PreviousOwner);occupants.Remove(slot);State.WriteSeats(boatZdo,occupants);Bind(c).Refresh();throw;}
 }
 internal static string Land(Ship ship,Character c,Player actor){
  // Only an animal whose record points at this ship can land from it.
  ZDO animal=c.GetComponent<ZNetView>().GetZDO();PassengerRecord record=State.Read(animal);
  ZDO boatZdo=ship.GetComponent<ZNetView>().GetZDO();
  if(record==null||record.Boat!=boatZdo.m_uid)return "missing";
  string moving=Integrations.Stationary(ship);if(moving.Length>0)return moving;if(Integrations.InventoryBusy(c))return "busy";
  if(!Landing.Search(ship,c,actor.GetPlayerID(),out Vector3 destination,out string reason))return reason;
  if(!Integrations.BoatAccess(ship,actor.GetPlayerID(),true)||!Integrations.AnimalAccess(c,actor.GetPlayerID()))return "denied";
  // Access is checked after a destination is found, then the chosen spot is validated again before
  // anything is written.
  if(!Landing.Valid(ship,c,destination,actor.GetPlayerID(),out reason))return reason;
  // Local passenger handling is released before the ZDO is rewritten.
  Passenger passenger=Bind(c);passenger.ReleaseLocal();
  // The ground offset is subtracted so the stored position matches the transform set on the next
  // line.
  State.Write(animal,()=>{animal.SetPosition(destination-Vector3.up*Native.GroundOffset(c));animal.Set(State.Key,"");animal.Set(PersistentLinks.AnimalBoat,"");animal.Set(State.Birth,false);});
  c.transform.SetPositionAndRotation(destination-Vector3.up*Native.GroundOffset(c),Quaternion.Euler(0,ship.transform.eulerAngles.y,0));
  // Syncing the rigidbody and zeroing its velocities keeps physics from carrying boat motion onto
  // land.
  Rigidbody body=Native.Body(c);if(body){body.position=c.transform.position;body.linearVelocity=Vector3.zero;body.angularVelocity=Vector3.zero;}
  Dictionary<int,ZDOID> occupants=State.Occupants(boatZdo);
  // The seat is freed only if it still names this animal, so a reassigned slot is left alone.
  if(occupants.TryGetValue(record.Slot,out ZDOID ownSeat)&&ownSeat==animal.m_uid){occupants.Remove(record.Slot);State.WriteSeats(boatZdo,occupants);}
  // Reserving the spot by envelope radius keeps later landings from choosing the same place.
  RestoreFollow(c,record);Landing.Reserve(destination,Native.Envelope(c).extents.x);passenger.Refresh();return "landed";
 }
 internal static string Mode(Ship ship,Character c,Player actor,bool cage){
  ZDO animal=c.GetComponent<ZNetView>().GetZDO();PassengerRecord record=State.Read(animal);
  if(record==null||record.Boat!=ship.GetComponent<ZNetView>().GetZDO().m_uid)return "missing";
  if(c.HaveRider()||Integrations.InventoryBusy(c))return "busy";
  Vector3 visual=Native.NormalVisualSize(c);
  // Re-validates the stored berth volume for the requested mode, caged or not, and refuses before
  // changing anything.
  if(TransportRules.Scale(new[]{record.Volume.x,record.Volume.y,record.Volume.z},visual.x,visual.y,visual.z,record.MinimumScale,cage)<0)return "direct_size";
  record.Cage=cage;
  State.Set(animal,record);State.SetPresentation(animal,record,c);Bind(c).Refresh();return "changed";
 }
 internal static void RestoreFollow(Character c,PassengerRecord record){
  // The old follow target is kept only if it still exists and is not a dead player; otherwise
  // following is cleared.
  if(!c.GetComponent<BaseAI>())return;GameObject original=Native.Find(record.Follow);Player player=original?original.GetComponent<Player>():null;bool valid=original&&(!player||!player.IsDead());
  Native.SetFollow(c,valid?original:null);ZDO animal=c.GetComponent<ZNetView>().GetZDO();State.Write(animal,()=>animal.Set(ZDOVars.s_follow,valid?record.PreviousFollow:""));
 }
 /// <summary>
 /// Server only; releases the seat-indexed occupants of a still-valid ship.
 /// </summary>
 internal static void ShipDestroyed(Ship ship){if(Plugin.Ending||!ZNet.instance||!ZNet.instance.IsServer())return;ZNetView view=ship.GetComponent<ZNetView>();if(!view||!view.IsValid())return;ReleaseBoat(view.GetZDO().m_uid,State.Occupants(view.GetZDO()).Values);}
 internal static void ReleaseBoat(ZDOID boatId,IEnumerable<ZDOID> indexed=null){
  if(boatId==ZDOID.None||Plugin.Ending||!ZNet.instance||!ZNet.instance.IsServer())return;
  // Seat-map ids are merged with locally bound passengers that claim this boat, covering entries
  // missing from the map.
  HashSet<ZDOID> animals=new(indexed??Array.Empty<ZDOID>());
  foreach(Passenger passenger in Passengers.ToArray()) if(passenger&&passenger.Record?.Boat==boatId)animals.Add(passenger.Animal.GetZDOID());
  foreach(ZDOID id in animals){
   ZDO z=ZDOMan.instance.GetZDO(id);PassengerRecord record=State.Read(z);
   // Skips animals that are unloaded or whose record now points at a different boat.
   if(z==null||record?.Boat!=boatId)continue;
   // Birth is set from the pregnancy value. Rescue stays set so an unloaded animal is rescued
   // later when Tick binds it.
   State.Write(z,()=>{z.Set(State.Key,"");z.Set(PersistentLinks.AnimalBoat,"");z.Set(State.Birth,z.GetLong(ZDOVars.s_pregnant,0)!=0);z.Set(State.Rescue,true);});
   Character character=Native.Animal(id);if(character){Passenger passenger=Bind(character);passenger.ReleaseLocal();passenger.Rescue();}
  }
  // The seat map is emptied wholesale once every occupant has been handled.
  ZDO boat=ZDOMan.instance.GetZDO(boatId);if(boat!=null)State.WriteSeats(boat,new Dictionary<int,ZDOID>());Food.DetachBoat(boatId);
 }
 internal static void Clean(Dictionary<int,ZDOID> seats,ZDO boat){
  // Drops seats whose animal is destroyed, or is loaded but no longer records this boat and slot.
  // Unloaded, undestroyed entries are kept.
  bool changed=false;foreach(int slot in seats.Keys.ToArray()){ZDOID id=seats[slot];ZDO z=ZDOMan.instance.GetZDO(id);PassengerRecord record=State.Read(z);if(Native.Destroyed(id)||(z!=null&&(record==null||record.Boat!=boat.m_uid||record.Slot!=slot))){seats.Remove(slot);changed=true;}}
  if(changed)State.WriteSeats(boat,seats);
 }
 static void Destroyed(ZDO z){if(Plugin.Ending||!ZNet.instance||!ZNet.instance.IsServer())return;
  Dictionary<int,ZDOID> occupants=State.Occupants(z);
  // A destroyed ZDO counts as a boat if it has seats or its prefab hash matches a configured boat
  // profile.
  bool isBoat=occupants.Count>0||Plugin.Profiles?.boats.Any(b=>b.prefab.GetStableHashCode()==z.GetPrefab())==true;
  if(isBoat){Food.DetachSavedTrough(z);ReleaseBoat(z.m_uid,occupants.Values);}
  // If the destroyed ZDO was a passenger, frees its seat only when the seat still points to it.
  PassengerRecord record=State.Read(z);if(record==null)return;ZDO boat=ZDOMan.instance.GetZDO(record.Boat);if(boat==null)return;Dictionary<int,ZDOID> seats=State.Occupants(boat);if(seats.TryGetValue(record.Slot,out ZDOID id)&&id==z.m_uid){seats.Remove(record.Slot);State.WriteSeats(boat,seats);}
 }
 /// <summary>
 /// Resets the deadlines to zero so the first Tick after restart runs immediately, and unhooks the
 /// destroy handler.
 /// </summary>
 internal static void End(){foreach(Passenger passenger in Passengers.ToArray())if(passenger)passenger.ReleaseLocal();Passengers.Clear();Boats.Clear();Network.Clear();State.Clear();Landing.Clear();Food.Clear();PersistentLinks.Clear();next=0;nextBoats=0;if(manager!=null)manager.m_onZDODestroyed-=Destroyed;manager=null;}
}

/*
 * Pins a character to a ship berth while its network object holds a serialized passenger record,
 * and undoes the pinning once the record is empty. Refresh reads the record; on the first hold it
 * saves and freezes the rigidbody settings and zeroes the movement animation. LateUpdate and
 * FixedUpdate then place the character each frame at the recorded deck point relative to the ship,
 * and LateUpdate also scales the visual model about its feet. A cosmetic cage is rebuilt only when
 * its inputs change. AuthorityTick and Rescue are entry points for outside callers, and
 * ReleaseLocal restores the saved state on disable or destroy.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using UnityEngine;
using Jotunn.Managers;
namespace Ellavex.Beastferry
{
    /// <summary>
    /// The high execution order makes Unity run these callbacks after scripts with a lower order,
    /// so the pose written here is the one left standing at the end of the frame.
    /// </summary>
    [DefaultExecutionOrder(10000)]
    internal sealed class Passenger : MonoBehaviour
    {
        internal Character Animal;
        internal PassengerRecord Record;
        private ZNetView view;
        private Rigidbody body;
        private bool held;
        private bool kinematic;
        private bool gravity;
        private RigidbodyInterpolation interpolation;
        private bool safetyHidden;
        /// <summary>
        /// Maps each (own, other) collider pair to its ignore flag from before the first change, so
        /// ReleaseLocal can put it back. A pair is only added once, so that first value is never
        /// overwritten.
        /// </summary>
        private readonly Dictionary<(Collider,Collider),bool> collisionPairs=new Dictionary<(Collider,Collider),bool>();
        /// <summary>
        /// False while safetyHidden is set; otherwise it reads the locally stored per-animal
        /// preference, with the animal key computed once and cached.
        /// </summary>
        internal bool CageVisible=>!safetyHidden&&LocalPreferences.Current.CageVisible(personalKey??(personalKey=LocalPreferences.AnimalKey(Animal)));
        private bool started;
        internal float PresentationFactor=>factor;
        /// <summary>
        /// factor is the presentation scale, clamped to the range from Record.MinimumScale to 1.
        /// footY is the ground offset used to seat the feet on the berth point.
        /// </summary>
        private float factor=1,footY;
        private string personalKey;
        private RigidbodyConstraints constraints;
        private float nextCollision;
        private Transform visual;
        /// <summary>
        /// The native fields hold the visual's values before this class changed them. The applied
        /// fields hold what it last wrote, so a change made by anything else can be detected.
        /// </summary>
        private Vector3 nativeVisual,appliedVisual;
        private Vector3 nativeVisualPosition,appliedVisualPosition;
        private Quaternion nativeVisualRotation,appliedVisualRotation;
        private PawContact pawContact;
        private Vector3 cageVolume,cagePosition,displayCenter,groundPresentationOffset;
        internal GameObject decoration;
        /// <summary>
        /// missingBoatSince is -1 while the boat's network object exists, and otherwise holds the
        /// time it was first seen missing.
        /// </summary>
        private float nextRescue,nextSync,nextDecoration,missingBoatSince=-1;
        /// <summary>
        /// The last serialized record string; while held, an identical string lets Refresh skip
        /// re-reading.
        /// </summary>
        private string raw="";
        private ZDOID decorBoat;
        private int decorSlot;
        private bool decorInitialized;
        private bool decorVisible;
        private Vector3 decorVolume,decorPosition;
        private Player rescueTarget;
        private bool conflictReported;
        private Animator poseAnimator;
        private ZSyncAnimation poseSync;
        private AnimatorControllerParameter[] poseParameters=Array.Empty<AnimatorControllerParameter>();
        /// <summary>
        /// Registration in Transport.Passengers is undone only in OnDestroy, not in OnDisable.
        /// </summary>
        private void Awake(){Animal=GetComponent<Character>();view=GetComponent<ZNetView>();body=GetComponent<Rigidbody>();Transport.Passengers.Add(this);}
        private void Start(){started=true;Refresh();}
        internal void Refresh()
        {
            if(!started||!view||!view.IsValid())return;
            string serialized=view.GetZDO().GetString(State.Key,"");
            // The skip needs held to be true as well, so a released passenger always re-reads,
            // because ReleaseLocal also resets raw to an empty string.
            if(raw==serialized&&held)return;
            Record=State.Read(view.GetZDO()); raw=serialized;
            // An empty string means the record is gone, so the hold is undone.
            if(serialized.Length == 0) { ReleaseLocal(); return; }
            if(!held)
            {
                held=true;
                if(body)
                {
                    Native.RestorePhysics(Animal);
                    // These settings are saved before the body is made kinematic, because
                    // ReleaseLocal restores exactly these four values.
                    kinematic=body.isKinematic;gravity=body.useGravity;constraints=body.constraints;interpolation = body.interpolation;
                    body.isKinematic=true;body.useGravity=false;body.interpolation=RigidbodyInterpolation.None;
                }
                // Saves the visual's native scale, position and rotation. The rotation is then
                // replaced by the prefab's presentation rotation when the prefab provides one, and
                // is otherwise kept as it is.
                visual=Native.Presentation(Animal);if(visual){pawContact=new PawContact(Animal);nativeVisual=appliedVisual=visual.localScale;nativeVisualPosition=appliedVisualPosition=visual.localPosition;nativeVisualRotation=visual.localRotation;GameObject prefab=PrefabManager.Instance.GetPrefab(Utils.GetPrefabName(Animal.gameObject));Transform prefabVisual=prefab?Native.Presentation(prefab.GetComponent<Character>()):null;appliedVisualRotation=prefabVisual?prefabVisual.localRotation:nativeVisualRotation;visual.localRotation=appliedVisualRotation;}
                Animal.SetRun(false);Animal.SetMoveDir(Vector3.zero);
                BaseAI ai=GetComponent<BaseAI>();if(ai)ai.StopMoving();
                Animator animator=GetComponentInChildren<Animator>();
                // Zeroes the forward and sideways speed on the local animator; only the owner
                // pushes the zero through the animation sync.
                ZSyncAnimation sync=GetComponent<ZSyncAnimation>();if(animator)foreach(AnimatorControllerParameter parameter in animator.parameters)if(parameter.type==AnimatorControllerParameterType.Float&&(parameter.name=="forward_speed"||parameter.name=="sideway_speed")){animator.SetFloat(parameter.nameHash,0);if(sync&&view.IsOwner())sync.SetFloat(parameter.nameHash,0);}
            }
            GroundPose();
            // The record can be null here, so the ship lookup is guarded.
            Ship ship=Record!=null?Native.Boat(Record.Boat):null;if(ship)IgnorePhysicalContacts(ship);
            BuildDecoration();
        }
        private void LateUpdate()
        {
            if(Plugin.Ending||!view||!view.IsValid())return;Refresh();if(!held||Record==null)return;
            Ship ship=Native.Boat(Record.Boat);if(!ship)return;
            if(Time.realtimeSinceStartup>=nextCollision){nextCollision=Time.realtimeSinceStartup+1;IgnorePhysicalContacts(ship);}
            GroundPose();
            // If something else changed the scale beyond the tolerance, that value becomes the new
            // native scale. Example: with a native scale of 1.2 and a stored factor of 0.5, the
            // applied scale is 0.6.
            if(visual){if((visual.localScale-appliedVisual).sqrMagnitude>1e-9f){nativeVisual=visual.localScale;factor=1;}if((visual.localPosition-appliedVisualPosition).sqrMagnitude>1e-9f)nativeVisualPosition=visual.localPosition;factor=Mathf.Clamp(view.GetZDO().GetFloat(State.Scale,Record.MinimumScale),Record.MinimumScale,1);appliedVisual=nativeVisual*factor;visual.localScale=appliedVisual;footY=Native.GroundOffset(Animal);
            // Gives the foot point in the visual parent's space. Dividing by lossyScale.y turns
            // footY into local units, and the .001 floor avoids dividing by zero.
            Vector3 baseWorld=visual.parent.InverseTransformPoint(transform.TransformPoint(Vector3.up*(footY/Mathf.Max(.001f,Mathf.Abs(transform.lossyScale.y)))));
            // Scales the position about the foot point: with base y 0, native y 1 and factor .5,
            // the result is y .5. The offset is the gap between the expected foot height and the
            // rendered sole height, and it is 0 when there is no paw contact.
            appliedVisualPosition=baseWorld+(nativeVisualPosition-baseWorld)*factor;visual.localPosition=appliedVisualPosition;float renderedFootY=pawContact?.SoleY()??0;groundPresentationOffset=visual.parent.InverseTransformVector(transform.up*(footY-renderedFootY*Mathf.Abs(transform.lossyScale.y)));
            cageVolume=view.GetZDO().GetVec3(State.CageVolume,Record.Volume);
            displayCenter=view.GetZDO().GetVec3(State.CageCenter,Vector3.zero);
            // The cage sits at the berth point plus its display centre, rotated by the record's
            // yaw.
            cagePosition=Record.Position+Quaternion.Euler(0,Record.Yaw,0)*displayCenter;
            // The ground offset is added after scaling, so it is not scaled with the model.
            appliedVisualPosition += groundPresentationOffset;
            visual.localPosition=appliedVisualPosition;
            }
            Quaternion rotation=ship.transform.rotation*Quaternion.Euler(0,Record.Yaw,0);
            // Moves the root down by footY along the rotated up axis, so the feet rather than the
            // root land on Record.Position.
            Vector3 position=ship.transform.TransformPoint(Record.Position)-rotation*(Vector3.up*footY);
            // The body is kinematic, so its pose is set directly along with the transform.
            transform.SetPositionAndRotation(position,rotation);if(body){body.position=position;body.rotation=rotation;}
            // The owner writes to the network object at most every 0.25 s, and only after a move
            // of more than 1 cm (sqrMagnitude 0.0001) or a turn of more than 0.1 degrees.
            if(view.IsOwner()&&Time.realtimeSinceStartup>=nextSync)
            {
                nextSync=Time.realtimeSinceStartup+0.25f;var z=view.GetZDO();
                if((z.GetPosition()-position).sqrMagnitude>0.0001f)z.SetPosition(position);
                if(Quaternion.Angle(z.GetRotation(),rotation)>0.1f)z.SetRotation(rotation);
            }
            BuildDecoration();
        }
        private void FixedUpdate()
        {
            // Repeats the placement with the footY from the last LateUpdate, so each physics step
            // also sees the berth pose.
            if(!held||Record==null||!view.IsValid())return;Ship ship=Native.Boat(Record.Boat);if(!ship)return;
            Quaternion rotation=ship.transform.rotation*Quaternion.Euler(0,Record.Yaw,0);
            Vector3 position=ship.transform.TransformPoint(Record.Position)-rotation*(Vector3.up*footY);
            transform.SetPositionAndRotation(position,rotation);if(body){body.position=position;body.rotation=rotation;}
        }
        private void BuildDecoration()
        {
            // Dedicated servers render nothing, so they build no cage.
            if(Record==null||!ZNet.instance||ZNet.instance.IsDedicated())return;Ship ship=Native.Boat(Record.Boat);if(!ship)return;
            // cageVolume is only filled in LateUpdate when a visual exists, and it is zeroed on
            // release, so no cage is built before then.
            if(cageVolume.x <= 0f) return;
            // Rather than building a cage around the local player, it sets safetyHidden; this
            // stays set until ToggleCage or ReleaseLocal clears it.
            if(CageVisible&&!decoration&&PlayerInside(ship)){safetyHidden=true;PassengerPanel.Status=Text.T("Cage masquée pour éviter de vous enfermer.","Cage hidden to avoid trapping you.");}
            bool visibleWanted=CageVisible;
            // Returns when every input matches the last build, or while the retry delay after a
            // failed build is still running.
            if(decorInitialized&&decorBoat==Record.Boat&&decorSlot==Record.Slot&&decorVisible==visibleWanted&&decorVolume==cageVolume&&decorPosition==cagePosition||Time.unscaledTime<nextDecoration)return;
            // The inputs are recorded before building, so a hidden cage also counts as built and
            // is not redone each frame.
            ClearDecoration();decorInitialized=true;decorBoat=Record.Boat;decorSlot=Record.Slot;decorVisible=visibleWanted;decorVolume=cageVolume;decorPosition=cagePosition;if(!CageVisible)return;
            // On failure, clearing decorInitialized and waiting 10 s makes it retry; the passenger
            // stays held.
            try{decoration=Decoration.Passenger(ship.transform,Record,true,cageVolume,cagePosition);}
            catch(Exception error){decorInitialized=false;nextDecoration=Time.unscaledTime+10;Plugin.Instance.Logger.LogWarning("Passenger cosmetic unavailable; transport retained: "+error.Message);}
        }
        internal void ToggleCage()
        {
            if(Record==null)return;
            // Toggles from the effective visibility, so a safety-hidden cage is shown on the next
            // toggle.
            bool visibleAfter=!CageVisible;
            Ship ship=Native.Boat(Record.Boat);Player player=Player.m_localPlayer;
            if(visibleAfter&&ship&&player&&PlayerInside(ship)){PassengerPanel.Status=Text.T("Éloignez-vous de l'emplacement pour afficher la cage.","Step away from the berth before showing the cage.");return;}
            // Clears the safety hide, saves the preference and zeroes nextDecoration, so the
            // rebuild ignores any retry delay.
            safetyHidden=false;LocalPreferences.Current.SetCageVisible(personalKey??(personalKey=LocalPreferences.AnimalKey(Animal)),visibleAfter);LocalPreferences.Save();ClearDecoration();decorInitialized=false;nextDecoration=0;BuildDecoration();
        }
        private bool PlayerInside(Ship ship)
        {
            if(!Player.m_localPlayer)return false;
            // Moves the player's position into the cage's frame, using the ship's rotation plus
            // the record's yaw around the cage position.
            Vector3 local=Quaternion.Inverse(ship.transform.rotation*Quaternion.Euler(0,Record.Yaw,0))*(Player.m_localPlayer.transform.position-ship.transform.TransformPoint(cagePosition));
            // There is a 0.4 margin on each side and 0.5 above and below. Example: a 2×2×2 cage
            // counts the player inside when |x|<1.4, |z|<1.4 and -0.5<y<2.5.
            return Mathf.Abs(local.x)<cageVolume.x*.5f+.4f&&Mathf.Abs(local.z)<cageVolume.z*.5f+.4f&&local.y>-.5f&&local.y<cageVolume.y+.5f;
        }
        internal void GroundPose()
        {
            if(!started)return;
            // The animator, its sync component and its parameter list are looked up once and
            // cached.
            if(!poseAnimator){poseAnimator=GetComponentInChildren<Animator>();poseSync=GetComponent<ZSyncAnimation>();if(poseAnimator)poseParameters=poseAnimator.parameters;}
            Animator animator=poseAnimator;
            ZSyncAnimation sync=poseSync;
            if(!animator)return;
            foreach(AnimatorControllerParameter parameter in poseParameters)
            {
                // Speed parameters are forced to 0. The owner also clears the network value stored
                // under the key offset from the parameter hash, but only when it is nonzero.
                if(parameter.type==AnimatorControllerParameterType.Float&&(parameter.name=="forward_speed"||parameter.name=="sideway_speed"||parameter.name=="turn_speed"))
                {if(sync&&view.IsOwner())sync.SetFloat(parameter.nameHash,0);animator.SetFloat(parameter.nameHash,0);if(view.IsOwner()&&view.GetZDO().GetFloat(438569+parameter.nameHash,0)!=0){view.GetZDO().AddSessionHash(438569+parameter.nameHash);view.GetZDO().Set(438569+parameter.nameHash,0f);}}
                // onGround is set true and the other three are set false. The owner mirrors them
                // to the network object as 1 or 0, and only when they differ.
                if(parameter.type==AnimatorControllerParameterType.Bool&&(parameter.name=="inWater"||parameter.name=="onGround"||parameter.name=="falling"||parameter.name=="flying"))
                {bool value=parameter.name=="onGround";if(sync&&view.IsOwner())sync.SetBool(parameter.nameHash,value);animator.SetBool(parameter.nameHash,value);if(view.IsOwner()&&view.GetZDO().GetInt(438569+parameter.nameHash,0)!=(value?1:0)){view.GetZDO().AddSessionHash(438569+parameter.nameHash);view.GetZDO().Set(438569+parameter.nameHash,value?1:0,false);}}
            }
        }
        /// <summary>
        /// Deactivating first hides the cage at once, because Unity's Destroy only takes effect at
        /// the end of the frame.
        /// </summary>
        private void ClearDecoration(){if(decoration){decoration.SetActive(false);Destroy(decoration);}decoration=null;}
        internal void ReleaseLocal()
        {
            // Does nothing when not held, so the repeated calls from OnDisable and OnDestroy are
            // harmless.
            if(!held)return;
            held=false;
            // Each visual value is restored only if it still equals what this class wrote, so a
            // change made by something else is left alone.
            if(visual&&(visual.localScale-appliedVisual).sqrMagnitude<1e-9f)visual.localScale=nativeVisual;
            if(visual&&(visual.localPosition-appliedVisualPosition).sqrMagnitude<1e-9f)visual.localPosition=nativeVisualPosition;
            if(visual&&Quaternion.Angle(visual.localRotation,appliedVisualRotation)<0.01f)visual.localRotation=nativeVisualRotation;
            if(body){body.isKinematic=kinematic;body.useGravity=gravity;body.constraints=constraints;body.interpolation=interpolation;}
            pawContact=null;
            // Puts back each pair's earlier ignore flag and skips colliders that have been
            // destroyed.
            foreach(KeyValuePair<(Collider,Collider),bool> pair in collisionPairs)if(pair.Key.Item1&&pair.Key.Item2)Physics.IgnoreCollision(pair.Key.Item1,pair.Key.Item2,pair.Value);
            collisionPairs.Clear();
            // Resetting raw makes the next Refresh re-read the record from scratch.
            ClearDecoration();decorInitialized=false;factor=1;footY=0;safetyHidden=false;cageVolume=Vector3.zero;groundPresentationOffset=Vector3.zero;raw="";Record=null;
        }
        private void IgnorePhysicalContacts(Ship ship)
        {
            Collider[] own=GetComponentsInChildren<Collider>(true);
            List<Collider> relevant=new List<Collider>(ship.GetComponentsInChildren<Collider>(true));
            if(Player.m_localPlayer)relevant.AddRange(Player.m_localPlayer.GetComponentsInChildren<Collider>(true));
            foreach(Player p in Player.GetAllPlayers())if(p)relevant.AddRange(p.GetComponentsInChildren<Collider>(true));
            // Adds nearby characters within 12 m on the character layers, excluding this animal's
            // own colliders.
            foreach(Collider value in Physics.OverlapSphere(transform.position,12,LayerMask.GetMask("character","character_net"),QueryTriggerInteraction.Collide))if(value.GetComponentInParent<Character>()!=Animal)relevant.Add(value);
            // Only new pairs are recorded and ignored, so the once-a-second calls from LateUpdate
            // leave earlier pairs untouched.
            foreach(Collider a in own)foreach(Collider b in relevant)if(a&&b&&a!=b&&!collisionPairs.ContainsKey((a,b))){collisionPairs[(a,b)]=Physics.GetIgnoreCollision(a,b);Physics.IgnoreCollision(a,b,true);}
        }
        internal void AuthorityTick()
        {
            if(!view||!view.IsValid())return;
            var z=view.GetZDO();
            PassengerRecord record=State.Read(z);
            // While a remote lease is held, the rescue check below is skipped as well.
            if(RemoteAuthority.Leased(z.m_uid))return;
            if(record!=null)
            {
                // Layouts below revision 8, or Greydwarf layouts below 9, get their berth point
                // and volume recomputed; the revision is then written as 9.
                if(z.GetInt(State.LayoutRevision,0)<8||(record.Profile=="Greydwarf"&&z.GetInt(State.LayoutRevision,0)<9))
                {
                    Ship revisionShip=Native.Boat(record.Boat);BoatProfile revisionBoat=revisionShip?Native.BoatProfile(revisionShip):null;
                    if(revisionShip&&revisionBoat!=null&&record.Slot>=0&&record.Slot<revisionBoat.slots.Length)
                    {
                        SlotProfile slot=revisionBoat.slots[record.Slot];
                        Vector3 refreshed=State.Vec(TransportRules.BerthVolume(revisionBoat,slot,record.Profile));
                        record.Position=Deck.Surface(revisionShip,State.Vec(slot.position));record.Volume=refreshed;
                        GroundPose();
                        State.Set(z,record);State.SetPresentation(z,record,Animal);State.Write(z,()=>z.Set(State.LayoutRevision,9));
                    }
                }
                // Takes ownership unless the animal's inventory or food handling is busy.
                if(!Integrations.InventoryBusy(Animal)&&!Food.Busy(Animal)&&z.GetOwner()!=ZDOMan.GetSessionID())z.SetOwner(ZDOMan.GetSessionID());
                // The boat gets a 10-second grace period: if it goes missing at t=100 and is still
                // missing, it is released at t≥110. If it reappears, the timer resets.
                bool missingBoat=ZDOMan.instance.GetZDO(record.Boat)==null;if(missingBoat&&missingBoatSince<0)missingBoatSince=Time.realtimeSinceStartup;if(!missingBoat)missingBoatSince=-1;
                if(Native.Destroyed(record.Boat)||(missingBoat&&Time.realtimeSinceStartup-missingBoatSince>=10)){Transport.ReleaseBoat(record.Boat,new[]{z.m_uid});return;}
                var boatZDO = ZDOMan.instance.GetZDO(record.Boat);
                if(boatZDO != null) {
                    var seats=State.Occupants(boatZDO);
                    // Claims the seat if it is free. If another occupant holds it, a warning is
                    // logged once and this passenger is kept.
                    if(!seats.TryGetValue(record.Slot,out ZDOID currentOccupant)){seats[record.Slot]=z.m_uid;State.WriteSeats(boatZDO,seats);}
                    else if(currentOccupant!=z.m_uid&&!conflictReported){conflictReported=true;Plugin.Instance.Logger.LogWarning("Conflicting persistent seat; passenger retained: "+z.m_uid);}
                }
            }
            if(z.GetBool(State.Rescue,false))Rescue();
        }
        internal void Rescue()
        {
            // Throttled by the configured rescue interval.
            if(!view||!view.IsValid()||Time.realtimeSinceStartup<nextRescue) return;
            nextRescue=Time.realtimeSinceStartup+Plugin.RescueInterval.Value;
            if(!State.Aboard(Animal)&&view.IsOwner())Native.RestorePhysics(Animal);
            // A target that is still alive is kept, so no new one is chosen.
            if(rescueTarget&&!rescueTarget.IsDead())return;
            // Picks the nearest living player within range who is not teleporting, with ties
            // broken by player ID.
            rescueTarget=Player.GetAllPlayers()
                .Where(x=>x&&!x.IsDead()&&!x.IsTeleporting()&&Vector3.Distance(x.transform.position,transform.position)<=Plugin.RescueRange.Value)
                .OrderBy(x=>(x.transform.position-transform.position).sqrMagnitude)
                .ThenBy(x=>x.GetPlayerID())
                .FirstOrDefault();
            if(GetComponent<BaseAI>()&&rescueTarget)
            {
                Native.SetFollow(Animal,rescueTarget.gameObject);
                // The server writes through State.Write; any other peer writes only if it owns the
                // object.
                if(ZNet.instance.IsServer())State.Write(view.GetZDO(),()=>view.GetZDO().Set(ZDOVars.s_follow,rescueTarget.GetPlayerName()));
                else if(view.IsOwner())view.GetZDO().Set(ZDOVars.s_follow,rescueTarget.GetPlayerName());
            }
        }
        private void OnDisable(){ReleaseLocal();}
        /// <summary>
        /// Releases, then unregisters from Transport.Passengers.
        /// </summary>
        private void OnDestroy(){ReleaseLocal();Transport.Passengers.Remove(this);}
    }
}

/*
 * Stores passenger and seat state on ZDOs as base64 ZPackage strings under versioned keys. Read
 * decodes and validates a passenger record and caches the outcome, null included, by the raw
 * string; Set evicts the old string before writing. Each write goes through Write, which needs
 * server authority or a RemoteAuthority grant, takes ZDO ownership only for the write, then
 * restores it. SetPresentation measures the animal, derives a presentation scale and cage volume
 * from the record, and stores both with the cage centre.
 */
namespace Ellavex.Beastferry {
using System; using System.Collections.Generic; using System.Linq; using UnityEngine;

internal static class State {
  internal const string Key="bf_passenger_v1", Seats="bf_seats_v1", Birth="bf_birth_pending_v1", Rescue="bf_rescue_v1", Gangway="bf_gangway_v1", LayoutRevision="bf_layout_revision", Scale="bf_presentation_scale_v1", CageVolume="bf_cage_volume_v1", CageCenter="bf_cage_center_v1";
  /// <summary>
  /// Keyed by the encoded string, so a changed string misses naturally; invalid strings cache null
  /// so they are not reparsed. The whole cache is dropped at 1024 entries.
  /// </summary>
  static readonly Dictionary<string,PassengerRecord> cache=new Dictionary<string,PassengerRecord>();
  /// <summary>
  /// Field order must match Read exactly; the leading 1 is the schema number Read checks.
  /// </summary>
  internal static string Encode(PassengerRecord r) { var p=new ZPackage(); p.Write(1); p.Write(r.Boat); p.Write(r.Slot); p.Write((int)r.Category); p.Write(r.Cage); p.Write(r.Follow); p.Write(r.PreviousFollow); p.Write(r.PreviousOwner); p.Write(r.Profile); p.Write(r.Position); p.Write(r.Volume); p.Write(r.Yaw); p.Write(r.MinimumScale); p.Write(r.CageStyle); return Convert.ToBase64String(p.GetArray()); }
  internal static PassengerRecord Read(ZDO z) {
    string s=z?.GetString(Key,"") ?? ""; if(s.Length==0) return null;
    PassengerRecord cached; if(cache.TryGetValue(s,out cached)) return cached;
    // Rejects oversized strings, trailing bytes, a missing boat, slots outside 0..31, unknown
    // categories, non-finite or non-positive volume, minimum scale outside 0.2..1 and long follow
    // strings. On failure the ZDO string is left as is and only a warning is logged.
    PassengerRecord r=null; try{ if(s.Length>4096) throw new System.IO.InvalidDataException("Passenger record length"); ZPackage p=new ZPackage(Convert.FromBase64String(s)); if(p.ReadInt()!=1) throw new System.IO.InvalidDataException("Passenger schema"); r=new PassengerRecord{Boat=p.ReadZDOID(),Slot=p.ReadInt(),Category=(Category)p.ReadInt(),Cage=p.ReadBool(),Follow=p.ReadZDOID(),PreviousFollow=p.ReadString(),PreviousOwner=p.ReadLong(),Profile=p.ReadString(),Position=p.ReadVector3(),Volume=p.ReadVector3(),Yaw=p.ReadSingle(),MinimumScale=p.ReadSingle(),CageStyle=p.ReadString()}; if(p.GetPos()!=p.Size()||r.Boat==ZDOID.None||r.Slot<0||r.Slot>=32||!Enum.IsDefined(typeof(Category),r.Category)||!Finite(r.Position)||!Finite(r.Volume)||r.Volume.x<=0||r.Volume.y<=0||r.Volume.z<=0||!Profiles.Finite(r.Yaw)||r.MinimumScale<.2||r.MinimumScale>1||r.PreviousFollow.Length>512) throw new System.IO.InvalidDataException("Passenger record values"); } catch(Exception e){ r=null; Plugin.Instance.Logger.LogWarning("Transport record preserved, recovery required: "+e.Message); } if(cache.Count>=1024) cache.Clear(); cache[s]=r; return r; }
  /// <summary>
  /// Checks only that the key is non-empty, without decoding the record.
  /// </summary>
  internal static bool Aboard(Component c) { var z=c?c.GetComponent<ZNetView>():null; return z&&z.IsValid()&&z.GetZDO().GetString(Key,"").Length>0; }
  /// <summary>
  /// Layout is a count, then slot and ZDOID pairs. Any bad slot, repeated slot or repeated ID
  /// throws rather than returning a partial map.
  /// </summary>
  internal static Dictionary<int,ZDOID> Occupants(ZDO boat) { var occupied=new Dictionary<int,ZDOID>(); string s=boat.GetString(Seats,""); if(s.Length==0) return occupied; if(s.Length>4096) throw new System.IO.InvalidDataException("Seat index bound"); ZPackage p=new ZPackage(Convert.FromBase64String(s)); int count=p.ReadInt(); if(count<0||count>32) throw new System.IO.InvalidDataException("Seat count"); for(int i=0;i<count;i++){ int slot=p.ReadInt(); var id=p.ReadZDOID(); if(slot<0||slot>=32||id==ZDOID.None||occupied.ContainsKey(slot)||occupied.ContainsValue(id)) throw new System.IO.InvalidDataException("Duplicate/invalid seat"); occupied.Add(slot,id); } if(p.GetPos()!=p.Size()) throw new System.IO.InvalidDataException("Seat payload"); return occupied; }
  /// <summary>
  /// Sorting by slot makes identical seating always encode to the same string.
  /// </summary>
  internal static void WriteSeats(ZDO z, Dictionary<int,ZDOID> seats) { var p=new ZPackage(); p.Write(seats.Count); foreach(var pair in seats.OrderBy(x=>x.Key)){ p.Write(pair.Key); p.Write(pair.Value); } Write(z,()=>z.Set(Seats,Convert.ToBase64String(p.GetArray()))); }
  /// <summary>
  /// The previous owner is restored in finally even if the action throws; a remote previous owner
  /// is then sent the ZDO, while owner 0 is not.
  /// </summary>
  internal static void Write(ZDO z, Action action) { if(!ZNet.instance || (!ZNet.instance.IsServer() && !RemoteAuthority.CanWrite(z))) throw new InvalidOperationException("Server authority or scoped execution grant required"); long owner=z.GetOwner(); z.SetOwner(ZDOMan.GetSessionID()); try{ action(); } finally{ z.SetOwner(owner); if(owner!=0 && owner!=ZDOMan.GetSessionID()) ZDOMan.instance.ForceSendZDO(owner,z.m_uid); } }
  /// <summary>
  /// A null record stores an empty string, which Read treats as no passenger.
  /// </summary>
  internal static void Set(ZDO z, PassengerRecord r) { cache.Remove(z.GetString(Key,"")); Write(z,()=>z.Set(Key,r==null?"":Encode(r))); }
  internal static void SetPresentation(ZDO z, PassengerRecord r, Character animal) {
    // Measured size times lossy scale, divided by the presentation factor (clamped at 0.2), gives
    // the unpresented size.
    Bounds presenting=BerthEnvelope.Measure(animal,r.CageStyle); var passenger=animal.GetComponent<Passenger>(); float presentation=passenger?passenger.PresentationFactor:1f; var size=Vector3.Scale(presenting.size,animal.transform.lossyScale)/Mathf.Max(.2f,presentation);
    float factor=(float)TransportRules.Scale(new float[]{r.Volume.x,r.Volume.y,r.Volume.z},size.x,size.y,size.z,r.MinimumScale,r.Cage);
    // Asksvin and moose cages reserve margins of 0.12, 0.06 and 0.12 out of the volume.
    float[] fit=r.CageStyle=="asksvin"||r.CageStyle=="moose"?new float[]{.12f,.06f,.12f}:new float[3];
    // Padded size must fit the volume minus margin, then times 0.95: volume.x 2, margin 0.12 and
    // size.x 1 give 1.88/1.12 ≈ 1.68 before the other axes and 0.95.
    if(r.Cage) factor=Mathf.Min(factor,Mathf.Min((r.Volume.x-fit[0])/(size.x*1.12f),Mathf.Min((r.Volume.y-fit[1])/(size.y*1.08f),(r.Volume.z-fit[2])/(size.z*1.22f)))*.95f);
    // A non-positive factor becomes the minimum scale, and any factor is raised to at least it.
    if(factor<=0) factor=r.MinimumScale; factor=Mathf.Max(r.MinimumScale,factor);
    // Only the horizontal offset of the visual centre is kept.
    var center=Vector3.Scale(presenting.center,animal.transform.lossyScale)*(factor/Mathf.Max(.2f,presentation)); center.y=0; var scaled=size*factor;
    var volume=Vec(TransportRules.CageSize(new float[]{scaled.x,scaled.y,scaled.z},new float[]{r.Volume.x,r.Volume.y,r.Volume.z},fit));
    Write(z,()=>{ z.Set(Scale,factor); z.Set(CageVolume,volume); z.Set(CageCenter,center); });
  }
  internal static Vector3 Vec(float[] v)=>new Vector3(v[0],v[1],v[2]);
  internal static bool Finite(Vector3 v)=>Profiles.Finite(v.x)&&Profiles.Finite(v.y)&&Profiles.Finite(v.z);
  internal static void Clear() { cache.Clear(); }
}
}

/*
 * Defines the serialized profile data for boats (slot layout and capacity) and creatures (cage and
 * scale limits), with bounds checks on load. TransportRules takes validated profiles. It upgrades
 * saved data to newer values only where it still holds the exact older values, and it computes
 * cage sizes, berth volumes, free slots, fit scale and boarding range. OperationLedger keeps
 * time-limited leases on resource keys and remembers completed results by token, so a repeated
 * request can return its earlier answer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
namespace Ellavex.Beastferry {
  [DataContract] public sealed class Profiles {
    [DataMember] public int schema = 1;
    [DataMember] public BoatProfile[] boats = Array.Empty<BoatProfile>();
    [DataMember] public CreatureProfile[] creatures = Array.Empty<CreatureProfile>();
    public void Validate() {
      // Schema must be exactly 1. There can be at most 64 boats and 256 creatures, and neither
      // array may be null.
      if (schema != 1 || boats == null || creatures == null || boats.Length > 64 || creatures.Length > 256) throw new ArgumentException("Profile schema/count");
      // Ordinal comparison treats names differing only in case as distinct. The set is cleared and
      // reused for creatures.
      var names = new HashSet<string>(StringComparer.Ordinal);
      foreach (var b in boats) {
        if (b == null || !Name(b.prefab) || !names.Add(b.prefab) || b.slots == null || b.slots.Length == 0 || b.slots.Length > 32 ||
            b.mounts < 0 || b.companions < 0)
          throw new ArgumentException("Boat profile/name/capacity");
        // Capacity may be lower than the slot count but never higher. For example, mounts = 2 with
        // one Mount slot throws.
        if (b.mounts > b.slots.Count(s => s.category == "Mount") ||
            b.companions > b.slots.Count(s => s.category == "Companion")) throw new ArgumentException("Capacity exceeds defined physical slots");
        // Bounds per slot: each position axis within -40..40, each volume axis within .1..20,
        // |yaw| ≤ 360, radius within .1..15. The Finite test on the radius is needed because NaN
        // fails both range comparisons.
        foreach (var s in b.slots) if (s == null || !IsCategory(s.category) || !Vec(s.position, -40, 40) || !Vec(s.volume, .1, 20) ||
            !Finite(s.yaw) || Math.Abs(s.yaw) > 360 || s.maxNormalRadius < .1 || s.maxNormalRadius > 15 || !Finite(s.maxNormalRadius) ||
            (s.allowedProfiles != null && s.allowedProfiles.Any(x => !Name(x))))
            throw new ArgumentException("Slot geometry/category");
      }
      names.Clear();
      foreach (var c in creatures)
        if (c == null || !Name(c.prefab) || !names.Add(c.prefab) || !IsCategory(c.category) || !Vec(c.cage, .1, 20) ||
            !Finite(c.minimumScale) || c.minimumScale < .2 || c.minimumScale > 1 || !Finite(c.maxNormalRadius) || c.maxNormalRadius < .1 || c.maxNormalRadius > 15 || !Name(c.cageStyle))
          throw new ArgumentException("Creature profile/name/geometry");
    }
    public static bool Finite(double v) => !double.IsNaN(v) && !double.IsInfinity(v);
    static bool IsCategory(string value) => value == "Mount" || value == "Companion";
    /// <summary>
    /// Accepts 1 to 128 characters of letters, digits, underscore or hyphen. char.IsLetterOrDigit
    /// also accepts non-ASCII letters.
    /// </summary>
    static bool Name(string s) => !string.IsNullOrWhiteSpace(s) && s.Length <= 128 && s.All(ch => char.IsLetterOrDigit(ch) || ch == '_' || ch == '-');
    static bool Vec(float[] v, double min, double max) => v != null && v.Length == 3 && v.All(x => Finite(x) && x >= min && x <= max);
  }
  [DataContract] public sealed class BoatProfile { [DataMember] public string prefab = ""; [DataMember] public int mounts, companions; [DataMember] public SlotProfile[] slots = Array.Empty<SlotProfile>(); }
  [DataContract] public sealed class SlotProfile { [DataMember] public string category = "Companion"; [DataMember] public float[] position = {0,1,0}, volume = {1,1,1}; [DataMember] public float yaw; [DataMember] public float maxNormalRadius = 2f; [DataMember] public string[] allowedProfiles = Array.Empty<string>(); }
  [DataContract] public sealed class CreatureProfile { [DataMember] public string prefab = ""; [DataMember] public string category = "Companion"; [DataMember] public string cageStyle = "small"; [DataMember] public float[] cage = {1,1,1}; [DataMember] public float minimumScale = .35f; [DataMember] public float maxNormalRadius = 2f; }
  public static class TransportRules {
    /// <summary>
    /// Appends the Asksvin and Moose defaults only when the saved list matches every other default
    /// exactly, both in count and in every field. Any edited or extra creature leaves the list
    /// unchanged. The cage arrays are cloned, so the profiles never share an array with the
    /// defaults.
    /// </summary>
    public static void UpgradeShippedCreatures(Profiles profiles, Profiles defaults) {
      var expected = defaults.creatures.Where(c => c.prefab != "Asksvin" && c.prefab != "Moose").ToArray();
      if (profiles.creatures.Length != expected.Length || !expected.All(e => profiles.creatures.Any(c => c.prefab == e.prefab && c.category == e.category && c.cageStyle == e.cageStyle && c.minimumScale == e.minimumScale && c.maxNormalRadius == e.maxNormalRadius && c.cage.SequenceEqual(e.cage)))) return;
      profiles.creatures = profiles.creatures.Concat(defaults.creatures.Where(c => c.prefab == "Asksvin" || c.prefab == "Moose").Select(c => new CreatureProfile { prefab = c.prefab, category = c.category, cageStyle = c.cageStyle, cage = (float[])c.cage.Clone(), minimumScale = c.minimumScale, maxNormalRadius = c.maxNormalRadius })).ToArray();
    }
    static bool Named(BoatProfile boat, string name) => boat.prefab == name;
    /// <summary>
    /// Returns the enlarged volume only for a Greydwarf in a Companion slot of VikingShip_Ashlands
    /// with exactly this geometry. That means x at ±1.8, y 1.2, z at -1 or -4, and yaw 0. Otherwise
    /// it returns the slot's own array, not a copy.
    /// </summary>
    public static float[] BerthVolume(BoatProfile boat, SlotProfile slot, string species) {
      if (!Named(boat, "VikingShip_Ashlands") || species != "Greydwarf" || slot.category != "Companion" ||
          !slot.volume.SequenceEqual(new float[] { 1.5f, 1.6f, 2f }) || Math.Abs(slot.position[0]) != 1.8f || slot.position[1] != 1.2f ||
          (slot.position[2] != -1 && slot.position[2] != -4) || slot.yaw != 0)
        return slot.volume;
      return new float[]{2f, 2.1f, 2.5f};
    }
    /// <summary>
    /// Rewrites in place only values that still equal the exact old numbers, so any hand-edited
    /// slot or creature is left alone. The companion move keeps the sign of x, so both sides move
    /// to z 1.4.
    /// </summary>
    public static void UpgradeLegacyBerths(Profiles profiles) {
      var greydwarf = profiles.creatures.FirstOrDefault(c => c.prefab == "Greydwarf");
      if (greydwarf != null && greydwarf.minimumScale == .4f && greydwarf.maxNormalRadius == 1.4f && greydwarf.cage.SequenceEqual(new float[] {1.3f, 1.5f, 1.8f})) greydwarf.minimumScale = .35f;
      var viking = profiles.boats.FirstOrDefault(b => Named(b, "VikingShip"));
      if (viking != null) foreach (var s in viking.slots) {
        if (s.category == "Mount" && s.position.SequenceEqual(new float[] { 0, 1.1f, 3 })) s.position = new float[] {0, .7f, -2.6f};
        if (s.category == "Companion" && Math.Abs(s.position[0]) == 1.4f && s.position[1] == 1.1f && s.position[2] == -2) s.position = new float[] {s.position[0], .7f, 1.4f};
      }
      var large = profiles.boats.FirstOrDefault(b => Named(b, "VikingShip_Ashlands"));
      if (large == null) return;
      // The Ashlands mount slots at x ±1.8 move to ±2.2 on the same side, and their volume grows
      // at the same time.
      foreach (var slot in large.slots.Where(s => s.category == "Mount")) if (slot.volume.SequenceEqual(new float[] {3f,2.5f,3.8f}) && slot.position[1] == 1.2f && slot.position[2] == 4 && Math.Abs(slot.position[0]) == 1.8f) {
        slot.volume = new float[] {3.6f,3.2f,4.4f}; slot.position[0] = Math.Sign(slot.position[0]) * 2.2f;
      }
    }
    /// <summary>
    /// Per axis, the result is animal size × (1.12 x, 1.08 y, 1.22 z) plus clearance, capped at the
    /// berth. For example, animal {1,1,1} in berth {2,2,1.1} gives {1.12,1.08,1.1}.
    /// </summary>
    public static float[] CageSize(float[] animal, float[] berth, float[] clearance = null) {
      if (animal.Length != 3 || berth.Length != 3 || animal.Any(x => !Profiles.Finite(x) || x <= 0)) throw new ArgumentException("Cage size");
      return animal.Select((x, i) => Math.Min(berth[i], x * (i == 1 ? 1.08f : i == 0 ? 1.12f : 1.22f) + (clearance?[i] ?? 0))).ToArray();
    }
    /// <summary>
    /// Both distances must be finite, non-negative and no more than range. Equal to range counts as
    /// inside.
    /// </summary>
    public static bool WithinBoardingRange(double playerDistance, double boatDistance, double range)
      => Profiles.Finite(playerDistance) && Profiles.Finite(boatDistance) && Profiles.Finite(range) && range > 0 &&
         playerDistance >= 0 && boatDistance >= 0 && playerDistance <= range && boatDistance <= range;
    /// <summary>
    /// If occupied indices of this category already reach the configured cap, it returns -1.
    /// Otherwise it returns the lowest unoccupied index of that category. For example, mounts = 1,
    /// slots [Mount, Mount] and occupied {1} gives -1 even though slot 0 is free. Out-of-range
    /// indices are not counted.
    /// </summary>
    public static int FreeSlot(BoatProfile boat, Category category, IReadOnlyCollection<int> occupied) {
      int configured = category == Category.Mount ? boat.mounts : boat.companions;
      if (occupied.Count(i => i >= 0 && i < boat.slots.Length && boat.slots[i].category == category.ToString()) >= configured) return -1;
      for (int i = 0; i < boat.slots.Length; i++)
        if (boat.slots[i].category == category.ToString() && !occupied.Contains(i)) return i;
      return -1;
    }
    /// <summary>
    /// Scale is the smallest volume/size ratio × .95, capped at 1. For example, volume {2,2,2} and
    /// size 1×1×4 gives .5 × .95 = .475. Without a cage that fails the .94 floor and returns -1.
    /// With a cage and minimum .35 it returns .475. The negated test also turns a NaN scale into
    /// -1.
    /// </summary>
    public static double Scale(float[] volume, double width, double height, double length, double minimum, bool cage) {
      if (volume == null || volume.Length != 3 || !Profiles.Finite(width) || !Profiles.Finite(height) || !Profiles.Finite(length) ||
          width <= 0 || height <= 0 || length <= 0) return -1;
      double scale = Math.Min(1, Math.Min(volume[0] / width, Math.Min(volume[1] / height, volume[2] / length)) * .95);
      if (!cage && scale < .94) return -1;
      return !(scale >= minimum) ? -1 : scale;
    }
  }
  /// <summary>
  /// Leases expire at now + duration, and completed results are kept for 120 time units. Expiry
  /// happens only when a call prunes.
  /// </summary>
  public sealed class OperationLedger {
    readonly Dictionary<string, double> leases = new Dictionary<string, double>();
    readonly Dictionary<string, (double until, string result)> completed = new Dictionary<string, (double, string)>();
    /// <summary>
    /// All or nothing: if any key is still leased after pruning, no key is taken. Duplicate keys
    /// are collapsed first.
    /// </summary>
    public bool Acquire(IEnumerable<string> resources, double now, double duration) {
      Prune(now); var keys = resources.Distinct().ToArray();
      if (keys.Any(leases.ContainsKey)) return false;
      foreach (var k in keys) leases[k] = now + duration;
      return true;
    }
    /// <summary>
    /// Removes the keys no matter which caller acquired them.
    /// </summary>
    public void Release(IEnumerable<string> resources) { foreach (var r in resources) leases.Remove(r); }
    public bool Recall(string token, double now, out string result) { Prune(now); if (completed.TryGetValue(token, out var v)) { result = v.result; return true; } result = ""; return false; }
    /// <summary>
    /// At 4096 entries, the one that expires soonest is evicted before the new result is stored.
    /// Storing an existing token again resets its expiry.
    /// </summary>
    public void Complete(string token, string result, double now) { Prune(now); if (completed.Count >= 4096) completed.Remove(completed.OrderBy(x => x.Value.until).First().Key); completed[token] = (now + 120, result); }
    public void Clear() { completed.Clear(); leases.Clear(); }
    /// <summary>
    /// An entry counts as expired when its time is ≤ now. Keys are copied to arrays first, because
    /// a Dictionary cannot be changed while it is being enumerated.
    /// </summary>
    void Prune(double now) { foreach (var k in leases.Where(x => x.Value <= now).Select(x => x.Key).ToArray()) leases.Remove(k); foreach (var k in completed.Where(x => x.Value.until <= now).Select(x => x.Key).ToArray()) completed.Remove(k); }
  }
}

// Stand-in for VikingSeafarer (Ellavex.VikingSeafarer), a companion mod of Beastferry's author: its Anchoring setting;
// a boat's anchor state is kept in the boat's ZDO under VS_anchored.
using BepInEx;
using BepInEx.Configuration;

namespace VikingSeafarer {
  [BepInPlugin("Ellavex.VikingSeafarer", "VikingSeafarer", "1.0.0")]
  public class VikingSeafarerPlugin : BaseUnityPlugin {
    public static ConfigEntry<bool> Anchoring;
    void Awake() => Anchoring = Config.Bind("Anchor", "Anchoring", true, "Boats can lower an anchor.");
  }
}

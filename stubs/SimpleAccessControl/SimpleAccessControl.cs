// Stand-in for SimpleAccessControl (ellavex.simpleaccesscontrol), a companion mod of Beastferry's author: pieces that
// their owner locks (sac_mode in the piece's ZDO) let only that owner through.
using BepInEx;

namespace SimpleAccessControl {
  [BepInPlugin("ellavex.simpleaccesscontrol", "SimpleAccessControl", "1.0.0")]
  public class SimpleAccessControlPlugin : BaseUnityPlugin { }

  public static class AccessPolicy {
    /// A locked piece admits its owner only: sac_owner, else the piece's creator; an unlocked piece admits everyone.
    public static bool Evaluate(Piece piece, ZDO zdo, long player, out string reason) {
      long owner = zdo.GetLong("sac_owner", 0);
      if (owner == 0) owner = zdo.GetLong(ZDOVars.s_creator, piece ? piece.GetCreator() : 0);
      reason = zdo.GetInt("sac_mode", 0) == 0 || owner != 0 && owner == player ? "" : "locked";
      return reason.Length == 0;
    }
  }
}

/*
 * Declares two enums: Category, mount or companion, and seven ActionKind values.
 */
namespace Ellavex.Beastferry {
  public enum Category { Mount, Companion }
  public enum ActionKind { Board, Land, Cage, Direct, Feed, Manger, Rescue }
}

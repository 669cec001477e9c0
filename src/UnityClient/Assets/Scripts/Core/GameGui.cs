/// <summary>
/// Shared GUI constants: a title colour in hex and the GUI sound identifiers.
/// </summary>
public class GameGui {
  public static readonly string TitleColorHex = "f2c94c";

  public enum Sound {
    CraftingSuccess
  }
}

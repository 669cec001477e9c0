// Stand-in for the HOTween plug-in: Init keeps its settings; nothing tweens in this code.
namespace Holoville.HOTween {
  public static class HOTween {
    public static bool[] settings;

    public static void Init(bool first, bool second, bool third) {
      // Only records the arguments, unlike HOTween, which also initializes its engine.
      HOTween.settings = new bool[] { first, second, third };
    }
  }
}

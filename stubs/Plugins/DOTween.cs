// Stand-in for the DOTween plug-in: Init keeps its settings; nothing tweens in this code.
namespace DG.Tweening {
  public enum LogBehaviour {
    Default,
    ErrorsOnly
  }

  public static class DOTween {
    public static object[] settings;

    public static void Init(bool first, bool second, LogBehaviour logBehaviour) {
      // Only records the arguments, unlike DOTween, which also sets up its tween engine.
      DOTween.settings = new object[] { first, second, logBehaviour };
    }
  }
}

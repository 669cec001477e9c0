/// <summary>
/// Keeps the first instance; any later one flags itself destroyed and destroys its whole
/// GameObject.
/// </summary>
public class Singleton<T> : ReplaceableSingleton<T> where T : Singleton<T> {
  public bool destroyed;

  protected override void Awake() {
    if (current != null && current != this) {
      this.destroyed = true;
      Destroy(this.gameObject);
    } else {
      base.Awake();
    }
  }
}

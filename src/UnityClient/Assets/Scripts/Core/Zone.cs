/// <summary>
/// A replaceable singleton holding active and pending chunk arrays; IsActive goes through main, so
/// it creates a Zone when none exists, and is true once any chunk is active.
/// </summary>
public class Zone : ReplaceableSingleton<Zone> {
  private object[] activeChunks = new object[0];
  private object[] pendingChunks = new object[0];

  public static bool IsActive() {
    return ReplaceableSingleton<Zone>.main.ActiveChunks().Length > 0;
  }

  public object[] ActiveChunks() {
    return this.activeChunks;
  }

  public object[] PendingChunks() {
    return this.pendingChunks;
  }

  public void Clear() {
    this.activeChunks = new object[0];
    this.pendingChunks = new object[0];
  }
}

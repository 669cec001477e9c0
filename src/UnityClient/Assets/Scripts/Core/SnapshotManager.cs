/// <summary>
/// Records a snapshot type and message, broadcasting a non-null message as loadingMessageChanged to
/// Messenger listeners.
/// </summary>
public class SnapshotManager : Singleton<SnapshotManager> {
  public enum Type {
    Zone
  }

  public Type type;
  public string message;

  public void Snapshot(Type type, string message) {
    this.type = type;
    this.message = message;
    if (message != null) {
      Messenger.Broadcast("loadingMessageChanged", message);
    }
  }
}

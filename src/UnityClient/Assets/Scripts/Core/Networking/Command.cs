/*
 * A server message: an identity and its data, sent through the ServerManager singleton; the base
 * Execute does nothing, so only subclasses act when run.
 */
using Newtonsoft.Json;

public class Command {
  public enum Identity {
    Authentication,
    Configuration,
    ZoneChange
  }

  public Identity identity;
  public object[] data;

  public Command(Identity identity, object[] data) {
    this.identity = identity;
    this.data = data;
  }

  public static void Send(Identity identity, object[] data) {
    Singleton<ServerManager>.main.Send(new Command(identity, data));
  }

  public virtual void Execute() {
  }

  public override string ToString() {
    return this.identity + " " + JsonConvert.SerializeObject(this.data);
  }
}

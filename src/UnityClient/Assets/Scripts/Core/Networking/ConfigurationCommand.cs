/*
 * Passes the first data element, a JSON object turned into a dictionary, to GameManager.Configure,
 * then clears the shared initial flag.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

public class ConfigurationCommand : Command {
  public static bool initial = true;

  public ConfigurationCommand(object[] data) : base(Identity.Configuration, data) {
  }

  public override void Execute() {
    Singleton<GameManager>.main.Configure(((JObject) this.data[0]).ToObject<Dictionary<string, object>>());
    initial = false;
  }
}

/*
 * Gateway flavour of WWWRequest: takes its base URL from GameManager.GatewayHost and supplies
 * default unity, platform and version options.
 */
using System;
using System.Collections;

public class GatewayRequest : WWWRequest {
  public override string BaseURL() {
    return Singleton<GameManager>.main.GatewayHost();
  }

  public override Hashtable DefaultOptions() {
    Hashtable options = new Hashtable();
    options["unity"] = "true";
    options["platform"] = Singleton<GameManager>.main.PlatformName();
    options["version"] = GameManager.Version;

    return options;
  }
}

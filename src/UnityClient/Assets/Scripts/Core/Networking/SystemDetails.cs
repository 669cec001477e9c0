/*
 * Posts the platform name, client version and OS string to the API host's system_details path as a
 * one-off request component on the GameManager object; no callback is set, so the reply goes
 * unused.
 */
using System.Collections;
using UnityEngine;

public class SystemDetails : WWWRequest {
  public override string BaseURL() {
    return Singleton<GameManager>.main.APIHost();
  }

  public static void Submit() {
    SystemDetails request = Singleton<GameManager>.main.gameObject.AddComponent<SystemDetails>();
    request.path = "system_details";
    request.options = new Hashtable();
    request.options["platform"] = Singleton<GameManager>.main.PlatformName();
    request.options["version"] = GameManager.Version;
    request.options["os"] = SystemInfo.operatingSystem;
    request.method = BestHTTP.HTTPMethods.Post;
    request.Begin();
  }
}

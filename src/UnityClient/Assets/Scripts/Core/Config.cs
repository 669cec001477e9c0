/*
 * Keeps one shared configuration map; Load replaces it with the given dictionary itself, not a
 * merged copy.
 */
using System.Collections.Generic;

public class Config {
  public static readonly Config main = new Config();

  public Dictionary<string, object> values = new Dictionary<string, object>();

  public void Load(Dictionary<string, object> configData) {
    this.values = configData;
  }
}

/*
 * Runs one HTTP request as a component: Begin lays the options over the subclass defaults, sends
 * them as form fields to BaseURL plus path, and the finish handler parses the JSON reply, sets
 * error, calls the callback and removes this component.
 */
using System;
using System.Collections;
using BestHTTP;
using Newtonsoft.Json;
using UnityEngine;

public abstract class WWWRequest : MonoBehaviour {
  public string path;
  public Hashtable options;
  public Action<WWWRequest> callback;
  public HTTPMethods method;
  public string error;
  public WWWResponse response;

  public abstract string BaseURL();

  public virtual Hashtable DefaultOptions() {
    return new Hashtable();
  }

  public void Begin() {
    Hashtable fields = this.DefaultOptions();
    // An option overrides a default with the same key; options must be set before Begin.
    foreach (DictionaryEntry option in this.options) {
      fields[option.Key] = option.Value;
    }

    HTTPRequest request = new HTTPRequest(new Uri(this.BaseURL() + "/" + this.path), this.method, this.OnRequestFinished);
    foreach (DictionaryEntry field in fields) {
      request.AddField(field.Key.ToString(), field.Value.ToString());
    }
    request.Send();
  }

  private void OnRequestFinished(HTTPRequest request, HTTPResponse response) {
    if (response != null) {
      try {
        // An empty body deserializes to null and a non-JSON body is swallowed, so both leave
        // response and error null.
        this.response = JsonConvert.DeserializeObject<WWWResponse>(response.DataAsText);
      } catch (JsonException) {
      }
      this.error = (this.response != null) ? this.response.GetString("error") : null;
    } else {
      // No response means the transport failed, so its exception message becomes the error.
      this.error = request.Exception.Message;
    }

    if (this.callback != null) {
      this.callback(this);
    }
    Destroy(this);
  }
}

/// <summary>
/// A missing key gives null; GetString throws on a value that is not a string.
/// </summary>
public class WWWResponse : Hashtable {
  public object Get(string key) {
    return this[key];
  }

  public string GetString(string key) {
    return (string) this[key];
  }
}

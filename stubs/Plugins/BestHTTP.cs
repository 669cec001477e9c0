// Stand-in for the BestHTTP plug-in: real HTTP through System.Net.Http, finished with its callback before Send returns.
using System;
using System.Collections.Generic;
using System.Net.Http;

namespace BestHTTP {
  public enum HTTPMethods {
    Get,
    Post
  }

  public delegate void OnRequestFinishedDelegate(HTTPRequest request, HTTPResponse response);

  public class HTTPResponse {
    public string DataAsText;
  }

  public class HTTPRequest {
    static readonly HttpClient client = new HttpClient();
    readonly List<KeyValuePair<string, string>> fields = new List<KeyValuePair<string, string>>();
    readonly Uri uri;
    readonly HTTPMethods method;
    readonly OnRequestFinishedDelegate callback;

    public Exception Exception;

    public HTTPRequest(Uri uri, HTTPMethods method, OnRequestFinishedDelegate callback) {
      this.uri = uri;
      this.method = method;
      this.callback = callback;
    }

    public void AddField(string name, string value) {
      this.fields.Add(new KeyValuePair<string, string>(name, value));
    }

    public void Send() {
      HTTPResponse response = null;
      // Only HttpRequestException reaches the callback here; other failures, such as a timeout,
      // escape Send, whereas BestHTTP reports every failed request through the callback.
      try {
        HttpRequestMessage message = new HttpRequestMessage(new HttpMethod(this.method.ToString().ToUpper()), this.uri);
        message.Content = new FormUrlEncodedContent(this.fields);
        response = new HTTPResponse { DataAsText = client.Send(message).Content.ReadAsStringAsync().Result };
      } catch (HttpRequestException e) {
        this.Exception = e;
      }
      this.callback(this, response);
    }
  }
}

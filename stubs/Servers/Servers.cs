// Stand-in for the game's servers on localhost: the gateway (HTTP), the API (HTTP) and the game server (TCP, one JSON array a line).
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using System.Web;

public class Servers {
  static readonly string[] Commands = { "authentication", "configuration", "zone change" };

  public readonly Dictionary<string, string> passwords = new Dictionary<string, string>();
  public readonly List<string> got = new List<string>();
  readonly Dictionary<string, string> tokens = new Dictionary<string, string>();
  readonly List<TcpClient> players = new List<TcpClient>();
  readonly int gatewayPort, gamePort, apiPort;

  public Servers(int gatewayPort, int gamePort, int apiPort) {
    this.gatewayPort = gatewayPort;
    this.gamePort = gamePort;
    this.apiPort = apiPort;
  }

  public static void Main(string[] args) {
    Servers servers = new Servers(5001, 5002, 5003);
    foreach (string arg in args) {
      string[] login = arg.Split(':', 2);
      servers.passwords[login[0]] = login[1];
    }
    servers.Start();
    Thread.Sleep(Timeout.Infinite);
  }

  public void Start() {
    this.Serve(this.gatewayPort, this.Gateway);
    this.Serve(this.apiPort, (path, form) => (200, new { }));
    TcpListener game = new TcpListener(IPAddress.Loopback, this.gamePort);
    game.Start();
    this.Run(() => {
      TcpClient player = game.AcceptTcpClient();
      lock (this.players) {
        this.players.Add(player);
      }
      new Thread(() => this.Play(player)) { IsBackground = true }.Start();
    });
  }

  public void DropPlayers() {
    lock (this.players) {
      this.players.ForEach(player => player.Client.Shutdown(SocketShutdown.Both));
    }
  }

  void Log(string line) {
    lock (this.got) {
      this.got.Add(line);
    }
    Console.WriteLine(line);
  }

  void Run(Action loop) {
    new Thread(() => {
      while (true) {
        loop();
      }
    }) { IsBackground = true }.Start();
  }

  void Serve(int port, Func<string, NameValueCollection, (int, object)> answer) {
    HttpListener http = new HttpListener();
    http.Prefixes.Add("http://localhost:" + port + "/");
    http.Start();
    this.Run(() => {
      HttpListenerContext context = http.GetContext();
      string path = context.Request.Url.AbsolutePath.Trim('/');
      string body = new StreamReader(context.Request.InputStream).ReadToEnd();
      this.Log(port + " " + path + " " + body);
      (int status, object reply) = answer(path, HttpUtility.ParseQueryString(body));
      context.Response.StatusCode = status;
      context.Response.OutputStream.Write(JsonSerializer.SerializeToUtf8Bytes(reply));
      context.Response.Close();
    });
  }

  (int, object) Gateway(string path, NameValueCollection form) {
    string name = form["name"] ?? "", password, token;
    lock (this.tokens) {
      if (path == "players") {
        if (name == "" || this.tokens.ContainsKey(name) || this.passwords.ContainsKey(name)) {
          return (422, new { error = (name == "") ? "Please enter a name." : "That name is taken." });
        }
      } else if (!(this.tokens.TryGetValue(name, out token) && token == form["token"]) && !(this.passwords.TryGetValue(name, out password) && password == form["password"])) {
        return (401, new { error = "Wrong name, password or token." });
      }
      if (!this.tokens.ContainsKey(name)) {
        this.tokens[name] = Guid.NewGuid().ToString("N");
      }
      return (200, new { name = name, auth_token = this.tokens[name], server = "localhost:" + this.gamePort });
    }
  }

  void Play(TcpClient player) {
    using (player) {
      StreamReader reader = new StreamReader(player.GetStream());
      StreamWriter writer = new StreamWriter(player.GetStream()) { AutoFlush = true };
      string name = null, line, token;
      try {
        while ((line = reader.ReadLine()) != null) {
          JsonElement[] command = JsonSerializer.Deserialize<JsonElement[]>(line);
          this.Log("game: " + (name ?? "login") + " " + Commands[command[0].GetInt32()] + " " + JsonSerializer.Serialize(command[1..]));
          if (name == null) {
            lock (this.tokens) {
              if (command[0].GetInt32() != 0 || !this.tokens.TryGetValue(command[1].GetString(), out token) || token != command[2].GetString()) {
                this.Log("game: refused");
                return;
              }
            }
            name = command[1].GetString();
            writer.WriteLine(JsonSerializer.Serialize(new object[] { 1, new { player = name, greeting = "Welcome, " + name + "!" } }));
          }
        }
      } catch (IOException) {
      } finally {
        lock (this.players) {
          this.players.Remove(player);
        }
      }
    }
  }
}

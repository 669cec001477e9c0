/*
 * Carries the TCP link to the game server: Send writes each command as one JSON array per line,
 * identity number first, and Update polls the socket each frame, splitting the received text into
 * lines and queueing each as a command on the game manager's command manager, which runs them
 * later. Send needs a live client from Connect.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

public class ServerManager : Singleton<ServerManager> {
  public GameManager gameManager;
  public string username;
  public string host;
  public int port;
  public string authToken;

  private TcpClient client;
  private string received = "";

  public void Connect(bool authenticate) {
    // Dropping any old link first also clears its leftover partial input.
    this.Disconnect();
    try {
      this.client = new TcpClient(this.host, this.port);
    } catch (SocketException e) {
      Debug.Log("[ServerManager] Could not connect: " + e.Message);
      return;
    }

    if (authenticate) {
      this.Send(new Command(Command.Identity.Authentication, new object[] { this.username, this.authToken }));
    }
  }

  public bool IsConnected() {
    return this.client != null;
  }

  public void Disconnect() {
    if (this.client != null) {
      this.client.Close();
      this.client = null;
      this.received = "";
    }
  }

  public void Send(Command command) {
    List<object> message = new List<object>(command.data);
    // ZoneChange with data ["hub"] goes out as [2,"hub"] followed by a newline.
    message.Insert(0, (int) command.identity);
    byte[] line = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(message) + "\n");
    this.client.GetStream().Write(line, 0, line.Length);
  }

  void Update() {
    if (this.client == null || !this.client.Client.Poll(0, SelectMode.SelectRead)) {
      return;
    }
    // A readable socket with no bytes available means the server closed the link.
    if (this.client.Available == 0) {
      this.Disconnect();
      return;
    }

    byte[] buffer = new byte[this.client.Available];
    this.client.Client.Receive(buffer);
    this.received += Encoding.UTF8.GetString(buffer);

    int end;
    // Only complete lines are parsed; text after the last newline stays buffered for the next
    // frame.
    while ((end = this.received.IndexOf('\n')) >= 0) {
      JArray message = JArray.Parse(this.received.Substring(0, end));
      this.received = this.received.Substring(end + 1);
      Command.Identity identity = (Command.Identity) (int) message[0];
      object[] data = message.Skip(1).ToArray<object>();
      // Only Configuration gets a subclass; every other identity becomes a plain Command, whose
      // Execute does nothing.
      this.gameManager.commandManager.Add((identity == Command.Identity.Configuration) ? new ConfigurationCommand(data) : new Command(identity, data));
    }
  }
}

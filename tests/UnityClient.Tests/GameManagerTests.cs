/*
 * Drives GameManager end to end against Servers on free local ports and the engine classes here,
 * advancing frames by hand with Application.Frame. Each test instance starts fresh servers,
 * destroys any GameManager left by an earlier test, clears Messenger listeners and PlayerPrefs,
 * points the gateway and API prefs at the new servers and captures console output. Assertions then
 * read the captured log, the lines the servers recorded in got, and events heard through
 * Messenger.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;
using State = GameManager.GameState;

public class GameManagerTests {
  /// <summary>
  /// The gateway and API ports are kept because prefs and assertions need them; the game port is
  /// only handed to Servers, which tells clients about it.
  /// </summary>
  readonly int gateway = FreePort(), api = FreePort();
  readonly Servers servers;
  readonly StringWriter log = new StringWriter();
  readonly List<string> heard = new List<string>();

  public GameManagerTests() {
    this.servers = new Servers(this.gateway, FreePort(), this.api);
    this.servers.Start();
    // main creates a GameManager when none is left, so this always destroys one: either a leftover
    // from an earlier test or a fresh one.
    UnityEngine.Object.Destroy(Singleton<GameManager>.main.gameObject);
    // Messenger is static, so listeners added during earlier tests would otherwise still fire
    // here.
    Messenger.Cleanup();
    // PlayerPrefs persist to a file, so values from earlier tests are wiped before the hosts are
    // set.
    PlayerPrefs.DeleteAll();
    PlayerPrefs.SetString("gateway", "http://localhost:" + this.gateway);
    PlayerPrefs.SetString("api", "http://localhost:" + this.api);
    Application.platform = RuntimePlatform.LinuxPlayer;
    // Debug.Log writes to the console here, so redirecting Console makes every log line readable
    // through Logged.
    Console.SetOut(this.log);
  }

  /// <summary>
  /// Binding port 0 lets the OS pick an unused port, which is read back and released so Servers or
  /// a test listener can bind it.
  /// </summary>
  static int FreePort() {
    TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
    listener.Start();
    int port = ((IPEndPoint) listener.LocalEndpoint).Port;
    listener.Stop();
    return port;
  }

  /// <summary>
  /// Same start-up steps as Program.Main: the level is loaded first, then the Game Manager object
  /// is created with its GUI audio source.
  /// </summary>
  GameManager Boot(string level) {
    Application.LoadLevel(level);
    GameObject gameObject = new GameObject("Game Manager");
    GameManager game = gameObject.AddComponent<GameManager>();
    game.defaultGuiSfxAudioSource = gameObject.AddComponent<AudioSource>();
    return game;
  }

  /// <summary>
  /// Registers from the main menu and runs frames until the state reaches Configuring, the point at
  /// which the tests using this helper continue.
  /// </summary>
  GameManager Registered(string name) {
    GameManager game = this.Boot("main-menu");
    game.RegisterAsUser(name);
    RunUntil(() => game.state == State.Configuring);
    return game;
  }

  /// <summary>
  /// Runs up to 500 frames of 0.02 s each, sleeping 5 ms between them so the server threads can
  /// answer, then asserts the condition; that gives at most about 2.5 s of sleeping before the test
  /// fails.
  /// </summary>
  static void RunUntil(Func<bool> done) {
    for (int frame = 0; frame < 500 && !done(); frame++) {
      Application.Frame(0.02f);
      Thread.Sleep(5);
    }
    Assert.True(done());
  }

  /// <summary>
  /// Records each string broadcast under name as "name: arg" in heard, in arrival order.
  /// </summary>
  void Listen(string name) {
    Messenger.AddListener<string>(name, arg => this.heard.Add(name + ": " + arg));
  }

  /// <summary>
  /// Console.SetOut installs a synchronized wrapper around log; locking that wrapper keeps this
  /// read apart from writes made on other threads.
  /// </summary>
  string Logged() {
    lock (Console.Out) {
      return this.log.ToString();
    }
  }

  /// <summary>
  /// Servers.Log adds to got under a lock on got, so the read takes the same lock.
  /// </summary>
  bool Got(string text) {
    lock (this.servers.got) {
      return this.servers.got.Any(line => line.Contains(text));
    }
  }

  /// <summary>
  /// With resetPrefs set, booting should clear prefs such as playerLock but keep the saved username
  /// and the gateway host, initialise DOTween, and make a second GameManager destroy itself while
  /// the first stays main.
  /// </summary>
  [Fact]
  public void BootMakesOneGameManagerAndResetKeepsOnlyTheLogin() {
    PlayerPrefs.SetInt("resetPrefs", 1);
    PlayerPrefs.SetString("username", "alice");
    PlayerPrefs.SetString("playerLock", "locked");
    DG.Tweening.DOTween.settings = null;
    GameManager game = this.Boot("main-menu");
    GameManager second = new GameObject("Game Manager").AddComponent<GameManager>();

    Assert.Same(game, Singleton<GameManager>.main);
    Assert.True(second.destroyed);
    Assert.Equal("alice", PlayerPrefs.GetString("username"));
    Assert.Equal("http://localhost:" + this.gateway, PlayerPrefs.GetString("gateway"));
    Assert.Equal("", PlayerPrefs.GetString("playerLock"));
    Assert.NotNull(DG.Tweening.DOTween.settings);
  }

  /// <summary>
  /// The server answers authentication with [1, {player, greeting}], identity 1 being
  /// Configuration, so a ConfigurationCommand puts player = alice into Config once the game level
  /// runs it.
  /// </summary>
  [Fact]
  public void RegisterCachesThePlayerAndConnectsToTheGameServer() {
    this.Registered("alice");
    Assert.Equal("alice", PlayerPrefs.GetString("username"));
    Assert.Equal("game", Application.loadedLevelName);
    Assert.Equal("alice", Config.main.values["player"]);
    Assert.Contains("'Preparing scene...'", this.Logged());
  }

  [Fact]
  public void LoginWithAPasswordConnects() {
    // Password logins are checked against the passwords table in Servers, so bob is added before
    // logging in.
    this.servers.passwords["bob"] = "secret";
    GameManager game = this.Boot("main-menu");
    game.LoginAsUser("bob", "secret");
    RunUntil(() => game.state == State.Configuring);
    Assert.Equal("bob", Config.main.values["player"]);
  }

  /// <summary>
  /// After registering, the manager is destroyed and a new one is booted straight into the game
  /// level; it should pick up the cached name and reach Configuring after a request to the sessions
  /// path.
  /// </summary>
  [Fact]
  public void StartInTheGameLevelLogsInAsTheCachedUser() {
    this.Registered("carol");
    UnityEngine.Object.Destroy(Singleton<GameManager>.main.gameObject);
    GameManager game = this.Boot("game");
    Assert.Equal("carol", game.CurrentUser()["name"]);
    RunUntil(() => game.state == State.Configuring && this.Got("sessions"));
  }

  /// <summary>
  /// HTTPRequest.Send runs the callback before it returns, so each refusal is heard before the next
  /// call without running frames: a wrong password (401), an empty name (422), then an empty body
  /// and an HTML body, which both leave response and error null and should give the same
  /// unknown-error text.
  /// </summary>
  [Fact]
  public void RefusedLoginsBroadcastTheErrorAndLeaveASkippedMainMenu() {
    GameManager game = this.Boot("main-menu");
    this.Listen("authenticationError");
    game.LoginAsUser("bob", "wrong");
    game.RegisterAsUser("");
    int port = FreePort();
    HttpListener blank = new HttpListener();
    blank.Prefixes.Add("http://localhost:" + port + "/");
    blank.Start();
    PlayerPrefs.SetString("gateway", "http://localhost:" + port);
    foreach (string body in new[] { "", "<html>" }) {
      // Each loop pass prepares exactly one answer with the current body before the login that
      // consumes it.
      blank.BeginGetContext(result => blank.EndGetContext(result).Response.Close(System.Text.Encoding.UTF8.GetBytes(body), false), null);
      game.LoginAsUser("bob", "secret");
    }
    Assert.Equal(new[] { "authenticationError: Wrong name, password or token.", "authenticationError: Please enter a name." }.Concat(Enumerable.Repeat("authenticationError: Oops - there was an unknown error. Please try again!", 2)), this.heard);
    Assert.Equal(State.Inactive, game.state);

    // Nothing listens on a fresh free port, so the cached-user login in the game level should fail
    // with connection refused and return to the main menu after one frame.
    PlayerPrefs.SetString("gateway", "http://localhost:" + FreePort());
    game.CacheUser("bob", "token");
    Application.LoadLevel("game");
    Application.Frame(0.02f);
    Assert.Contains("Authentication error: Connection refused", this.Logged());
    Assert.Equal("main-menu", Application.loadedLevelName);
  }

  /// <summary>
  /// A configuration queued while in the main menu must stay queued through a frame and only run
  /// once the game level is loaded again.
  /// </summary>
  [Fact]
  public void ServerCommandsWaitForTheGameLevel() {
    GameManager game = this.Registered("dave");
    Application.LoadLevel("main-menu");
    game.commandManager.Add(new ConfigurationCommand(new object[] { JObject.Parse("{\"zone\":\"hub\"}") }));
    Application.Frame(0.02f);
    Assert.False(Config.main.values.ContainsKey("zone"));
    Application.LoadLevel("game");
    Application.Frame(0.02f);
    Assert.Equal("hub", Config.main.values["zone"]);
  }

  /// <summary>
  /// zoneEntered is broadcast with an object argument to match the listener's type; it should
  /// activate the game and post system details, seen in got as the API port followed by
  /// system_details.
  /// </summary>
  [Fact]
  public void ZoneEnteredActivatesAndPostsSystemDetails() {
    GameManager game = this.Boot("game");
    Messenger.Broadcast<object>("zoneEntered", null);
    Assert.Equal(State.Active, game.state);
    Assert.Contains("'Entering world...'", this.Logged());
    Assert.True(this.Got(this.api + " system_details"));
  }

  /// <summary>
  /// The zone change reaches the game server as [2,"hub"], which Servers logs as zone change
  /// ["hub"] under the player's name; playerWillChangeZone should then move the state to
  /// Transitioning.
  /// </summary>
  [Fact]
  public void ChangeZoneReachesTheServerAndTransitions() {
    GameManager game = this.Registered("erin");
    game.ChangeZone("hub");
    RunUntil(() => this.Got("game: erin zone change [\"hub\"]"));
    Messenger.Broadcast<object>("playerWillChangeZone", null);
    Assert.Equal(State.Transitioning, game.state);
    Assert.Contains("'Requesting world...'", this.Logged());
  }

  /// <summary>
  /// DropPlayers shuts down the server side of every socket, so ServerManager.Update finds a
  /// readable socket with no bytes and disconnects, after which the game should abort to the main
  /// menu.
  /// </summary>
  [Fact]
  public void LostConnectionAbortsToTheMainMenu() {
    this.Registered("frank");
    this.servers.DropPlayers();
    RunUntil(() => this.Logged().Contains("Authentication error: Lost connection."));
    Assert.Contains("[GameManager] Aborted game: Lost connection.", this.Logged());
    Assert.Equal("main-menu", Application.loadedLevelName);
  }

  /// <summary>
  /// Servers logs a connection's first message under "login", so two authentication lines for gina
  /// show the reconnect authenticated again.
  /// </summary>
  [Fact]
  public void ReconnectLogsInAndConnectsAgain() {
    GameManager game = this.Registered("gina");
    Messenger.Broadcast("reconnect");
    RunUntil(() => game.state == State.Configuring);
    lock (this.servers.got) {
      Assert.Equal(2, this.servers.got.Count(line => line.StartsWith("game: login authentication [\"gina\"")));
    }
  }

  /// <summary>
  /// Logout is checked two ways: called directly, where exactly one sessionChanged with an empty
  /// argument is expected, and through the logout event in the game level, which should also return
  /// to the main menu.
  /// </summary>
  [Fact]
  public void LogoutForgetsTheUser() {
    GameManager game = this.Boot("main-menu");
    game.CacheUser("hank", "token");
    this.Listen("sessionChanged");
    game.Logout();
    Assert.False(game.IsLoggedIn());
    Assert.Equal(new[] { "sessionChanged: " }, this.heard);

    game.CacheUser("hank", "token");
    Application.LoadLevel("game");
    Messenger.Broadcast("logout");
    Assert.False(game.IsLoggedIn());
    Assert.Equal("main-menu", Application.loadedLevelName);
  }

  /// <summary>
  /// After loadMainMenu, SessionChanged is expected to broadcast nothing and initial to be reset;
  /// logging in again should run configuration without logging Caching objects a second time,
  /// counted over the whole captured log.
  /// </summary>
  [Fact]
  public void MainMenuResetsConfigurationAndALaterLoginCachesNoMore() {
    GameManager game = this.Registered("ivy");
    Assert.False(ConfigurationCommand.initial);
    this.Listen("sessionChanged");
    Messenger.Broadcast("loadMainMenu");
    game.SessionChanged();
    Assert.Empty(this.heard);
    Assert.Equal("main-menu", Application.loadedLevelName);
    Assert.True(ConfigurationCommand.initial);

    game.LoginAsUserWithToken("ivy", PlayerPrefs.GetString("authToken"));
    RunUntil(() => !ConfigurationCommand.initial);
    Assert.Single(Regex.Matches(this.Logged(), "Caching objects"));
  }

  /// <summary>
  /// Name and lock changes arrive as object-typed events; the lock should be saved to PlayerPrefs
  /// and the name passed on in the next sessionChanged.
  /// </summary>
  [Fact]
  public void PlayerNameAndLockAreKept() {
    GameManager game = this.Boot("main-menu");
    this.Listen("sessionChanged");
    Messenger.Broadcast<object>("playerNameDidChange", "jack");
    Messenger.Broadcast<object>("playerLockDidChange", "locked");
    game.SessionChanged();
    Assert.Equal("locked", PlayerPrefs.GetString("playerLock"));
    Assert.Equal(new[] { "sessionChanged: jack" }, this.heard);
  }

  [Fact]
  public void HostsAndPlatformFollowThePrefsAndThePlatform() {
    GameManager game = this.Boot("main-menu");
    PlayerPrefs.SetString("gateway", "production");
    PlayerPrefs.SetString("api", "10.0.0.7:5003");
    Assert.Equal("production", game.GatewayHost());
    Assert.Equal("http://10.0.0.7:5003", game.APIHost());
    Assert.True(game.IsProduction());
    PlayerPrefs.DeleteAll();
    Assert.Equal("http://localhost:5001", game.GatewayHost());
    Assert.Equal("http://localhost:5003", game.APIHost());
    Assert.False(GameManager.IsMobile() || GameManager.IsGame());

    Application.platform = RuntimePlatform.OSXPlayer;
    Assert.Equal("Deepworld.app", game.Executable());
    Assert.Equal("http://patches.example/patches/mac", game.UpdateUrl());
    Application.platform = RuntimePlatform.Android;
    Assert.True(GameManager.IsTiny());
  }

  /// <summary>
  /// The request finishes inside CreateGatewayRequest, so answered is set at once; the gateway log
  /// line should show unity and version fields sent beside name, and the request component should
  /// be gone afterwards.
  /// </summary>
  [Fact]
  public void GatewayRequestsSendTheClientBesideTheOptions() {
    GameManager game = this.Boot("main-menu");
    WWWRequest answered = null;
    game.CreateGatewayRequest("players", new Hashtable { { "name", "kate" } }, request => answered = request, BestHTTP.HTTPMethods.Post);
    Assert.Equal("kate", answered.response.GetString("name"));
    Assert.Null(answered.error);
    Assert.Contains(this.servers.got, line => line.Contains("unity=true") && line.Contains("version=3.13.1") && line.Contains("name=kate"));
    Assert.Null(game.gameObject.GetComponent<GatewayRequest>());
  }

  /// <summary>
  /// The audio source is only a flag here, so isPlaying being true shows the homeSfx event led to
  /// Play being called.
  /// </summary>
  [Fact]
  public void HomeSoundPlays() {
    GameManager game = this.Boot("main-menu");
    Messenger.Broadcast("homeSfx", GameGui.Sound.CraftingSuccess);
    Assert.True(game.defaultGuiSfxAudioSource.isPlaying);
  }

  /// <summary>
  /// One 60-second frame is run, then up to 50 frames of 10000 s each until the projection matrix
  /// differs from the one saved before.
  /// </summary>
  [Fact]
  public void ReticulatedSplinesFlipTheCameraAfterAMinute() {
    GameManager game = this.Boot("main-menu");
    Matrix4x4 before = Camera.main.projectionMatrix;
    game.OnSplinesReticulated();
    Assert.True(GameManager.splinesReticulated);
    Application.Frame(60f);
    for (int frame = 0; frame < 50 && Camera.main.projectionMatrix.Equals(before); frame++) {
      Application.Frame(10000f);
    }
    Assert.NotEqual(before, Camera.main.projectionMatrix);
  }

  /// <summary>
  /// Expects $1, $2 and so on to be replaced by the arguments in order, and an unknown key to come
  /// back unchanged.
  /// </summary>
  [Fact]
  public void LocaleReplacesPlaceholdersAndKeepsUnknownKeys() {
    Assert.Equal("Purchase Sword for $5?", Locale.Text("purchase.buy", "Sword", "5"));
    Assert.Equal("no.such.key", Locale.Text("no.such.key"));
    Assert.Equal("a b c", Locale.Text("$1 $2 $3", "a", "b", "c"));
  }

  /// <summary>
  /// Invokes every non-public instance method marked with ContextMenu; the queued line comes from
  /// Command.ToString, identity then JSON data, giving ZoneChange ["hub"].
  /// </summary>
  [Fact]
  public void DebugMenuLogsStatesAndQueuedCommands() {
    GameManager game = this.Registered("liam");
    game.commandManager.Add(new Command(Command.Identity.ZoneChange, new object[] { "hub" }));
    foreach (MethodInfo method in typeof(GameManager).GetMethods(BindingFlags.Instance | BindingFlags.NonPublic).Where(method => method.GetCustomAttribute<ContextMenuAttribute>() != null)) {
      method.Invoke(game, null);
    }
    Assert.Contains("Game state: Configuring\nConnected: True\nActive chunks: 0, Pending chunks: 0\n[CommandManager] Queued ZoneChange [\"hub\"]", this.Logged());
  }

  /// <summary>
  /// The elapsed time may print in exponent form such as 1E-05, which the pattern allows through
  /// the E and minus characters.
  /// </summary>
  [Fact]
  public void LoadingMessagesAreLoggedWithTheTimeSinceTheLast() {
    this.Boot("main-menu");
    Messenger.Broadcast("loadingMessageChanged", "Hello");
    Assert.Matches(@"Loading message changed to 'Hello' \(after [\d.E-]+ sec\)", this.Logged());
  }
}

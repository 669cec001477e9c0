/*
 * Persistent singleton that runs the client's session lifecycle. It reads saved credentials and
 * endpoints from PlayerPrefs and posts login or registration requests to the gateway. On success
 * it configures a ServerManager, loads the game scene and connects. Progress is kept in a
 * GameState value that Messenger handlers move forward, and Update checks the connection each
 * frame, aborting when it drops outside the Preparing, Transitioning or Aborted states. Listeners
 * are added in Awake and again after every scene load, since scene changes here are preceded by
 * Messenger.Cleanup.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using CodeStage.AntiCheat.ObscuredTypes;

public class GameManager : Singleton<GameManager> {
  public static readonly string Version = "3.13.1";
  public static readonly uint SteamAppId = 340810;

  /// <summary>
  /// Static flag, stored as an ObscuredBool, set by OnSplinesReticulated; no code in this class
  /// clears it.
  /// </summary>
  public static ObscuredBool splinesReticulated = false;

  /// <summary>
  /// Inactive after Awake or an authentication error, Preparing while the game scene loads,
  /// Connecting once Connect is called, Configuring after Configure, Active on zone entry,
  /// Transitioning during a zone change, Aborted after AbortGame.
  /// </summary>
  public enum GameState {
    Inactive,
    Preparing, 
    Connecting,
    Configuring,
    Active,
    Transitioning,
    Aborted
  }

  private GameState _state;

  public GameState state {
    get {
      return _state;
    }
  }

  private ServerManager serverManager;
  public CommandManager commandManager;
  public Config config;

  public string pendingErrorMessage { get; set; }

  private bool _serverTrouble;
  /// <summary>
  /// Set when the app starts already in the game scene; a failed authentication then returns the
  /// player to the main menu instead of leaving a scene with no session.
  /// </summary>
  private bool _skippedMainMenu;

  public bool serverTrouble {
    get {
      return _serverTrouble;
    }
  }

  public static GUISkin defaultSkin;
  public static GUISkin defaultHeaderSkin;

  public AudioSource defaultGuiSfxAudioSource;

  public bool testMobile;

  // Static Methods

  public static bool IsGame() {
    return Application.loadedLevelName == "game";
  }

  /// <summary>
  /// In the editor the testMobile inspector flag forces the mobile path; otherwise only iOS and
  /// Android players count.
  /// </summary>
  public static bool IsMobile() {
    if (Application.isEditor && Singleton<GameManager>.main.testMobile) {
      return true;
    }
    return Application.platform == RuntimePlatform.IPhonePlayer || Application.platform == RuntimePlatform.Android;
  }

  public static void GC() {
    System.GC.Collect();
  }

  /// <summary>
  /// Appends the lowercased platform name, e.g. "windows" or "mac"; an unrecognised platform gives
  /// "unknown unity platform", spaces included.
  /// </summary>
  public string UpdateUrl() {
    return "http://patches.example/patches/" + this.PlatformName().ToLower();
  }

  protected override void Awake() {
    // When resetPrefs is 1 every preference is wiped, but gateway, username and token are read
    // first and written back, so the player keeps the same server and login; resetPrefs itself is
    // removed by DeleteAll.
    if (PlayerPrefs.GetInt("resetPrefs") == 1) {
      string hostname = PlayerPrefs.GetString("gateway");
      string username = PlayerPrefs.GetString("username");
      string authToken = PlayerPrefs.GetString("authToken");

      PlayerPrefs.DeleteAll();
      PlayerPrefs.SetString("gateway", hostname);
      PlayerPrefs.SetString("username", username);
      PlayerPrefs.SetString("authToken", authToken);
    }

    // Setup below runs only if the base Awake left destroyed false; DontDestroyOnLoad then keeps
    // this object, its CommandManager and any components added later across scene loads.
    base.Awake();

    if (!this.destroyed) {
      DontDestroyOnLoad(this.gameObject);

      _serverTrouble = false;

      commandManager = new CommandManager();

      _state = GameState.Inactive;

      // A DPI of 200 or more picks the mobile skins: a 326-dpi phone gets the mobile skin, a
      // 96-dpi monitor the default one.
      defaultSkin = (Screen.dpi >= 200) ? (GUISkin) Resources.Load("Graphics/Default Mobile GUISkin") : (GUISkin) Resources.Load("Graphics/Default GUISkin");
      defaultHeaderSkin = (Screen.dpi >= 200) ? (GUISkin) Resources.Load("Graphics/Default Mobile Header GUISkin") : (GUISkin) Resources.Load("Graphics/Default Header GUISkin");

      AddListeners();
      DG.Tweening.DOTween.Init(true, true, DG.Tweening.LogBehaviour.ErrorsOnly);
      Holoville.HOTween.HOTween.Init(true, false, false);
    }

    // Runs even when destroyed is true; -1 asks Unity for the platform's default frame rate.
    Application.targetFrameRate = -1;
  }

  void OnLevelWasLoaded(int level) {
    if (!this.destroyed) {
      AddListeners();
    }
  }

  ////////////////////
  //// "ANTI-CHEAT"

  public void OnSplinesReticulated() {
    splinesReticulated = true;
    // Each call starts another coroutine, so repeated calls run several side by side.
    StartCoroutine(ReticulateSplines());
  }

  /// <summary>
  /// After a 60-second delay this loops once per frame forever. The counter named seconds counts
  /// frames, so the Perlin loop does seconds*100 samples (frame 10: 1,000; frame 600: 60,000).
  /// increment grows by deltaTime/10,000, about 0.0001 per real second, so after roughly 1,000
  /// seconds a frame has about a 10% chance of flipping the main camera's projection.
  /// </summary>
  IEnumerator ReticulateSplines() {
    yield return new WaitForSeconds(60);

    int seconds = 0;
    float noise = 0f;
    float increment = 0f;
    while (true) {
      seconds++;

      increment += Time.deltaTime * 0.0001f;

      for (int i = 0; i < seconds * 100; i++) {
        noise += Mathf.PerlinNoise(i * 0.00001f, i * 0.00002f);
      }

      if (increment > UnityEngine.Random.Range(0f, 1f)) {
        Matrix4x4 m = Camera.main.projectionMatrix;
        // Each axis sign is drawn independently, so a flip may leave the view unchanged (+1,+1),
        // mirror one axis, or turn it 180 degrees (-1,-1); it compounds on the current matrix, so
        // a later flip can undo an earlier one.
        m *= Matrix4x4.Scale(new Vector3((UnityEngine.Random.value < 0.5f ? -1 : 1), (UnityEngine.Random.value < 0.5f ? -1 : 1), 1f));
        Camera.main.projectionMatrix = m;
      }

      yield return null;
    }
  }

    ////////////////////

  private void AddListeners() {
    Messenger.AddListener<object>("zoneEntered", OnZoneEntered);
    Messenger.AddListener<string>("authenticationError", OnAuthenticationError);
    Messenger.AddListener("loadMainMenu", LoadMainMenu);
    Messenger.AddListener("reconnect", OnShouldReconnect);
    Messenger.AddListener("logout", OnLogoutRequested);
    Messenger.AddListener<object>("playerNameDidChange", OnPlayerNameDidChange);
    Messenger.AddListener<object>("playerLockDidChange", OnPlayerLockDidChange);
    Messenger.AddListener<GameGui.Sound>("homeSfx", OnHomeSfx);
    Messenger.AddListener<object>("playerWillChangeZone", OnPlayerWillChangeZone);
    Messenger.AddListener<string>("loadingMessageChanged", OnLoadingMessageChanged);
  }

  /// <summary>
  /// Used for every state change after Awake's direct assignment.
  /// </summary>
  private void State(GameState newState) {
    if (newState != this._state) {
      this._state = newState;
    }
  }

	// Use this for initialization
	void Start () {
    // Logs in with cached credentials; if none are saved, nothing further happens.
    if (IsGame()) {
      _skippedMainMenu = true;
      LoginAsCurrentUser();
    }
	}

  public void LoadMainMenu() {
    Debug.Log("Loading main menu (current scene is " + Application.loadedLevelName + ")");
    // Does nothing if a scene whose name starts with main-menu is already loaded; otherwise clears
    // the zone, cleans Messenger, loads the menu and resets ConfigurationCommand.initial to true.
    if (!Application.loadedLevelName.StartsWith("main-menu")) {
      ReplaceableSingleton<Zone>.main.Clear();
      Messenger.Cleanup();
      Application.LoadLevel("main-menu");
      Debug.Log("[GameManager] Loaded level 'main-menu'");
      ConfigurationCommand.initial = true;
    }
  }

  public void LoadPools() {
    // Instantiates the Pool Manager prefab only on the first call; PrepareConnection uses a null
    // poolManager to decide whether to show the Caching objects message.
    if (this.poolManager == null) {
      GameObject poolManagerObject = (GameObject) Instantiate(Resources.Load("Prefabs/Core/Pool Manager"));
      this.poolManager = poolManagerObject.GetComponent<PoolManager>();
    }
  }

  private bool CanReachGateway() {
    return true;
  }

  public string GatewayHost() {
    string gateway = PlayerPrefs.GetString("gateway", "local");
    if (gateway == "local") {
      return "http://localhost:5001";
    } else if (Regex.IsMatch(gateway, @"\d+\.\d+\.\d+\.\d+(\:\d+)?")) {
      return "http://" + gateway;
    } else {
      return gateway;
    }
  }

  /// <summary>
  /// Same mapping as GatewayHost, for the api preference and localhost port 5003.
  /// </summary>
  public string APIHost() {
    string api = PlayerPrefs.GetString("api", "local");
    if (api == "local") {
      return "http://localhost:5003";
    } else if (Regex.IsMatch(api, @"\d+\.\d+\.\d+\.\d+(\:\d+)?")) {
      return "http://" + api;
    } else {
      return api;
    }
  }

  public Hashtable CurrentUser() {
    string username = PlayerPrefs.GetString("username");
    string authToken = PlayerPrefs.GetString("authToken");

    // GetString returns an empty string for a missing key, so a logged-out user yields null, which
    // IsLoggedIn and LoginAsCurrentUser depend on.
    if (username != null && username.Length > 0 && authToken != null && authToken.Length > 0) {
      Hashtable options = new Hashtable();

      options.Add("name", username);
      options.Add("token", authToken);

      return options;
    } else {
      return null;
    }
  }

  public void LoginAsCurrentUser() {
    Hashtable options = CurrentUser();
    // Without cached credentials this does nothing.
    if (options != null) {
      AuthenticateWithRequest("sessions", options);
    }
  }

  /// <summary>
  /// On success the callback caches the returned token, so later launches log in through
  /// LoginAsCurrentUser without the password.
  /// </summary>
  public void LoginAsUser(string username, string password) {
    Hashtable options = new Hashtable();
    options.Add("name", username);
    options.Add("password", password);

    AuthenticateWithRequest("sessions", options);
  }

  public void LoginAsUserWithToken(string username, string token) {
    Hashtable options = new Hashtable();
    options.Add("name", username);
    options.Add("token", token);

    AuthenticateWithRequest("sessions", options);
  }

  /// <summary>
  /// Posts to players instead of sessions; the same callback applies, so a successful response must
  /// carry server, name and auth_token like a login.
  /// </summary>
  public void RegisterAsUser(string username) {
    Hashtable options = new Hashtable();
    options.Add("name", username);
    options.Add("premium", false);

    AuthenticateWithRequest("players", options);
  }

  public void CacheUser(string username, string authToken) {
    PlayerPrefs.SetString("username", username);
    PlayerPrefs.SetString("authToken", authToken);
  }

  private void OnPlayerNameDidChange(object newName) {
    PlayerPrefs.SetString("username", (string) newName);
  }

  private void OnPlayerLockDidChange(object lockMessage) {
    PlayerPrefs.SetString("playerLock", (string) lockMessage);
  }

  public void SessionChanged() {
    string username = PlayerPrefs.GetString("username");
    // Broadcasts the saved name, or null when it is empty, so listeners can tell a logout from a
    // login.
    Messenger.Broadcast("sessionChanged", (username != null && username.Length > 0) ? username : null);
  }

  public bool IsLoggedIn() {
    return CurrentUser() != null;
  }

  public void Logout() {
    // Removing both keys makes CurrentUser return null; from the game scene the menu is loaded
    // before the session change is announced.
    PlayerPrefs.DeleteKey("username");
    PlayerPrefs.DeleteKey("authToken");
    if (IsGame()) {
      LoadMainMenu();
    }
    SessionChanged();
  }

  private void OnLogoutRequested() {
    Logout();
  }

  public GatewayRequest CreateGatewayRequest(string path, Hashtable options, Action<WWWRequest> callback, BestHTTP.HTTPMethods method) {    
    // Each request is a new GatewayRequest component on this persistent object, started at once;
    // results arrive only through the callback.
    GatewayRequest request = (GatewayRequest) gameObject.AddComponent(typeof(GatewayRequest));
    request.path = path;
    request.options = options;
    request.callback = callback;
    request.method = method;
    request.Begin();
    return request;
  }

  private void AuthenticateWithRequest(string path, Hashtable options) {
    Action<WWWRequest> callback = delegate(WWWRequest req) {
      // A transport error wins; without one, a response lacking auth_token becomes a generic
      // message, so the success branch always has a token.
      string error = (req.error != null) ? req.error : ((req.response != null && req.response.Get("auth_token") != null) ? null : "Oops - there was an unknown error. Please try again!");

      if (error == null) {
        Debug.Log ("Connecting to server " + req.response["server"]);
        commandManager.Clear();

        string[] serverParts = req.response.GetString("server").Split(new char[] { ':' });
        string username = req.response.GetString("name");
        string authToken = req.response.GetString("auth_token");
        CacheUser(username, authToken);

        // Added once and reused on later logins; its fields are overwritten every time.
        if (serverManager == null) {
          serverManager = (ServerManager) gameObject.AddComponent(typeof(ServerManager));          
        }

        serverManager.gameManager = this;
        serverManager.username = username;
        serverManager.host = serverParts[0];
        serverManager.port = int.Parse(serverParts[1]);
        serverManager.authToken = authToken;
        StartCoroutine(PrepareConnection());
      } else {
        // OnAuthenticationError also receives this and sets Inactive; a session started in the
        // game scene goes back to the main menu.
        Messenger.Broadcast("authenticationError", error);

        if (_skippedMainMenu) {
          LoadMainMenu();
        }
      }
    };

    this.CreateGatewayRequest(path, options, callback, BestHTTP.HTTPMethods.Post);
  }

  /// <summary>
  /// Outside the game scene it snapshots the zone view, waits a frame, cleans Messenger and loads
  /// the game scene, then waits one more frame before loading pools and connecting. Preparing keeps
  /// Update from aborting meanwhile.
  /// </summary>
  IEnumerator PrepareConnection() {
    this.State(GameState.Preparing);

    if (Application.loadedLevelName != "game") {
      Singleton<SnapshotManager>.main.Snapshot(SnapshotManager.Type.Zone, "Preparing scene...");
      yield return null;
      Messenger.Cleanup();
      Application.LoadLevel("game");
      if (this.poolManager == null) {
        Messenger.Broadcast("loadingMessageChanged", "Caching objects...");
      }
      yield return null;
    }

    this.LoadPools();
    this.State(GameState.Connecting);
    this.serverManager.Connect(true);
    // Resets the timer so the next loading-message log measures from the connect call.
    this.loadingMessageLastChangedAt = Time.realtimeSinceStartup;
  }

  void OnAuthenticationError(string notification) {
    this.State(GameState.Inactive);
    Debug.Log("Authentication error: " + notification);
  }

  void OnZoneEntered(object notification) {
    // Runs on every zone entry, including after zone changes, so SystemDetails.Submit is called
    // each time.
    this.State(GameState.Active);
    Messenger.Broadcast("loadingMessageChanged", "Entering world...");

    SystemDetails.Submit();
  }

  float loadingMessageLastChangedAt;

  void OnLoadingMessageChanged(string msg) {
    // Uses realtime, ignoring time scale; messages at 12.0 s and 15.5 s log "after 3.5 sec".
    float diff = Time.realtimeSinceStartup - loadingMessageLastChangedAt;
    loadingMessageLastChangedAt = Time.realtimeSinceStartup;

    Debug.Log("[GameManager] Loading message changed to '" + msg + "' (after " + diff + " sec)");
  }

  public void Reconnect() {
    // Only an Active session is moved to Transitioning, which stops Update from aborting once the
    // server is disconnected below.
    if (this._state == GameState.Active) {
      this.PrepareForZoneChange();
    }

    Debug.Log("[GameManager] Reconnecting...");

    Singleton<ServerManager>.main.Disconnect();
    if (ReplaceableSingleton<Zone>.main != null) {
      ReplaceableSingleton<Zone>.main.Clear();
    }

    if (!IsGame()) {
      Application.LoadLevel("game");
      Debug.Log("[GameManager] Loaded level 'game'");
    }

    // Repeats the cached-credential login; the success callback restarts PrepareConnection.
    Singleton<GameManager>.main.LoginAsCurrentUser();
  }

  public void OnShouldReconnect() {
    Singleton<SnapshotManager>.main.Snapshot(SnapshotManager.Type.Zone, null);
    this.Reconnect();
  }

  public void ChangeZone(string zoneNameOrId) {
    // Only sends the request; the state changes when playerWillChangeZone arrives.
    Command.Send(Command.Identity.ZoneChange, new object[]{ zoneNameOrId });
  }

  void OnPlayerWillChangeZone(object notification) {
    this.PrepareForZoneChange();
  }

  public void PrepareForZoneChange() {
    // The guard makes repeated calls during one change snapshot and post the message only once.
    if (this._state != GameState.Transitioning) {
      Singleton<SnapshotManager>.main.Snapshot(SnapshotManager.Type.Zone, null);
      Messenger.Broadcast("loadingMessageChanged", "Requesting world...");
      this.State(GameState.Transitioning);
    }
  }

  public void Configure(Dictionary<string, object> configData) {
    // Config.main is fetched on first use and reused; Load runs before the state moves to
    // Configuring.
    if (this.config == null) {
      this.config = Config.main;
    }
    
    this.config.Load(configData);
    this.State(GameState.Configuring);
  }

  public static bool IsTiny() {
    return IsMobile();
  }

  /// <summary>
  /// Editors map to their desktop names; any other platform returns the default string, which makes
  /// Executable return null.
  /// </summary>
  public string PlatformName() {
    switch (Application.platform) {
      case RuntimePlatform.OSXEditor:
      case RuntimePlatform.OSXPlayer:
        return "Mac";
      case RuntimePlatform.WindowsPlayer:
      case RuntimePlatform.WindowsEditor:
        return "Windows";
      case RuntimePlatform.IPhonePlayer:
        return "iOS";
      case RuntimePlatform.Android:
        return "Android";
      default:
        return "Unknown Unity Platform";
    }
  }

  public string Executable() {
    switch (this.PlatformName()) {
      case "Mac":
        return "Deepworld.app";
      case "Windows":
        return "Deepworld.exe";
      default:
        return null;
    }
  }

  public bool IsProduction() {
    // A missing key reads as an empty string, not "local", so it gives false.
    return PlayerPrefs.GetString("gateway") == "production";
  }

  public void OnHomeSfx(GameGui.Sound snd) {
    // Only the crafting-success sound is played, through the inspector-assigned source; other
    // sounds are ignored.
    if (snd == GameGui.Sound.CraftingSuccess) {
      this.defaultGuiSfxAudioSource.Play(); 
    }
  }

  PoolManager poolManager;

  void Update() {
    // Nothing runs until a login has created serverManager. Aborted is excluded so AbortGame runs
    // once per lost connection, not every frame.
    if (this.serverManager != null) {
      if (!this.serverManager.IsConnected() && this._state != GameState.Preparing && this._state != GameState.Transitioning && this._state != GameState.Aborted) {
        this.AbortGame("Lost connection.");
      }

      if (IsGame()) {
        // Queued commands run only while the game scene is loaded.
        this.commandManager.RunCommands();
      }
    }
  }

  public void AbortGame(string message) {
    // Setting Aborted first stops Update from calling this again.
    this.State(GameState.Aborted);

    if (this.serverManager != null) {
      this.serverManager.Disconnect();
    }


    if (IsGame()) {
      // Only in the game scene with no active zone is the player sent to the menu and the message
      // re-raised as an authentication error.
      if (!Zone.IsActive()) {
        this.LoadMainMenu();
        StartCoroutine(AbortWithAuthenticationError(message));
      }
    }

    // Sent in every case, whether or not the scene changed.
    Messenger.Broadcast("disconnectedWithMessage", message);
    Messenger.Broadcast("loadingMessageChanged", "Disconnecting...");

    Debug.Log("[GameManager] Aborted game: " + message);
  }

  private IEnumerator AbortWithAuthenticationError(string message) {
    // Remove lingering UI
    yield return null;
    // One frame after LoadMainMenu; OnAuthenticationError also resets the state to Inactive.
    Messenger.Broadcast("authenticationError", message);
    yield return null;
  }

  [ContextMenu("Log States")]
  void LogStates() {
    Debug.Log("Game state: " + this._state);
    Debug.Log("Connected: " + this.serverManager.IsConnected());
    Debug.Log("Active chunks: " + ReplaceableSingleton<Zone>.main.ActiveChunks().Length + ", Pending chunks: " + ReplaceableSingleton<Zone>.main.PendingChunks().Length);
  }

  [ContextMenu("Log Queued Commands")]
  void LogQueuedCommands() {
    this.commandManager.Log();
  }
}

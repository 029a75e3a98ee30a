/*
 * Acts as a central singleton: it signs the user in, talks to the game server over HTTP and a
 * WebSocket, and keeps the block grids for the play field. Awake stores the instance, and the
 * static Do* methods forward to it so UI code needs no reference. Every HTTP call goes through
 * ServerActionAsync, which queues its success or failure handler instead of calling it. Decoded
 * socket messages go onto a second queue, and Update drains both queues. Session values live in
 * static fields mirrored into PlayerPrefs.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using HTTP;
using WebSocketSharp;
using UnityEngine.UI;

public class GameLogic : MonoBehaviour {

	public string ServerURL = "https://server.example";
  /// <summary>
  /// Handlers queued by HTTP replies. Update runs and empties this queue, and each access locks the
  /// queue itself.
  /// </summary>
  Queue<System.Action> callbacks;
  /// <summary>
  /// Start loads these from PlayerPrefs, and Login and Logout overwrite them.
  /// </summary>
  internal static string userName = null, userId = null, userMail = null, userToken = null, userPassword = null;
  public bool UseLocalhost;
  public string VERSION;
  public Text VersionLabel;

  Hashtable user;
  public LoginDialog LoginDialog;
  /// <summary>
  /// Assigned in Awake; while it is null, the static Do* wrappers do nothing.
  /// </summary>
  internal static GameLogic instance;
  public Text UserLabel;
  WebSocket ws;

  public static Game currentGame;
  public static Player self;
  public static Dictionary<string, Player> playerById;
  /// <summary>
  /// Decoded socket messages waiting for Update to pass them to HandleMessage.
  /// </summary>
  Queue<Hashtable> messages;
  public bool SocketOpen { get; private set; }

  public GameObject ObjectsRoot;
  public GameObject BlockPrefab;
  public GameObject BlockBackPrefab;
  public GameObject WalkToTile;
  /// <summary>
  /// Each grid has 200 columns and 100 rows. World x from -99 to 99 maps to index x + 100, and y
  /// from 0 to 99 is used as is.
  /// </summary>
  SnowIceBack[,] backs;
  SnowIceBlock[,] blocks;
  public List<SnowIceBlock> Anchors;

  void Awake() {
    instance = this;
    Screen.sleepTimeout = SleepTimeout.NeverSleep;
    callbacks = new Queue<System.Action>();
    messages = new Queue<Hashtable>();
    playerById = new Dictionary<string, Player>();
    blocks = new SnowIceBlock[200,100];
    backs = new SnowIceBack[200,100];
    VersionLabel.text = "V " + VERSION;
  }

  void Start() {
    // Holding Left Alt skips the saved session. Unless values are already in memory, the login
    // dialog then opens.
    if(!Input.GetKey(KeyCode.LeftAlt)) {
      userName = PlayerPrefs.GetString("UserName");
      userId = PlayerPrefs.GetString("UserId");
      userMail = PlayerPrefs.GetString("UserMail");
      userToken = PlayerPrefs.GetString("UserToken");
      userPassword = PlayerPrefs.GetString("UserPassword");
    }
    // Signing in automatically needs both a mail and a password; otherwise the dialog opens with
    // the known mail filled in.
    if(!string.IsNullOrEmpty(userMail) && !string.IsNullOrEmpty(userPassword)) {
      Login(userMail, userPassword, "MainMenu");
    } else {
      LoginDialog.gameObject.SetActive(true);
      LoginDialog.PrefillMail(userMail);
    }
  }

  internal static void DoLogin(string mail, string password, string gotoMenu) {
    if(instance != null) instance.Login(mail, password, gotoMenu);
  }

  void Login(string mail, string password, string gotoMenu) {
    // On success, name, _id and token from the reply are stored in memory and in PlayerPrefs.
    // Pending invites are then fetched, and the view slides to gotoMenu when it is not null.
    ServerActionAsync("/user/login", "post", "Signing in", (json) => {
      user = json;
      userName = (string)user["name"];
      userMail = mail;
      userPassword = password;
      userId = (string)user["_id"];
      userToken = (string)user["token"];
      UserLabel.text = "Signed in as " + userName;
      PlayerPrefs.SetString("UserName", userName);
      PlayerPrefs.SetString("UserId", userId);
      PlayerPrefs.SetString("UserMail", userMail);
      PlayerPrefs.SetString("UserToken", userToken);
      PlayerPrefs.SetString("UserPassword", userPassword);
      if(((ArrayList)user["invites"]).Count > 0) {
        GetInvites();
      }
      if(gotoMenu != null) MenuTransitions.DoSlideToMenu(gotoMenu, MenuTransitions.TransitionType.SLIDE_LEFT, 0.5f);
    }, (response) => {
      user = null;
      userName = null;
      userPassword = null;
      userId = null;
      userToken = null;
      UserLabel.text = string.Empty;
      PlayerPrefs.SetString("UserName", string.Empty);
      PlayerPrefs.SetString("UserId", string.Empty);
      PlayerPrefs.SetString("UserToken", string.Empty);
      PlayerPrefs.SetString("UserPassword", string.Empty);
      Start();
    }, "mail", mail, "password", password);
  }

  /// <summary>
  /// Clears the same values as a failed login and reruns Start, which opens the login dialog with
  /// the last mail filled in.
  /// </summary>
  public void Logout() {
    user = null;
	  userName = null;
	  userPassword = null;
	  userId = null;
	  userToken = null;
    UserLabel.text = string.Empty;
    PlayerPrefs.SetString("UserName", string.Empty);
    PlayerPrefs.SetString("UserId", string.Empty);
    PlayerPrefs.SetString("UserToken", string.Empty);
    PlayerPrefs.SetString("UserPassword", string.Empty);
    Start();
  }

  internal static void DoCreateAccount(string username, string mail, string password) {
    if(instance != null) instance.CreateAccount(username, mail, password);
  }

  void CreateAccount(string username, string mail, string password) {
    ServerActionAsync("/user/create", "post", "Creating account", (json) => {
      UIDialog.Queue("Success", "Account created.\nCongratulations, and welcome!", false);
      // The new account is signed in at once with the same credentials.
      Login(mail, password, "MainMenu");
    }, (response) => {
      UIDialog.Queue("Error", "User creation failed:\n" + response.Text, false);
    }, "name", username, "mail", mail, "password", password);
  }

  internal static void DoCreateGame(string gameName, Hashtable parameters) {
    if(instance != null) instance.CreateGame(gameName, parameters);
  }

  void CreateGame(string gameName, Hashtable parameters) {
    ServerActionAsync("/game/create", "post", "Creating game", (json) => {
      InitGame(json);
      OpenWebSocket();
    }, (response) => {
      // A 409 reply leaves the current game and sends the same request again, and this repeats for
      // as long as the server answers 409.
      if(response.status == 409) {
        LeaveGame();
        CreateGame(gameName, parameters);
      } else {
        UIDialog.Queue("Error", "Game creation failed:\n" + response.Text, false);
      }
    }, "name", gameName, "maxPlayers", 2, "parameters", parameters);
  }

  internal static void DoJoinGame(string gameID) {
    if(instance != null) instance.JoinGame(gameID);
  }
	
  void JoinGame(string gameID) {
    // Unlike CreateGame, the game record sits under the reply's game key, and the waiting menu is
    // shown before the socket opens.
    ServerActionAsync("/game/join/" + gameID, "post", "Joining game", (json) => {
      Hashtable game = (Hashtable)json["game"];
      InitGame(game);
      MenuTransitions.DoSlideToMenu("WaitForPlayers", MenuTransitions.TransitionType.SLIDE_LEFT, 0.5f);
      OpenWebSocket();
    }, (response) => {
      if(response.status == 409) {
        LeaveGame();
        JoinGame(gameID);
      } else {
        UIDialog.Queue("Error", "Error joining game:\n" + response.Text, false);
      }
    });
		
  }

  /// <summary>
  /// The parameters table must hold level as a boxed int for the cast to succeed. The player array
  /// starts with two empty slots.
  /// </summary>
  void InitGame(Hashtable json) {
    Hashtable parameters = (Hashtable)json["parameters"];
    currentGame = new Game() {
      name = (string)json["name"],
      maxPlayers = 2,
      createdAt = (string)json["createdAt"],
      createdBy = (string)json["createdBy"],
      players = new Player[2],
      startLevel = (int)parameters["level"]
    };
  }

  internal static void DoLeaveGame(System.Action success = null) {
    if(instance != null) instance.LeaveGame(success);
  }

  /// <summary>
  /// Closing the socket counts as leaving; success runs afterwards if one was given.
  /// </summary>
  void LeaveGame(System.Action success = null) {
    CloseWebSocket();
    if(success != null) success();
  }

  internal static void DoStartGame(bool initiated = false, Hashtable parameters = null) {
    if(instance != null) instance.StartGame(initiated, parameters);
  }

  /// <summary>
  /// Only the player who starts the game broadcasts startgame. Peers receive it through
  /// HandleMessage, which calls this method with initiated false, so the event is not sent back. An
  /// initiated call needs an open ws.
  /// </summary>
  void StartGame(bool initiated = false, Hashtable parameters = null) {
    currentGame.started = true;
    MenuTransitions.DoSlideToMenu(null, MenuTransitions.TransitionType.SLIDE_LEFT, 0.5f);
    if(initiated) {
      Hashtable order = new Hashtable();
      order.Add("type", "event");
      order.Add("scope", "broadcast");
      order.Add("key", "startgame");
      order.Add("parameters", parameters);
      ws.Send(JSON.JsonEncode(order));
    }
  }


  /// <summary>
  /// Returns null outside x -99..99 and y 0..99. For example, (-5, 3) reads backs[95, 3].
  /// </summary>
  public SnowIceBack GetBack(int x, int y) {
    if(x > -100 && x < 100 && y > -1 && y < 100) {
      return backs[x + 100, y];
    } else {
      return null;
    }
  }

  /// <summary>
  /// Writes outside the grid range are ignored.
  /// </summary>
  public void SetBack(int x, int y, SnowIceBack back) {
    if(x > -100 && x < 100 && y > -1 && y < 100) {
      backs[x + 100, y] = back;
    }
  }

  public SnowIceBlock GetBlock(int x, int y) {
    if(x > -100 && x < 100 && y > -1 && y < 100) {
      return blocks[x + 100, y];
    } else {
      return null;
    }
  }

  public void SetBlock(int x, int y, SnowIceBlock block) {
    if(x > -100 && x < 100 && y > -1 && y < 100) {
      // Removing a block from a cell with no back creates one. An old state of NORMAL gives a
      // NORMAL back, and any other state gives BOMB_ARMED. Because this reads the old block, it
      // must run before the cell is overwritten below.
      if(block == null && backs[x + 100, y] == null) {
        backs[x + 100, y] = ((GameObject)Instantiate(BlockBackPrefab)).GetComponent<SnowIceBack>();
        backs[x + 100, y].SetState(blocks[x + 100, y].State == SnowIceBlock.BlockState.NORMAL ? SnowIceBack.BlockState.NORMAL : SnowIceBack.BlockState.BOMB_ARMED);
        backs[x + 100, y].transform.position = new Vector3(x - 100, y - 100);
        backs[x + 100, y].transform.SetParent(ObjectsRoot.transform);
      }
      blocks[x + 100, y] = block;
    }
  }

  public static void TappedBlock(SnowIceBlock block) {
    ChoiceOverlay.Show(block);
  }

  public static void TappedSelf() {
    ChoiceOverlay.Show(self);
  }

  public static void Deselect() {
    // The cast selects the SnowIceBlock overload of Show for the null argument.
    ChoiceOverlay.Show((SnowIceBlock)null);
  }

  /// <summary>
  /// DestroyImmediate removes the old tiles at once, before WalkMode places new ones in the same
  /// frame.
  /// </summary>
  public void ClearWalkMode() {
    GameObject[] walkTiles = GameObject.FindGameObjectsWithTag("WalkToTile");
    foreach(GameObject walkTile in walkTiles) {
      DestroyImmediate(walkTile);
    }
  }

  /// <summary>
  /// On each side a step on the same level is tried first, then a one-block climb. Only if both
  /// fail are drops of one to three blocks and a two-block jump all tried, so one side can get
  /// several tiles. For example, with the player at (0,5), a block at (-1,5) and empty cells at
  /// (-1,6) and (-1,7), the step fails and (-1,6) gets a tile.
  /// </summary>
  public void WalkMode() {
    ClearWalkMode();
    if(!AddTileIfWalkable(Player.Self.X - 1, Player.Self.Y)) { // First try: walk one block left on the same level
      if(!AddTileIfWalkable(Player.Self.X - 1, Player.Self.Y + 1)) { // Try walking up a stair
        AddTileIfWalkable(Player.Self.X - 1, Player.Self.Y - 1); // Fall one block left
        AddTileIfWalkable(Player.Self.X - 1, Player.Self.Y - 2); // Fall two blocks left
        AddTileIfWalkable(Player.Self.X - 1, Player.Self.Y - 3); // Fall three blocks left
        AddTileIfWalkable(Player.Self.X - 1, Player.Self.Y + 2); // Jump two blocks up and go left
      }
    }

    if(!AddTileIfWalkable(Player.Self.X + 1, Player.Self.Y)) { // First try: walk one block right on the same level
      if(!AddTileIfWalkable(Player.Self.X + 1, Player.Self.Y + 1)) { // Try walking up a stair
        AddTileIfWalkable(Player.Self.X + 1, Player.Self.Y - 1); // Fall one block right
        AddTileIfWalkable(Player.Self.X + 1, Player.Self.Y - 2); // Fall two blocks right
        AddTileIfWalkable(Player.Self.X + 1, Player.Self.Y - 3); // Fall three blocks right
        AddTileIfWalkable(Player.Self.X + 1, Player.Self.Y + 2); // Jump two blocks up and go right
      }
    }

  }

  /// <summary>
  /// A cell is walkable when it and the cell above are empty and it sits on row 0 or on top of a
  /// block. Because GetBlock returns null out of range, cells outside the grid count as empty.
  /// </summary>
  bool AddTileIfWalkable(int x, int y) {
    if(GetBlock(x, y) == null && GetBlock(x, y + 1) == null) { // Can stand there should there be no block, and no block on top
      if(y == 0 || GetBlock(x, y - 1) != null) { // If we're on the ground or on top of a block
        GameObject tile = (GameObject)Instantiate(WalkToTile);
        tile.transform.position = new Vector3(x - 100, y - 100);
        tile.transform.SetParent(ObjectsRoot.transform);
        return true;
      }
    }
    return false;
  }

  /// <summary>
  /// The tiles are rebuilt from Player.Self's position as it stands after the WalkTo call.
  /// </summary>
  public void WalkTo(int x, int y) {
    Player.Self.WalkTo(x, y);
    WalkMode();
  }

  public static void AddAnchor(SnowIceBlock block) {
    // The Contains checks keep each block in Anchors at most once.
    if(!instance.Anchors.Contains(block)) instance.Anchors.Add(block);
  }

  public static void RemoveAnchor(SnowIceBlock block) {
    if(instance.Anchors.Contains(block)) instance.Anchors.Remove(block);
  }

  public static void DoInviteFriend(string searchText) {
    if(instance != null) instance.InviteFriend(searchText);
  }

  void InviteFriend(string searchText) {
    // The search text is escaped before it goes into the path, and a 404 gets its own explanation.
    ServerActionAsync("/user/invite/" + System.Uri.EscapeDataString(searchText), "get", "Searching", (json) => {
      UIDialog.Queue("Friend found!", "Your friend has been sent a request to connect!\n\nIf this request is accepted, your friend will be selectable for starting a new game.", false);
    }, (response) => {
      if(response.status == 404) {
        UIDialog.Queue("Not found", "Your friend has not registered for this game yet, or you have misspelled their name or address.\nCheck the spelling, or invite them to download the game.\n\nUnfortunately, the game does not yet support inviting new people via e-mail or social media.", false);
      } else {
        UIDialog.Queue("Error", "Error searching:\n" + response.Text, false);
      }
    });
  }

  public static void DoGetFriends(NewGameMenu menu) {
    if(instance != null) instance.GetFriends(menu);
  }

  void GetFriends(NewGameMenu menu) {
    ServerActionAsync("/user/friends", "get", "Getting friends list", (json) => {
      menu.AddFriends((ArrayList)json["friends"]);
    }, (response) => {
      UIDialog.Queue("Error", "Error looking for invites:\n" + response.Text, false);
    });
  }

  public static void DoGetInvites() {
    if(instance != null) instance.GetInvites();
  }

  void GetInvites() {
    // A non-empty invite list starts the confirmation chain.
    ServerActionAsync("/user/invites", "get", "Checking for invites", (json) => {
      ArrayList invites = (ArrayList)json["invites"];
      if(invites.Count > 0) {
        ConfirmInvite(invites);
      }
    }, (response) => {
      UIDialog.Queue("Error", "Error looking for invites:\n" + response.Text, false);
    });

  }

  /// <summary>
  /// Asks about the first invite only, removes it once answered and calls itself with the rest, so
  /// the prompts appear one at a time. After an accept, the next prompt waits until the Accepted
  /// dialog is closed. If the accept request fails, the remaining invites are not shown.
  /// </summary>
  void ConfirmInvite(ArrayList invites) {
    Hashtable firstInvite = (Hashtable)invites[0];
    UIDialog.Queue("Friend request", firstInvite["name"] + "\n\nwants to become friends.\nThis means that you will be able to invite each other for games directly.\n\nDo you accept?", true, (accepted) => {
      if(accepted) {
        ServerActionAsync("/user/addfriend/" + firstInvite["_id"], "post", "Accepting request", (json) => {
          UIDialog.Queue("Accepted", "You are now friends with " + firstInvite["name"] + ".", false, (acc) => {
            invites.RemoveAt(0);
            if(invites.Count > 0) ConfirmInvite(invites);
          });
        }, (response) => {
          UIDialog.Queue("Error", "Error accepting:\n" + response.Text, false);
        });
      } else {
        invites.RemoveAt(0);
        if(invites.Count > 0) ConfirmInvite(invites);
      }
    });
  }

  /// <summary>
  /// Only decodes and queues, and leaves handling to Update. Messages that decode to null are
  /// dropped.
  /// </summary>
  void SocketMessage(object sender, MessageEventArgs e) {
    Hashtable json = (Hashtable)JSON.JsonDecode(e.Data);
    if(json != null)
      lock(messages) messages.Enqueue(json);
  }

  /// <summary>
  /// Drains pending HTTP handlers first, then socket messages. Each item is dequeued under its lock
  /// and run after the lock is released.
  /// </summary>
  void Update() {
    while(callbacks != null && callbacks.Count > 0) {
      System.Action callback;
      lock(callbacks) callback = callbacks.Dequeue();
      callback();
    }
    while(messages != null && messages.Count > 0) {
      Hashtable message;
      lock(messages) message = messages.Dequeue();
      HandleMessage(message);
    }
  }

  /// <summary>
  /// Dispatches on type, then on key. Only event/startgame acts. System joined and disconnected and
  /// notice welcome are accepted without action, and anything else is shown in a dialog as raw
  /// JSON.
  /// </summary>
  void HandleMessage(Hashtable json) {
		string type = (string)json["type"];
    switch(type) {
      case "event":
        string key = (string)json["key"];
        switch(key) {
          case "startgame":
          StartGame();
          break;
          default:
          UIDialog.Queue("Unhandled Event", JSON.JsonEncode(json), false);
          break;
        }
      break;
      case "system":
        key = (string)json["key"];
        switch(key) {
          case "joined":
          break;
          case "disconnected":
          break;
          default:
          UIDialog.Queue("Unhandled System Message", JSON.JsonEncode(json), false);
          break;
        }
      break;
      case "notice":
        key = (string)json["key"];
        switch(key) {
          case "welcome":
          break;
          default:
          UIDialog.Queue("Unhandled Notice", JSON.JsonEncode(json), false);
          break;
        }
      break;
      default:
        UIDialog.Queue("Unhandled Message", JSON.JsonEncode(json), false);
      break;
      
    }
  }

  /// <summary>
  /// variables holds name and value pairs in one flat array and must have an even count. For
  /// example, ("mail", m, "password", p) becomes a parameter table with two entries.
  /// </summary>
  void ServerActionAsync(string path, string method, string userFeedback, System.Action<Hashtable> success, System.Action<HTTP.Response> failure, params object[] variables) {
    // The random suffix makes a clash between two spinners for the same path unlikely.
    string spinnerID = "Server" + path + Random.Range(0, 1000000);
    WaitSpinner.Start(spinnerID, userFeedback);
    string url = ServerURL + path;
    if(UseLocalhost) {
      url = "http://127.0.0.1:3000" + path;
    }
    Request request;
    if(variables.Length > 0) {
      Hashtable parameters = new Hashtable();
      for(int i = 0; i < variables.Length; i += 2) {
        parameters.Add(variables[i], variables[i + 1]);
      }
      request = new Request(method, url, parameters);
    } else {
      request = new Request(method, url);
    }
    request.SetHeader("Content-Type", "application/json");
    // The authorization header is added only once a login has stored a non-empty token.
    if(userToken != null && userToken.Length > 0) {
      request.SetHeader("X-Authorization", userToken);
    }

    request.Send((result) => {
      WaitSpinner.End(spinnerID);
      bool parsed = false;
      object obj = null;
      // parsed stays false when there is no result or response or when the body is not valid JSON,
      // and all of these cases go to failure.
      if(result != null && result.response != null) obj = JSON.JsonDecode(result.response.Text, ref parsed);
      if(parsed) {
        Hashtable json = (Hashtable)obj;
        // A parsed reply counts as success only when its code field equals ok.
        if((string)json["code"] == "ok") {
          lock(callbacks) callbacks.Enqueue(() => {
            if(success != null) success(json);
          });
        } else {
          lock(callbacks) callbacks.Enqueue(() => {
            if(failure != null) failure(result.response);
          });
        }
      } else {
        lock(callbacks) callbacks.Enqueue(() => {
          // When there is no response, failure receives a new empty Response.
          if(failure != null) failure(result.response ?? new Response());
        });
      }
    });
  }

  /// <summary>
  /// The first message after connecting carries the user token, and SocketOpen becomes true only
  /// then.
  /// </summary>
  void OpenWebSocket() {
    if(UseLocalhost) {
      ws = new WebSocket ("ws://127.0.0.1:3000");
    } else {
      ws = new WebSocket ("wss://server.example:8000");
    }
    ws.OnOpen += delegate(object sender, System.EventArgs e) {
      ws.Send("{\"authorization\": \"" + userToken + "\"}");
      SocketOpen = true;
    };
    ws.OnMessage += SocketMessage;
    ws.OnError += delegate(object sender, ErrorEventArgs e) {
      UIDialog.Queue("Communication Error", e.Message, false);
    };
    // CloseWebSocket clears SocketOpen before closing, so the retry prompt appears only when an
    // open socket closes some other way. Accepting the prompt builds a new socket.
    ws.OnClose += delegate(object sender, CloseEventArgs e) {
      if(SocketOpen) {
        SocketOpen = false;
        UIDialog.Queue("Lost connection!", e.Reason + "\nRetry?", true, (confirm) => {
          if(confirm) OpenWebSocket();
        });
      }
    };
    ws.Connect();
  }

  /// <summary>
  /// When there is no socket, the server is asked to leave the game, with no handlers attached.
  /// </summary>
  void CloseWebSocket() {
    SocketOpen = false;
    if(ws != null) {
      ws.Close();
    } else {
      ServerActionAsync("/game/leave", "get", "Leaving game", null, null);
    }
  }

}

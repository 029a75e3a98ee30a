using System.Collections;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Http;
using HTTP;
using UnityEngine;
using UnityEngine.UI;
using WebSocketSharp;
using Xunit;
using static SceneTests;

// The game's side is the scene that the example builds; another player is a plain HTTP and socket client.
public class ServerTests {
  /// <summary>
  /// Started when the class is first used. The lost-connection test stops it and assigns a new
  /// listener, so later tests reach the restarted server.
  /// </summary>
  static HttpListener server = GameServer.Program.Start();
  /// <summary>
  /// Counter behind Unique. It is never reset, so each name in a run differs.
  /// </summary>
  static int users;

  /// <summary>
  /// Sends a blocking request with the JSON body and the token in X-Authorization, then decodes the
  /// reply. The result is null when the reply is not a JSON object.
  /// </summary>
  static Hashtable Call(string method, string path, string token = null, Hashtable body = null) {
    HttpRequestMessage request = new HttpRequestMessage(new HttpMethod(method), "http://127.0.0.1:3000" + path) { Content = new StringContent(JSON.JsonEncode(body)) };
    request.Headers.Add("X-Authorization", token);
    return JSON.JsonDecode(new HttpClient().Send(request).Content.ReadAsStringAsync().Result) as Hashtable;
  }

  /// <summary>
  /// Creates the account with mail name@mail and password pw, then logs in and returns the token;
  /// the create reply is not checked.
  /// </summary>
  static string NewUser(string name) {
    Call("POST", "/user/create", null, new Hashtable { { "name", name }, { "mail", name + "@mail" }, { "password", "pw" } });
    return (string)Call("POST", "/user/login", null, new Hashtable { { "mail", name + "@mail" }, { "password", "pw" } })["token"];
  }

  static string Unique() {
    return "user" + ++users;
  }

  /// <summary>
  /// Makes the account first so the saved prefs sign in at scene start, then waits until the user
  /// label confirms it.
  /// </summary>
  static GameLogic SignedIn(string name) {
    NewUser(name);
    GameLogic logic = Scene(name + "@mail", "pw");
    Assert.True(Until(() => logic.UserLabel.text == "Signed in as " + name));
    return logic;
  }

  /// <summary>
  /// The first message carries the token as the socket's authorization. Everything the server sends
  /// after that is queued in heard.
  /// </summary>
  static WebSocket Peer(string token, ConcurrentQueue<string> heard) {
    WebSocket socket = new WebSocket("ws://127.0.0.1:3000");
    socket.OnMessage += (sender, e) => heard.Enqueue(e.Data);
    socket.Connect();
    socket.Send("{\"authorization\": \"" + token + "\"}");
    return socket;
  }

  /// <summary>
  /// Returns null when the object is not shown, so callers can compare the text directly.
  /// </summary>
  static string Text(string name) {
    return Shown(name) ? GameObject.Find(name).GetComponent<Text>().text : null;
  }

  /// <summary>
  /// Waits for a dialog with this title, then calls the button's method on UIDialog by name, OK by
  /// default.
  /// </summary>
  static void Answer(string title, string button = "OK") {
    Assert.True(Until(() => Text("DialogTitle") == title), "no dialog " + title);
    Send("UIDialog", button);
  }

  /// <summary>
  /// True when no dialog title appears within 30 frames, a shorter wait than the default 300.
  /// </summary>
  static bool NoDialog() {
    return !Until(() => Shown("DialogTitle"), 30);
  }

  static void Send(string name, string method, string value = null) {
    GameObject.Find(name).SendMessage(method, value);
  }

  static void Type(string name, string text) {
    GameObject.Find(name).GetComponent<InputField>().text = text;
  }

  // Another player creates a game and listens on its socket; the signed-in scene joins it by its id.
  static WebSocket Joined(ConcurrentQueue<string> heard, out string id) {
    // The peer owns the game. The level 3 in its parameters is checked later as startLevel.
    string token = NewUser(Unique());
    id = (string)Call("POST", "/game/create", token, new Hashtable { { "parameters", new Hashtable { { "level", 3 } } } })["_id"];
    WebSocket peer = Peer(token, heard);
    SignedIn(Unique());
    Send("GameLogic", "JoinGame", id);
    // Both sides must be ready: the scene's socket is open and the peer has heard a joined
    // message.
    Assert.True(Until(() => GameLogic.instance.SocketOpen && heard.Any(m => m.Contains("joined"))));
    return peer;
  }

  [Fact]
  public void SavedPrefsSignInAtStartAndShowTheMainMenu() {
    SignedIn(Unique());
    Assert.True(Until(() => Shown("MainMenu")));
  }

  [Fact]
  public void AWrongPasswordBringsTheDialogBackWithTheMailAndAShortFieldSendsNothing() {
    string name = Unique();
    NewUser(name);
    GameLogic logic = Scene(name + "@mail", "wrong");
    // The wrong saved password fails, and the login dialog comes back with the saved mail filled
    // in.
    Assert.True(Until(() => Shown("LoginMail") && logic.LoginDialog.mailInput.text == name + "@mail"));
    // A one-character password is rejected before anything is sent: the dialog stays and no
    // spinner appears. pw, two characters, is accepted.
    Type("LoginPassword", "p");
    Send("LoginDialog", "Login");
    Assert.True(Shown("LoginDialog") && !Shown("SpinnerPanel"));
    Type("LoginPassword", "pw");
    Send("LoginDialog", "Login");
    Assert.True(Until(() => logic.UserLabel.text == "Signed in as " + name));
  }

  [Fact]
  public void CreateAccountFromTheLoginDialogSignsIn() {
    GameLogic logic = Scene();
    string name = Unique();
    // No mail is typed into the account dialog; the one typed here is the only mail the test
    // gives.
    Type("LoginMail", name + "@mail");
    Send("LoginDialog", "CreateAccount");
    Type("CreateName", name);
    Type("CreatePassword", "pw");
    Send("CreateAccountDialog", "CreateAccount");
    Answer("Success");
    Assert.True(Until(() => logic.UserLabel.text == "Signed in as " + name));
  }

  [Fact]
  public void CreateAccountKeepsShortFieldsAndShowsWhyATakenNameFails() {
    string taken = Unique();
    NewUser(taken);
    GameLogic logic = Scene();
    logic.LoginDialog.CreateAccount();
    Type("CreateMail", "new@mail");
    Type("CreatePassword", "pw");
    // The name is still empty, so the dialog stays and no spinner appears, as with a short
    // password.
    Send("CreateAccountDialog", "CreateAccount");
    Assert.True(Shown("CreateAccountDialog") && !Shown("SpinnerPanel"));
    Type("CreateName", taken);
    Send("CreateAccountDialog", "CreateAccount");
    // The refusal appears in a dialog whose message gives the cause.
    Assert.True(Until(() => Text("DialogMessage") == "User creation failed:\nName or mail already taken"));
    // Reopens the account dialog to check that Cancel closes it.
    logic.LoginDialog.CreateAccount();
    Send("CreateAccountDialog", "Cancel");
    Assert.False(Shown("CreateAccountDialog"));
  }

  [Fact]
  public void LogoutClearsTheLabelAndTheSavedPassword() {
    GameLogic logic = SignedIn(Unique());
    Send("GameLogic", "Logout");
    // Logout must clear both the label and the saved password and show the login dialog again.
    Assert.True(logic.UserLabel.text == "" && PlayerPrefs.GetString("UserPassword") == "" && Shown("LoginDialog"));
  }

  [Fact]
  public void InviteFindsAFriendByNameOrMailElseNotFound() {
    string byName = Unique(), byMail = Unique();
    NewUser(byName);
    NewUser(byMail);
    SignedIn(Unique());
    // Looking up a friend by name and by mail both succeed, and an unknown string gives Not found.
    GameLogic.DoInviteFriend(byName);
    Answer("Friend found!");
    GameLogic.DoInviteFriend(byMail + "@mail");
    Answer("Friend found!");
    GameLogic.DoInviteFriend("nobody");
    Answer("Not found");
  }

  [Fact]
  public void FriendRequestsAreConfirmedOneByOneAtSignIn() {
    string name = Unique(), accepted = Unique(), declined = Unique();
    NewUser(name);
    // Both others invite name before it signs in, accepted first, and the test expects the
    // requests in that order.
    Call("GET", "/user/invite/" + name, NewUser(accepted));
    Call("GET", "/user/invite/" + name, NewUser(declined));
    Scene(name + "@mail", "pw");
    // OK on the first request accepts it and an Accepted dialog follows. The second request's
    // message starts with the declined name, and Cancel turns it down.
    Answer("Friend request");
    Answer("Accepted");
    Assert.True(Until(() => Text("DialogMessage")?.StartsWith(declined) == true));
    Answer("Friend request", "Cancel");
    // The friend list is read with the scene's own token, so it reflects what the dialogs did.
    string friends = JSON.JsonEncode(Call("GET", "/user/friends", GameLogic.userToken));
    Assert.True(friends.Contains(accepted) && !friends.Contains(declined));
  }

  [Fact]
  public void NewGameMenuListsTheFriends() {
    string name = Unique(), friend = Unique(), token = NewUser(name);
    Call("GET", "/user/invite/" + name, NewUser(friend));
    // name accepts the first and only invite by its _id before signing in.
    Call("POST", "/user/addfriend/" + ((Hashtable)((ArrayList)Call("GET", "/user/invites", token)["invites"])[0])["_id"], token);
    SignedIn(name);
    // With one friend, the list is that name followed by a newline.
    Assert.True(Until(() => Text("Friends") == friend + "\n"));
  }

  [Fact]
  public void CreateGameLeavesTheOldOneRetriesAndOpensTheSocket() {
    GameLogic logic = SignedIn(Unique());
    // The user already has a game on the server. Creating another through the menu must still end
    // with an open socket, a game named new and no error dialog.
    Call("POST", "/game/create", GameLogic.userToken, new Hashtable());
    Type("GameName", "new");
    Send("NewGameMenu", "CreateGame");
    Assert.True(Until(() => logic.SocketOpen && GameLogic.currentGame?.name == "new") && NoDialog());
  }

  [Fact]
  public void JoinGameByIdWaitsForPlayersAndHandlesTheNextJoin() {
    ConcurrentQueue<string> heard = new ConcurrentQueue<string>();
    Joined(heard, out string id);
    // startLevel comes from the level 3 the peer set when it created the game.
    Assert.True(Shown("WaitForPlayers") && GameLogic.currentGame.startLevel == 3);
    string third = NewUser(Unique());
    // A third player joins over HTTP and a socket. The peer must hear a second joined message
    // while the scene shows no dialog.
    Call("POST", "/game/join/" + id, third);
    Peer(third, new ConcurrentQueue<string>());
    Assert.True(Until(() => heard.Count(m => m.Contains("joined")) == 2) && NoDialog());
  }

  [Fact]
  public void StartGameStartsTheOtherSideAndSlidesTheMenusOut() {
    ConcurrentQueue<string> heard = new ConcurrentQueue<string>();
    // The peer broadcasts startgame; the scene must mark the game started and remove the waiting
    // panel.
    Joined(heard, out string id).Send("{\"type\": \"event\", \"scope\": \"broadcast\", \"key\": \"startgame\"}");
    Assert.True(Until(() => GameLogic.currentGame.started && !Shown("WaitForPlayers")));
    // The scene's own start is sent with the string "true", and the peer must hear it.
    Send("GameLogic", "StartGame", "true");
    Assert.True(Until(() => heard.Any(m => m.Contains("startgame"))));
  }

  [Fact]
  public void LeaveGameClosesTheSocket() {
    ConcurrentQueue<string> heard = new ConcurrentQueue<string>();
    Joined(heard, out string id);
    // Leaving must reach the peer as a disconnected message and close the scene's socket without a
    // dialog.
    Send("GameLogic", "LeaveGame");
    Assert.True(Until(() => heard.Any(m => m.Contains("disconnected"))) && !GameLogic.instance.SocketOpen && NoDialog());
  }

  [Fact]
  public void AnUnhandledMessageIsShownAndALostConnectionAsksToRetry() {
    // An event key the scene does not handle brings up an Unhandled Event dialog.
    Joined(new ConcurrentQueue<string>(), out string id).Send("{\"type\": \"event\", \"scope\": \"broadcast\", \"key\": \"dance\"}");
    Answer("Unhandled Event");
    // With the server stopped, the scene must report the lost connection and offer Cancel.
    server.Stop();
    Assert.True(Until(() => Text("DialogTitle") == "Lost connection!" && Shown("DialogCancel")));
    // A server call made while the server is down must still finish and hide the spinner.
    GameLogic.DoInviteFriend("nobody");
    Assert.True(Until(() => !Shown("SpinnerPanel")));
    // After the restart, answering OK to the lost-connection dialog is followed by an Error dialog
    // before the socket opens again.
    server = GameServer.Program.Start();
    Answer("Lost connection!");
    Answer("Error");
    Assert.True(Until(() => GameLogic.instance.SocketOpen));
  }

  [Fact]
  public void WaitSpinnerShowsWhileAServerCallRuns() {
    SignedIn(Unique());
    // The spinner text is set at once, before any frame runs, so it can be read right after the
    // call.
    GameLogic.DoInviteFriend("nobody");
    Assert.Equal("- Searching\n", Text("SpinnerText"));
    Assert.True(Until(() => !Shown("SpinnerPanel")));
  }
}

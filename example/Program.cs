// The host's part: builds the scene, runs the frames and reads input lines until their end:
//   <object> = <text>            types into that object's InputField
//   <object> <method> [value]    a button or a scene call, sent with SendMessage
//   click <x> <y>                taps what is at that position (the background where nothing else is)
// After each line it runs frames for about a second and prints what the screen shows.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

public static class Program {

  public static void Main() {
    BuildScene();
    // Starting with an empty line shows the freshly built scene before any input; a null from
    // ReadLine at the end of input stops the loop.
    for(string line = ""; line != null; line = Console.ReadLine()) {
      try {
        Do(line);
      } catch(Exception e) {
        // SendMessage invokes by reflection, which wraps a method's exception in a
        // TargetInvocationException; the inner exception carries the real message.
        Console.WriteLine((e.InnerException ?? e).Message);
      }
      Show();
    }
  }

  static void Do(string line) {
    // At most three parts, so a value may hold spaces: "LoginDialog PrefillMail a b" gives the
    // value "a b".
    string[] words = line.Trim().Split(' ', 3);
    // Checked first, so any line with " = " after its first character is typing: "LoginMail = abc"
    // sets that field to "abc".
    int typed = line.IndexOf(" = ");
    if(typed > 0) {
      Find(line.Substring(0, typed)).GetComponent<InputField>().text = line.Substring(typed + 3);
    } else if(words[0] == "click") {
      Click(int.Parse(words[1]), int.Parse(words[2]));
    } else if(words[0].Length > 0) {
      // A single word leaves no words[1]; Main prints the IndexOutOfRangeException.
      Find(words[0]).SendMessage(words[1], words.Length > 2 ? words[2] : null);
    }
  }

  static GameObject Find(string name) {
    // GameObject.Find sees only objects active in the hierarchy, so a dialog that is not yet shown
    // cannot be named here.
    return GameObject.Find(name) ?? throw new ArgumentException("No active object " + name);
  }

  // A button lies over a tile, a tile over the player or a block.
  public static void Click(int x, int y) {
    // The order is the priority. A WalkTo tile and the Player both at (-100, -100) give the tile,
    // since index 1 comes before 2. GetType must equal a listed type exactly, and only active
    // objects are searched.
    Type[] order = { typeof(ChoiceButton), typeof(WalkTo), typeof(Player), typeof(SnowIceBlock) };
    // With no hit, the Deselect on Background receives the tap.
    MonoBehaviour hit = Object.FindObjectsOfType<MonoBehaviour>().Where(b => order.Contains(b.GetType()) && Mathf.RoundToInt(b.transform.position.x) == x
      && Mathf.RoundToInt(b.transform.position.y) == y).OrderBy(b => Array.IndexOf(order, b.GetType())).FirstOrDefault();
    (hit ?? Object.FindObjectsOfType<Deselect>()[0]).gameObject.SendMessage("OnMouseDown");
  }

  static void Show() {
    // Fifty frames of 0.02 s make one simulated second; the 20 ms sleeps give background HTTP and
    // socket work real time to finish before the print.
    for(int i = 0; i < 50; i++) {
      MonoBehaviour.RunFrame(0.02f);
      Thread.Sleep(20);
    }
    Console.WriteLine("--");
    // Trailing breaks are trimmed and inner ones joined, so a text of lines "a" and "b" that ends
    // in a break prints as "a | b".
    foreach(Text text in Object.FindObjectsOfType<Text>()) Console.WriteLine(text.gameObject.name + ": " + text.text.TrimEnd().Replace("\n", " | "));
    foreach(InputField field in Object.FindObjectsOfType<InputField>()) Console.WriteLine(field.gameObject.name + " = " + field.text);
    foreach(Component shown in Object.FindObjectsOfType<SpriteRenderer>().Concat<Component>(Object.FindObjectsOfType<Camera>())) {
      // The invariant culture with 0.## keeps up to two decimals on any locale: -95.5 prints as
      // -95.5 and -100 as -100.
      Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0} at ({1:0.##}, {2:0.##})", shown.gameObject.name, shown.transform.position.x, shown.transform.position.y));
    }
  }

  // Wires the behaviours under an inactive root, then activates it so that each Awake runs.
  public static GameLogic BuildScene() {
    // A scene from an earlier call is destroyed first, so repeated calls leave a single Scene to
    // find.
    GameObject old = GameObject.Find("Scene");
    if(old != null) Object.Destroy(old);
    GameObject scene = new GameObject("Scene");
    scene.SetActive(false);

    WaitSpinner spinner = Make("WaitSpinner", scene).AddComponent<WaitSpinner>();
    GameObject spinnerPanel = Make("SpinnerPanel", spinner.gameObject, false);
    spinner.SpinnerPanel = spinnerPanel.AddComponent<CanvasRenderer>();
    spinner.Spinner = Make("Spinner", spinnerPanel).AddComponent<Image>();
    spinner.activityText = Label("SpinnerText", spinnerPanel);

    UIDialog dialog = Make("UIDialog", scene).AddComponent<UIDialog>();
    GameObject dialogPanel = Make("Dialog", dialog.gameObject, false);
    dialog.DialogPanel = dialogPanel.AddComponent<CanvasRenderer>();
    dialog.TitleText = Label("DialogTitle", dialogPanel);
    dialog.MessageText = Label("DialogMessage", dialogPanel);
    Label("DialogOK", dialogPanel, "OK");
    // OK gets no field; it is a label so the print lists it, and a press is sent as "UIDialog OK".
    dialog.CancelButton = Label("DialogCancel", dialogPanel, "Cancel").gameObject;

    CreateAccountDialog createAccount = Make("CreateAccountDialog", scene, false).AddComponent<CreateAccountDialog>();
    createAccount.usernameInput = Field("CreateName", createAccount.gameObject);
    createAccount.mailInput = Field("CreateMail", createAccount.gameObject);
    createAccount.passwordInput = Field("CreatePassword", createAccount.gameObject);
    LoginDialog login = Make("LoginDialog", scene, false).AddComponent<LoginDialog>();
    login.mailInput = Field("LoginMail", login.gameObject);
    login.passwordInput = Field("LoginPassword", login.gameObject);
    login.CreateAccountDialog = createAccount;

    // Both menus start inactive and are looked up by name, so MainMenu must keep the name that
    // LoginDialog passes on login. NewGameMenu's Start, and with it the friend request, runs only
    // once MainMenu is active.
    GameObject mainMenu = Make("MainMenu", scene, false), waiting = Make("WaitForPlayers", scene, false);
    NewGameMenu newGame = Make("NewGameMenu", mainMenu).AddComponent<NewGameMenu>();
    newGame.friendsText = Label("Friends", newGame.gameObject);
    newGame.gameNameInput = Field("GameName", newGame.gameObject);
    Label("Waiting", waiting, "Waiting for players");
    Make("MenuTransitions", scene).AddComponent<MenuTransitions>().Menus = new List<GameObject> { mainMenu, waiting };

    ChoiceOverlay overlay = Make("ChoiceOverlay", scene).AddComponent<ChoiceOverlay>();
    // Buttons start as inactive sprites; ChoiceOverlay moves one onto its target and activates it.
    overlay.WalkButton = Button("WalkButton", overlay);
    overlay.RemoveButton = Button("RemoveButton", overlay);

    GameLogic logic = Make("GameLogic", scene).AddComponent<GameLogic>();
    logic.UseLocalhost = true;
    logic.VERSION = "0.1";
    logic.VersionLabel = Label("VersionLabel", scene);
    logic.UserLabel = Label("UserLabel", scene);
    logic.LoginDialog = login;
    logic.ObjectsRoot = Make("Objects", scene);
    // Prefabs stay inactive, so their behaviours never Start: the Block prefab registers no cell,
    // and no template sprite is printed.
    logic.BlockPrefab = Sprite<SnowIceBlock>("Block", scene, false).gameObject;
    logic.BlockBackPrefab = Sprite<SnowIceBack>("BlockBack", scene, false).gameObject;
    logic.WalkToTile = Sprite<WalkTo>("WalkToTile", scene, false).gameObject;
    logic.WalkToTile.tag = "WalkToTile";
    logic.Anchors = new List<SnowIceBlock>();
    Player player = Sprite<Player>("Player", logic.ObjectsRoot);
    // World position (-100, -100) is grid cell (0, 0), since Player.X and Player.Y add 100.
    player.transform.position = new Vector3(-100, -100);

    CameraTracker tracker = Make("Camera", scene).AddComponent<CameraTracker>();
    tracker.gameObject.AddComponent<Camera>().aspect = 1.5f;
    tracker.transform.position = new Vector3(-100, -95.5f);
    tracker.player = player.transform;
    tracker.deadzone = new Vector2(4, 2);
    // The edges lie 30 to the left and right of the player's start, 20 above and 1 below.
    tracker.LeftEdge = Marker("LeftEdge", scene, -130, -100);
    tracker.RightEdge = Marker("RightEdge", scene, -70, -100);
    tracker.TopEdge = Marker("TopEdge", scene, -100, -80);
    tracker.BottomEdge = Marker("BottomEdge", scene, -100, -101);

    Make("Background", scene).AddComponent<Deselect>();
    scene.SetActive(true);
    // Blocks are made after activation; their Start in the first shown frame registers cells (-1,
    // 0), (2, 0) and (2, 1) with GameLogic.
    foreach(Vector3 at in new[] { new Vector3(-101, -100), new Vector3(-98, -100), new Vector3(-98, -99) }) {
      GameObject block = (GameObject)Object.Instantiate(logic.BlockPrefab);
      block.transform.position = at;
      // Instantiate gives a copy without a parent, so it is placed under Objects afterwards.
      block.transform.SetParent(logic.ObjectsRoot.transform);
    }
    return logic;
  }

  /// <summary>
  /// The active flag is the object's own; its behaviours wake only once every parent is active as
  /// well.
  /// </summary>
  static GameObject Make(string name, GameObject parent, bool active = true) {
    GameObject made = new GameObject(name);
    made.transform.SetParent(parent.transform);
    made.SetActive(active);
    return made;
  }

  static Text Label(string name, GameObject parent, string text = "") {
    Text label = Make(name, parent).AddComponent<Text>();
    label.text = text;
    return label;
  }

  static InputField Field(string name, GameObject parent) {
    return Make(name, parent).AddComponent<InputField>();
  }

  /// <summary>
  /// The SpriteRenderer is what makes the object appear in Show's position list.
  /// </summary>
  static T Sprite<T>(string name, GameObject parent, bool active = true) where T : MonoBehaviour, new() {
    GameObject made = Make(name, parent, active);
    made.AddComponent<SpriteRenderer>();
    return made.AddComponent<T>();
  }

  static ChoiceButton Button(string name, ChoiceOverlay overlay) {
    ChoiceButton button = Sprite<ChoiceButton>(name, overlay.gameObject, false);
    button.Overlay = overlay;
    button.SR = button.GetComponent<SpriteRenderer>();
    return button;
  }

  static Transform Marker(string name, GameObject parent, float x, float y) {
    Transform marker = Make(name, parent).transform;
    marker.position = new Vector3(x, y);
    return marker;
  }
}

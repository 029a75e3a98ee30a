/*
 * Drives the game scene with no player at the controls. Each test builds a fresh scene through
 * Scene, clicks world points with Program.Click and advances time with MonoBehaviour.RunFrame. It
 * then checks the grid, the shown objects or the camera. A grid cell maps to a world point by
 * subtracting 100 on both axes, so cell (2,1) sits at (-98,-99). The server tests also use Scene,
 * Until and Shown through a static import.
 */
using System;
using System.Linq;
using System.Threading;
using UnityEngine;
using Xunit;

// One engine and one server for all tests: they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class SceneTests {

  /// <summary>
  /// Stores the sign-in prefs before building, because the scene signs in from them at start; empty
  /// strings are the default. One 0.02-second frame then runs, so the scene has updated once before
  /// the test looks at it.
  /// </summary>
  internal static GameLogic Scene(string mail = "", string password = "") {
    PlayerPrefs.SetString("UserMail", mail);
    PlayerPrefs.SetString("UserPassword", password);
    GameLogic logic = Program.BuildScene();
    MonoBehaviour.RunFrame(0.02f);
    return logic;
  }

  /// <summary>
  /// Polls done for at most frames rounds (300 by default, about three seconds of sleep), running
  /// one 0.02-second frame and sleeping 10 ms between checks so server replies have time to arrive.
  /// done() is checked once more after the loop, so a condition met on the last frame still counts.
  /// </summary>
  internal static bool Until(Func<bool> done, int frames = 300) {
    for(int i = 0; i < frames && !done(); i++) {
      MonoBehaviour.RunFrame(0.02f);
      Thread.Sleep(10);
    }
    return done();
  }

  internal static bool Shown(string name) {
    return GameObject.Find(name) != null;
  }

  /// <summary>
  /// Lists the positions of all WalkToTile objects as x,y, sorted as text rather than by value, so
  /// "-101,-99" comes before "-99,-100". The expected strings below follow that order.
  /// </summary>
  static string Tiles() {
    return string.Join(" ", GameObject.FindGameObjectsWithTag("WalkToTile").Select(t => t.transform.position.x + "," + t.transform.position.y).OrderBy(t => t));
  }

  [Fact]
  public void RemovingABlockLaysABackOfItsState() {
    GameLogic logic = Scene();
    SnowIceBlock armed = logic.GetBlock(2, 1);
    armed.State = SnowIceBlock.BlockState.BOMB_ARMED;
    // Each cell is clicked twice: the first click opens the choice overlay with its Remove button
    // at the clicked point, so the second click lands on that button. (-98,-99) is cell (2,1) and
    // (-98,-100) is cell (2,0).
    foreach(int y in new[] { -99, -99, -100, -100 }) Program.Click(-98, y);
    Assert.Null(logic.GetBlock(2, 1));
    Assert.False(armed.gameObject.activeSelf);
    // The back left at (2,1) takes the armed state and the row position -99, while the back at
    // (2,0) stays NORMAL.
    Assert.Equal(SnowIceBack.BlockState.BOMB_ARMED, logic.GetBack(2, 1).State);
    Assert.Equal(SnowIceBack.BlockState.NORMAL, logic.GetBack(2, 0).State);
    Assert.Equal(-99f, logic.GetBack(2, 1).transform.position.y);
  }

  [Fact]
  public void CellsOutsideTheGridAreIgnored() {
    GameLogic logic = Scene();
    // Cell (-1,0) holds a block and (99,99) accepts one. Cells at x -100, y 100 and y -1 lie
    // outside the grid: the write there is dropped and reads return null.
    SnowIceBlock block = logic.GetBlock(-1, 0);
    logic.SetBlock(99, 99, block);
    logic.SetBlock(-100, 0, block);
    Assert.Same(block, logic.GetBlock(99, 99));
    Assert.Null(logic.GetBlock(-100, 0));
    Assert.Null(logic.GetBlock(0, 100));
    Assert.Null(logic.GetBack(0, -1));
  }

  [Fact]
  public void ChoiceOverlayOffersWalkForSelfRemoveForABlockAndHidesOnTheBackground() {
    Scene();
    // (-100,-100) is the player's own cell (0,0), (-101,-100) is the block at (-1,0), and
    // (-110,-100) hits neither.
    Program.Click(-100, -100);
    Assert.True(Shown("WalkButton") && !Shown("RemoveButton"));
    Program.Click(-101, -100);
    Assert.True(Shown("RemoveButton") && !Shown("WalkButton"));
    Assert.Equal(-101f, GameObject.Find("RemoveButton").transform.position.x);
    Program.Click(-110, -100);
    Assert.False(Shown("RemoveButton") || Shown("WalkButton"));
  }

  [Fact]
  public void WalkModeLaysTilesAndClickingOneWalksThereAndLaysThemAnew() {
    Scene();
    // The first click on the player opens the overlay, and a second click on the same point enters
    // walk mode.
    Program.Click(-100, -100);
    Program.Click(-100, -100);
    Assert.Equal("-101,-99 -99,-100", Tiles());
    // (-99,-100) is the tile at cell (1,0). After the walk the tiles are laid again from the new
    // cell.
    Program.Click(-99, -100);
    Assert.Equal(1, Player.Self.X);
    Assert.Equal("-100,-100 -98,-98", Tiles());
  }

  [Fact]
  public void WalkModeStepsElseClimbsElseFallsOrJumps() {
    GameLogic logic = Scene();
    // Copies the block at (-1,0) into four cells: one to step along at (9,2), one to climb at
    // (11,3) and a two-high column at (19,3) and (19,4).
    foreach(int[] cell in new[] { new[] { 9, 2 }, new[] { 11, 3 }, new[] { 19, 3 }, new[] { 19, 4 } }) logic.SetBlock(cell[0], cell[1], logic.GetBlock(-1, 0));
    logic.WalkTo(10, 3);
    // -91,-97 is cell (9,3), level beside the player on top of (9,2), and -89,-96 is cell (11,4),
    // on top of the block at (11,3).
    Assert.Equal("-89,-96 -91,-97", Tiles());
    logic.WalkTo(20, 3);
    // -79,-100 is cell (21,0) at the floor. With (19,3) and (19,4) filled, the left side offers
    // cell (19,0) below and cell (19,5) above the column.
    Assert.Equal("-79,-100 -81,-100 -81,-95", Tiles());
  }

  [Fact]
  public void AnchorsAreAddedOnceAndRemoved() {
    GameLogic logic = Scene();
    // Adding the same block twice must leave a single entry; the static AddAnchor and RemoveAnchor
    // change this scene's Anchors list.
    GameLogic.AddAnchor(logic.GetBlock(-1, 0));
    GameLogic.AddAnchor(logic.GetBlock(-1, 0));
    Assert.Single(logic.Anchors);
    GameLogic.RemoveAnchor(logic.GetBlock(-1, 0));
    Assert.Empty(logic.Anchors);
  }

  [Fact]
  public void CameraStaysInTheDeadZoneThenEasesAfterThePlayerUpToTheEdgeMarkers() {
    Scene();
    Transform camera = GameObject.Find("Camera").transform;
    // Cell (2,1) is inside the dead zone, so after one frame the camera is still at (-100,-95.5).
    Player.Self.WalkTo(2, 1);
    MonoBehaviour.RunFrame(0.02f);
    Assert.True(camera.position.x == -100 && camera.position.y == -95.5f);
    // Cell (20,0) is outside the dead zone, yet after one 0.02-second frame the camera has eased
    // only to x -98.2, not to the player's x of -80.
    Player.Self.WalkTo(20, 0);
    MonoBehaviour.RunFrame(0.02f);
    Assert.Equal(-98.2f, camera.position.x, 3);
    // A far target and 300 frames let the camera settle where the edge markers stop it, at
    // (-78,-85.5).
    Player.Self.WalkTo(99, 99);
    for(int i = 0; i < 300; i++) MonoBehaviour.RunFrame(0.02f);
    Assert.Equal(-78f, camera.position.x, 1);
    Assert.Equal(-85.5f, camera.position.y, 1);
  }

  [Fact]
  public void ComboBoxItemNotifiesEachChange() {
    // Setting Caption, Image and IsDisabled once each should raise OnUpdate three times.
    ComboBoxItem item = new ComboBoxItem("Play");
    int updates = 0;
    item.OnUpdate = () => updates++;
    item.Caption = "Quit";
    item.Image = new Sprite();
    item.IsDisabled = true;
    Assert.Equal(3, updates);
  }

  [Fact]
  public void VersionLabelShowsTheVersion() {
    Assert.Equal("V 0.1", Scene().VersionLabel.text);
  }
}

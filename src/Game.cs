/*
 * Plain record of the current room, filled by GameLogic from the server's game data.
 */
using UnityEngine;

public class Game {

	public bool started = false;

  // Room Information
  public string name;
  public string createdAt;
  public string createdBy;
  public Player[] players;
  public int maxPlayers = 2;
  public int currentTime;
  public int startLevel;
}

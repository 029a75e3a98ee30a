/*
 * Asks GameLogic for the friend list on its first frame and shows one name per line when
 * AddFriends receives it. CreateGame requests a level-1 game named by the input.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

public class NewGameMenu : MonoBehaviour {

	public Text friendsText;
	public InputField gameNameInput;

	void Start() {
		GameLogic.DoGetFriends(this);
	}

	public void AddFriends(ArrayList friends) {
		string text = string.Empty;
		foreach(Hashtable friend in friends) {
			text += friend["name"] + "\n";
		}
		friendsText.text = text;
	}

	public void CreateGame() {
		Hashtable parameters = new Hashtable();
		parameters.Add("level", 1);
		GameLogic.DoCreateGame(gameNameInput.text, parameters);
	}
}

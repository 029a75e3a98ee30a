/*
 * Clicking this object's collider clears the current selection through GameLogic.
 */
using UnityEngine;

public class Deselect : MonoBehaviour {

	void OnMouseDown() {
		GameLogic.Deselect();
	}

}

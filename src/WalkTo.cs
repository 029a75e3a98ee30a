/*
 * Clicking this object passes its rounded position, offset by 100, to GameLogic.
 */
using UnityEngine;

public class WalkTo : MonoBehaviour {

	void OnMouseDown()
	{
		int x = Mathf.RoundToInt(this.transform.position.x) + 100;
		int y = Mathf.RoundToInt(this.transform.position.y) + 100;
		GameLogic.instance.WalkTo(x, y);
	}

}

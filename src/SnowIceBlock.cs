/*
 * On its first frame, registers itself with GameLogic at its grid cell (rounded position plus 100)
 * and reports taps.
 */
using UnityEngine;

public class SnowIceBlock : MonoBehaviour {

	public enum BlockState { NORMAL, BOMB_ARMED }

	public BlockState State;
	internal int X, Y;

	void Start() {
		X = Mathf.RoundToInt(transform.position.x) + 100;
		Y = Mathf.RoundToInt(transform.position.y) + 100;
		GameLogic.instance.SetBlock(X, Y, this);
	}

	void OnMouseDown() {
		GameLogic.TappedBlock(this);
	}
}

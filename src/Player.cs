using UnityEngine;

public class Player : MonoBehaviour {

	// The local player: one value with GameLogic.self.
	public static Player Self {
		get { return GameLogic.self; }
	}

	// Grid cells are the rounded world position offset by 100, as in WalkTo.
	public int X {
		get { return Mathf.RoundToInt(transform.position.x) + 100; }
	}

	public int Y {
		get { return Mathf.RoundToInt(transform.position.y) + 100; }
	}

	void Awake() {
		GameLogic.self = this;
	}

	public void WalkTo(int x, int y) {
		transform.position = new Vector3(x - 100, y - 100);
	}

	void OnMouseDown() {
		GameLogic.TappedSelf();
	}
}

/*
 * Holds a block back's state, which is set only through SetState.
 */
using UnityEngine;

public class SnowIceBack : MonoBehaviour {

	public enum BlockState { NORMAL, BOMB_ARMED }

	public BlockState State { get; private set; }

	public void SetState(BlockState state) {
		State = state;
	}
}

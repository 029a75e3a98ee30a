using UnityEngine;

public class CameraTracker : MonoBehaviour
{
	public Transform player;
	public Vector2 deadzone;
	public Transform LeftEdge;
	public Transform RightEdge;
	public Transform TopEdge;
	public Transform BottomEdge;
	public float easeFactor = 0.9f;

	private float left, right,
				   top, bottom;
	private float easeNeg;
	private float halfWidth;

	void Start()
	{
		// Halved once here so each component becomes the distance from the player to the dead zone
		// edge; Start must run only once or the zone keeps shrinking.
		deadzone *= 0.5f;
		
		// Each eased frame moves the camera by this share of the gap, so 0.9 closes 10% per frame,
		// tied to frame rate.
		easeNeg = 1f - easeFactor;
		
		halfWidth = camera.aspect * camera.orthographicSize;
		
		// Must follow halfWidth, which the bounds subtract from the edge markers.
		SetBounds();
	}

	public void SetBounds()
	{
		// Keeps the view edge half a unit inside each marker.
		left = LeftEdge.position.x + halfWidth + 0.5f;
		right = RightEdge.position.x - halfWidth - 0.5f;
		top = TopEdge.position.y - camera.orthographicSize - .5f;
		bottom = BottomEdge.position.y + camera.orthographicSize + .5f;
	}
    

	/// <summary>
	/// With player x 10 and deadzone x 4 (halved to 2), a camera at 13 eases to 12.9.
	/// </summary>
	void Update()
	{
		//current camera position
		Vector3 pos = this.transform.position;
		
		//deadzone scroll bounds

		//left
		float xScrollMin = Mathf.Max(player.position.x + deadzone.x, left);
		//right
		float xScrollMax = Mathf.Min(player.position.x - deadzone.x, right);
		//bottom
		float yScrollMin = Mathf.Max(player.position.y + deadzone.y, bottom);
		//top
		float yScrollMax = Mathf.Min(player.position.y - deadzone.y, top);
		
		
		//if player left deadzone
		if (xScrollMin < this.transform.position.x)
		{
			//easefactor modifier, easeNeg = 1 - easefactor
			pos.x = pos.x*easeFactor + xScrollMin*easeNeg;
		}
		else if (xScrollMax > this.transform.position.x)
		{
			//reverse x values for movement right
			pos.x = pos.x * easeFactor + xScrollMax * easeNeg;
		}
		
		//if player above or below vertical deadzone
		if (yScrollMin < this.transform.position.y)
		{
			//easefactor modifier
			pos.y = pos.y*easeFactor + yScrollMin*easeNeg;
		}
		else if (yScrollMax > this.transform.position.y)
		{
			//reverse y values for upward movement
			pos.y = pos.y*easeFactor + yScrollMax*easeNeg;
		}

		//set camera position = our newly calculated camera position
		this.transform.position = pos;

	}
}

/*
 * Forwards a mouse press on this object to its overlay, passing itself.
 */
using UnityEngine;

public class ChoiceButton : MonoBehaviour
{
    public ChoiceOverlay Overlay;
    public SpriteRenderer SR;

    void OnMouseDown()
    {
        Overlay.Pressed(this);
    }
}

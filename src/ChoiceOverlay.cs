using UnityEngine;

/// <summary>
/// Offers walk for the tapped local player and remove for a tapped block; it shows, hides and moves the buttons.
/// </summary>
public class ChoiceOverlay : MonoBehaviour
{
    public ChoiceButton WalkButton;
    public ChoiceButton RemoveButton;

    private static ChoiceOverlay instance;
    private SnowIceBlock block;

    void Awake()
    {
        instance = this;
    }

    public static void Show(Player player)
    {
        instance.Open(instance.WalkButton, player.transform, null);
    }

    /// <summary>A null block hides the overlay.</summary>
    public static void Show(SnowIceBlock block)
    {
        if (block == null)
        {
            instance.Hide();
        }
        else
        {
            instance.Open(instance.RemoveButton, block.transform, block);
        }
    }

    public void Pressed(ChoiceButton button)
    {
        if (button == WalkButton)
        {
            GameLogic.instance.WalkMode();
        }
        else
        {
            GameLogic.instance.SetBlock(block.X, block.Y, null);
            Destroy(block.gameObject);
        }
        Hide();
    }

    private void Open(ChoiceButton button, Transform target, SnowIceBlock block)
    {
        Hide();
        this.block = block;
        button.transform.position = target.position;
        button.gameObject.SetActive(true);
    }

    private void Hide()
    {
        WalkButton.gameObject.SetActive(false);
        RemoveButton.gameObject.SetActive(false);
        block = null;
    }
}

/*
 * Shows a rotating spinner panel while any named activity is pending. Callers pair the static
 * Start and End methods by activity id: the first Start shows the panel, the End that empties the
 * list hides it, and each call rebuilds the label text.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class WaitSpinner : MonoBehaviour
{
    public CanvasRenderer SpinnerPanel;
    public Image Spinner;

    private static WaitSpinner instance;
    private static List<string> activities;
    private static Dictionary<string, string> labels;
    public Text activityText;

    /// <summary>
    /// Degrees per second, scaled by frame time in Update.
    /// </summary>
    public float SpinningSpeed = 200;

    void Awake()
    {
        instance = this;
        activities = new List<string>();
        labels = new Dictionary<string, string>();
    }

    void Update()
    {
        Spinner.transform.Rotate(0f, 0f, -Time.deltaTime * SpinningSpeed);
    }

    public static void Start(string activityId, string label)
    {
        // Calls made before Awake has run, or with a null id, do nothing.
        if (!ReferenceEquals(instance, null) && activityId != null)
        {
            if (activities.Count == 0)
            {
                instance.SpinnerPanel.gameObject.SetActive(true);
            }
            // A repeated id is ignored, so its first label stays.
            if (!activities.Contains(activityId))
            {
                activities.Add(activityId);
                labels.Add(activityId, label);
            }
            instance.UpdateString();
        }
    }

    public static void End(string activityId)
    {
        if (!ReferenceEquals(instance, null) && activityId != null)
        {
            if (activities.Contains(activityId))
            {
                activities.Remove(activityId);
                labels.Remove(activityId);
            }

            // Checked even for an unknown id, so that call also hides the panel when nothing is
            // pending.
            if (activities.Count == 0)
            {
                instance.SpinnerPanel.gameObject.SetActive(false);
            }

            instance.UpdateString();
        }
    }

    private void UpdateString()
    {
        string text = string.Empty;
        foreach (string activity in activities)
        {
            text += "- " + labels[activity] + "\n";
        }

        activityText.text = text;
    }
}

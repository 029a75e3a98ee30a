/*
 * Queue adds an entry under a lock. Once nothing is shown, Update takes the next entry, fills the
 * title and message, shows Cancel only for confirm entries and opens the panel. OK and Cancel
 * close the panel and pass true or false to the callback. Because current is cleared before the
 * callback runs, a callback can queue another dialog, which appears on the next Update.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Shows queued dialogs one at a time, from Update: Queue is also called from socket threads.
/// </summary>
public class UIDialog : MonoBehaviour
{
    public CanvasRenderer DialogPanel;
    public Text TitleText;
    public Text MessageText;
    public GameObject CancelButton;

    private static Queue<Entry> entries = new Queue<Entry>();
    private Entry current;

    private class Entry
    {
        public string title, message;
        public bool confirm;
        public System.Action<bool> callback;
    }

    void Awake()
    {
        // Replacing the static queue drops any entries queued before this dialog woke.
        entries = new Queue<Entry>();
    }

    public static void Queue(string title, string message, bool confirm, System.Action<bool> callback = null)
    {
        lock (entries)
        {
            entries.Enqueue(new Entry { title = title, message = message, confirm = confirm, callback = callback });
        }
    }

    void Update()
    {
        if (current != null)
        {
            return;
        }
        lock (entries)
        {
            if (entries.Count == 0)
            {
                return;
            }
            current = entries.Dequeue();
        }
        TitleText.text = current.title;
        MessageText.text = current.message;
        CancelButton.SetActive(current.confirm);
        DialogPanel.gameObject.SetActive(true);
    }

    public void OK()
    {
        Close(true);
    }

    public void Cancel()
    {
        Close(false);
    }

    private void Close(bool result)
    {
        Entry closed = current;
        current = null;
        DialogPanel.gameObject.SetActive(false);
        if (closed != null && closed.callback != null)
        {
            closed.callback(result);
        }
    }
}

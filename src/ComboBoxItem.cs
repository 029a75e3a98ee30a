/*
 * Holds the data for one combo box entry: an optional caption, an optional sprite and a disabled
 * flag, which Unity serializes through the private fields. The constructors set different mixes of
 * these values, and some also set an OnSelect action to run when the entry is picked. Setting
 * Caption, Image or IsDisabled through the properties invokes OnUpdate, so a listener can react to
 * the change. Writing the fields directly, as the constructors do, sends no notification.
 */
using System;
using UnityEngine;

[Serializable]
public class ComboBoxItem
{
    [SerializeField]
    private string _caption;
    [SerializeField]
    private Sprite _image;
    [SerializeField]
    private bool _isDisabled;
    public Action OnSelect;
    /// <summary>
    /// Internal, so only code in the same assembly can attach a listener. It is null until one is
    /// attached, and every property setter checks for null before invoking it.
    /// </summary>
    internal Action OnUpdate;

    public ComboBoxItem(string caption)
    {
        _caption = caption;
    }

    public ComboBoxItem(Sprite image)
    {
        _image = image;
    }

    public ComboBoxItem(string caption, bool disabled)
    {
        _caption = caption;
        _isDisabled = disabled;
    }

    public ComboBoxItem(Sprite image, bool disabled)
    {
        _image = image;
        _isDisabled = disabled;
    }

    public ComboBoxItem(string caption, Sprite image, bool disabled)
    {
        _caption = caption;
        _image = image;
        _isDisabled = disabled;
    }

    public ComboBoxItem(string caption, Sprite image, bool disabled, Action onSelect)
    {
        _caption = caption;
        _image = image;
        _isDisabled = disabled;
        OnSelect = onSelect;
    }

    public ComboBoxItem(string caption, Sprite image, Action onSelect)
    {
        _caption = caption;
        _image = image;
        OnSelect = onSelect;
    }

    public ComboBoxItem(string caption, Action onSelect)
    {
        _caption = caption;
        OnSelect = onSelect;
    }
    public ComboBoxItem(Sprite image, Action onSelect)
    {
        _image = image;
        OnSelect = onSelect;
    }

    public string Caption
    {
        get
        {
            return _caption;
        }
        set
        {
            _caption = value;
            if (OnUpdate != null)
            {
                OnUpdate();
            }
        }
    }

    public Sprite Image
    {
        get
        {
            return _image;
        }
        set
        {
            _image = value;
            if (OnUpdate != null)
            {
                OnUpdate();
            }
        }
    }

    public bool IsDisabled
    {
        get
        {
            return _isDisabled;
        }
        set
        {
            _isDisabled = value;
            if (OnUpdate != null)
            {
                OnUpdate();
            }
        }
    }
}

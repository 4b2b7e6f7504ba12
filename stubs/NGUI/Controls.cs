// Stand-in for the NGUI controls (UIButton, UIToggle, UIInput, UIScrollView, UIScrollBar, UIDragDropItem; NGUI is not available here): their state, nothing is drawn.
using UnityEngine;

/// <summary>A button: whether it is enabled.</summary>
[StandIn]
public class UIButton : MonoBehaviour
{
    public bool isEnabled = true;
}

/// <summary>A check box.</summary>
[StandIn]
public class UIToggle : MonoBehaviour
{
    public bool value;
}

/// <summary>A text field: its text (never null) and whether it has the focus.</summary>
[StandIn]
public class UIInput : MonoBehaviour
{
    public bool isSelected;
    string mValue = "";

    /// <summary>NGUI's field sets itself up here; this one is ready from the start.</summary>
    public void Start() { }

    public string value
    {
        get { return mValue; }
        set { mValue = value ?? ""; }
    }
}

/// <summary>A scrolled area: its content is this object's transform; ResetPosition scrolls back to the start.</summary>
[StandIn]
public class UIScrollView : MonoBehaviour
{
    Vector3 mStart;
    bool mHasStart;

    void Start() { Remember(); }

    void Remember()
    {
        if (mHasStart) return;
        mStart = transform.localPosition;
        mHasStart = true;
    }

    public void ResetPosition()
    {
        Remember();
        transform.localPosition = mStart;
    }
}

/// <summary>A scroll bar. Nothing is drawn here, so bringing its picture up to date has nothing to do.</summary>
[StandIn]
public class UIScrollBar : MonoBehaviour
{
    public void ForceUpdate() { }
}

/// <summary>A draggable element; the project only switches it on and off (no pointer drags reach it here).</summary>
[StandIn]
public class UIDragDropItem : MonoBehaviour { }

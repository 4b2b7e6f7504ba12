// Stand-in for the NGUI controls (UIButton, UIToggle, UIInput, UIScrollView, UIScrollBar, UIDragDropItem; NGUI is not available here).
using System.Collections.Generic;
using UnityEngine;

/// <summary>A button: OnClick (the message the UI camera sends on a click) runs onClick while it is enabled.</summary>
[StandIn]
public class UIButton : MonoBehaviour
{
    public static UIButton current;
    public List<EventDelegate> onClick = new List<EventDelegate>();
    bool mIsEnabled = true;

    /// <summary>A disabled button ignores clicks.</summary>
    public bool isEnabled
    {
        get { return mIsEnabled && enabled; }
        set { mIsEnabled = value; }
    }

    void OnClick()
    {
        if (!isEnabled) return;
        UIButton prev = current;
        current = this;
        EventDelegate.Execute(onClick);
        current = prev;
    }
}

/// <summary>A check box: setting a different value runs onChange, with UIToggle.current set to this toggle.</summary>
[StandIn]
public class UIToggle : MonoBehaviour
{
    public static UIToggle current;
    public List<EventDelegate> onChange = new List<EventDelegate>();
    bool mValue;

    public bool value
    {
        get { return mValue; }
        set
        {
            if (mValue == value) return;
            mValue = value;
            UIToggle prev = current;
            current = this;
            EventDelegate.Execute(onChange);
            current = prev;
        }
    }
}

/// <summary>
/// A text field. Once started (Start, by the frame loop or by hand), setting a different value runs onChange;
/// a value set before that is the field's initial text and runs nothing. Submit runs onSubmit.
/// </summary>
[StandIn]
public class UIInput : MonoBehaviour
{
    public static UIInput current;
    public List<EventDelegate> onChange = new List<EventDelegate>();
    public List<EventDelegate> onSubmit = new List<EventDelegate>();
    public bool isSelected;
    string mValue = "";
    bool mStarted;

    public void Start() { mStarted = true; }

    public string value
    {
        get { return mValue; }
        set
        {
            value = value ?? "";
            if (mValue == value) return;
            mValue = value;
            if (mStarted) Run(onChange);
        }
    }

    public void Submit() { Run(onSubmit); }

    void Run(List<EventDelegate> list)
    {
        UIInput prev = current;
        current = this;
        EventDelegate.Execute(list);
        current = prev;
    }
}

/// <summary>A scrolled area: its content is this object's transform; ResetPosition scrolls back to the start.</summary>
[StandIn]
public class UIScrollView : MonoBehaviour
{
    public UIScrollBar verticalScrollBar;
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
        if (verticalScrollBar != null) verticalScrollBar.value = 0f;
    }
}

/// <summary>A scroll bar: value 0 is the top, 1 the bottom; the foreground (if set) sits at that share of the bar's height.</summary>
[StandIn]
public class UIScrollBar : MonoBehaviour
{
    public UIWidget foregroundWidget;
    float mValue;

    public float value
    {
        get { return mValue; }
        set { mValue = Mathf.Clamp01(value); }
    }

    public void ForceUpdate()
    {
        if (foregroundWidget == null) return;
        UIWidget bar = GetComponent<UIWidget>();
        float travel = Mathf.Max(0, bar.height - foregroundWidget.height);
        Vector3 p = foregroundWidget.transform.localPosition;
        foregroundWidget.transform.localPosition = new Vector3(p.x, -mValue * travel, p.z);
    }
}

/// <summary>
/// A draggable element: the UI camera sends OnDragStart, OnDrag (the pointer's move) and OnDragEnd. While the
/// component is enabled the object follows the pointer and, dropped, the grid it sits in lays itself out again.
/// </summary>
[StandIn]
public class UIDragDropItem : MonoBehaviour
{
    bool mDragging;

    void OnDragStart() { mDragging = enabled; }

    void OnDrag(Vector2 delta)
    {
        if (mDragging) transform.localPosition = transform.localPosition + (Vector3)delta;
    }

    void OnDragEnd()
    {
        if (!mDragging) return;
        mDragging = false;
        if (transform.parent == null) return;
        foreach (UIGrid grid in transform.parent.GetComponents<UIGrid>()) grid.Reposition();
    }
}

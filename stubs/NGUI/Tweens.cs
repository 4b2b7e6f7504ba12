// Stand-in for the NGUI tweens (UITweener, TweenAlpha, TweenScale, TweenWidth, TweenPosition; NGUI is not available here).
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Moves a value from `from` to `to` over `duration` seconds of game time (linear), one step each Update while
/// playing. PlayForward/PlayReverse start it toward the end/the start from where it is; ResetToBeginning puts it
/// back at the beginning of the current direction; at the end it stops and runs onFinished.
/// </summary>
[StandIn]
public abstract class UITweener : MonoBehaviour
{
    public float duration = 1f;
    public List<EventDelegate> onFinished = new List<EventDelegate>();

    float mFactor;
    float mDirection = 1f;
    bool mPlaying;

    public void PlayForward() { Play(true); }

    public void PlayReverse() { Play(false); }

    void Play(bool forward)
    {
        mDirection = forward ? 1f : -1f;
        mPlaying = true;
        enabled = true;
    }

    public void ResetToBeginning()
    {
        mFactor = mDirection > 0f ? 0f : 1f;
        Sample(mFactor);
    }

    /// <summary>Jumps a playing tween to its end and stops it (onFinished is not run).</summary>
    public void Finish()
    {
        if (!mPlaying) return;
        mFactor = mDirection > 0f ? 1f : 0f;
        Sample(mFactor);
        mPlaying = false;
        enabled = false;
    }

    protected void Update()
    {
        if (!mPlaying) return;
        mFactor = duration > 0f ? Mathf.Clamp01(mFactor + mDirection * Time.deltaTime / duration) : (mDirection > 0f ? 1f : 0f);
        Sample(mFactor);
        if (mDirection > 0f ? mFactor < 1f : mFactor > 0f) return;
        mPlaying = false;
        enabled = false;
        EventDelegate.Execute(onFinished);
    }

    /// <summary>Applies the value at factor f (0 = from, 1 = to).</summary>
    protected abstract void Sample(float f);
}

/// <summary>Fades the widget on this object.</summary>
public class TweenAlpha : UITweener
{
    public float from = 1f;
    public float to = 1f;

    protected override void Sample(float f) { GetComponent<UIWidget>().alpha = Mathf.Lerp(from, to, f); }
}

/// <summary>Scales this object's transform.</summary>
public class TweenScale : UITweener
{
    public Vector3 from = new Vector3(1f, 1f, 1f);
    public Vector3 to = new Vector3(1f, 1f, 1f);

    protected override void Sample(float f) { transform.localScale = Vector3.Lerp(from, to, f); }
}

/// <summary>Changes the width of the widget on this object.</summary>
public class TweenWidth : UITweener
{
    public int from = 100;
    public int to = 100;

    protected override void Sample(float f) { GetComponent<UIWidget>().width = Mathf.RoundToInt(Mathf.Lerp(from, to, f)); }
}

/// <summary>Moves this object's local position.</summary>
public class TweenPosition : UITweener
{
    public Vector3 from;
    public Vector3 to;

    protected override void Sample(float f) { transform.localPosition = Vector3.Lerp(from, to, f); }
}

// Stand-in for the NGUI widgets (UIWidget, UISprite, UI2DSprite, UILabel; NGUI is not available here): state only, nothing is drawn.
using UnityEngine;

/// <summary>Base of every drawable element: colour with its alpha, and size in pixels.</summary>
[StandIn]
public class UIWidget : MonoBehaviour
{
    Color mColor = new Color(1f, 1f, 1f, 1f);
    int mWidth = 100;
    int mHeight = 100;

    public Color color
    {
        get { return mColor; }
        set { mColor = value; }
    }

    public float alpha
    {
        get { return mColor.a; }
        set { Color c = mColor; c.a = Mathf.Clamp01(value); mColor = c; }
    }

    public int width
    {
        get { return mWidth; }
        set { mWidth = Mathf.Max(0, value); }
    }

    public int height
    {
        get { return mHeight; }
        set { mHeight = Mathf.Max(0, value); }
    }
}

/// <summary>Common base of the sprite widgets: the filled share of a radial or bar sprite.</summary>
public class UIBasicSprite : UIWidget
{
    float mFillAmount = 1f;

    public float fillAmount
    {
        get { return mFillAmount; }
        set { mFillAmount = Mathf.Clamp01(value); }
    }
}

public class UISprite : UIBasicSprite { }

public class UI2DSprite : UIBasicSprite { }

public class UILabel : UIWidget
{
    string mText = "";

    public string text
    {
        get { return mText; }
        set { mText = value ?? ""; }
    }
}

using System;
using UnityEngine;

/// <summary>
/// Turns a pointer drag into a swipe: once the pointer has moved minDistanceForSwipe from where it
/// went down, OnSwipe is raised once for that drag. A screen may switch detection off with
/// canDetect; it comes back when the pointer lifts.
/// </summary>
public class SwipeDetector : MonoBehaviour
{
    public static event Action<SwipeData> OnSwipe;
    public static bool canDetect = true;

    public float minDistanceForSwipe = 50f;

    private Vector3 downPosition;
    private bool isDown;
    private bool swiped;

    void Update()
    {
        bool pressed = Input.GetMouseButton(0);
        if (pressed && !isDown)
        {
            downPosition = Input.mousePosition;
            swiped = false;
        }
        else if (pressed && !swiped && canDetect)
        {
            Vector3 delta = Input.mousePosition - downPosition;
            if (Mathf.Abs(delta.x) >= minDistanceForSwipe || Mathf.Abs(delta.y) >= minDistanceForSwipe)
            {
                swiped = true;
                SwipeDirection direction;
                if (Mathf.Abs(delta.x) > Mathf.Abs(delta.y))
                    direction = delta.x > 0 ? SwipeDirection.Right : SwipeDirection.Left;
                else
                    direction = delta.y > 0 ? SwipeDirection.Up : SwipeDirection.Down;
                if (OnSwipe != null)
                    OnSwipe(new SwipeData { Direction = direction });
            }
        }
        else if (!pressed && isDown)
        {
            canDetect = true;
        }
        isDown = pressed;
    }
}

public struct SwipeData
{
    public SwipeDirection Direction;
}

public enum SwipeDirection
{
    None,
    Up,
    Down,
    Left,
    Right
}

using UnityEngine;

/// <summary>
/// Labels of a chart's time axis. The device takes two points a minute, so a chart of n points
/// spans n / 2 minutes; the labels are spread evenly from 0 to that span.
/// </summary>
public class TimeControl : MonoBehaviour
{
    public UILabel[] labels = new UILabel[0];

    internal void SetTime(int points)
    {
        float minutes = points / 2f;
        for (int i = 0; i < labels.Length; i++)
        {
            float t = labels.Length > 1 ? minutes * i / (labels.Length - 1) : minutes;
            labels[i].text = Mathf.RoundToInt(t).ToString();
        }
    }
}

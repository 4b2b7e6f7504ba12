using UnityEngine;

/// <summary>
/// The "what's next" guide: pages shown one at a time, stepped by buttons or swipes.
/// </summary>
public class WhatNextDesktop : MonoBehaviour
{
    public GameObject panel;
    public GameObject[] pages = new GameObject[0];

    int current;

    public void Show()
    {
        panel.SetActive(true);
        ShowPage(0);
    }

    public void ClickedNext()
    {
        // Next on the last page ends the guide.
        if (current + 1 >= pages.Length)
            ClickedClose();
        else
            ShowPage(current + 1);
    }

    public void ClickedBack()
    {
        if (current > 0)
            ShowPage(current - 1);
    }

    public void ClickedClose()
    {
        panel.SetActive(false);
        GetComponent<SelectedDeviceDesktop>().DisableGestures();
    }

    void ShowPage(int index)
    {
        current = index;
        for (int i = 0; i < pages.Length; i++)
            pages[i].SetActive(i == current);
    }
}

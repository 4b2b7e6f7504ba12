/*
 * Fills one archive card for a stored test. Init writes the cartridge ID and start date and time,
 * then UpdateStatus decides which overlays and channel markers show from myTest.status and fills
 * the four MiniPlashkaController markers with names and result codes. Clicking the card stores its
 * index in completedTests in the static currentCounter and asks CoreDesktop to show the details.
 * GetName maps an analysis type to its localized label and, being static, needs no card instance.
 */
using UnityEngine;

public class TestPlaskDesktop : MonoBehaviour
{
    // Index in the archive of the card last opened; MainMenuDesktop.CallNext/CallPrev step from it.
    public static int currentCounter;
    public MiniPlashkaController mini1, mini2, mini3, mini4;
    /// <summary>
    /// Must be assigned before Init; every method here reads it without a null check.
    /// </summary>
    public MainDataStorage.CompletedTests myTest;
    public UILabel username,datestarted;

    public GameObject timer, disconnected, error,stopped;

    internal void Init()
    {
        username.text = myTest.cartridgeID;
        datestarted.text = myTest.startDate+" "+myTest.startTime;

        UpdateStatus();
    }

    /// <summary>
    /// Can be called again after myTest.status changes to refresh the card in place.
    /// </summary>
    public void UpdateStatus()
    {
        // All overlays are hidden first and each block below shows only its own, so the blocks do
        // not depend on their order. The started status matches no block and leaves the mini
        // markers as they were.
        timer.SetActive(false);
        disconnected.SetActive(false);
        stopped.SetActive(false);
        error.SetActive(false);
        
        if (myTest.status == MainDataStorage.CompletedTests.TestStatus.completed ||
            myTest.status == MainDataStorage.CompletedTests.TestStatus.completed_nodata)
        {
            mini1.gameObject.SetActive(true);
            mini2.gameObject.SetActive(true);
            mini3.gameObject.SetActive(true);
            mini4.gameObject.SetActive(true);
            timer.SetActive(false);
            disconnected.SetActive(false);
        }

        if (myTest.status == MainDataStorage.CompletedTests.TestStatus.progress_connected ||
            myTest.status == MainDataStorage.CompletedTests.TestStatus.progress_disconnected)
        {
            mini1.gameObject.SetActive(false);
            mini2.gameObject.SetActive(false);
            mini3.gameObject.SetActive(false);
            mini4.gameObject.SetActive(false);
            timer.SetActive(true);
            // progress_connected shows the timer alone; progress_disconnected shows the
            // disconnected marker as well.
            if (myTest.status == MainDataStorage.CompletedTests.TestStatus.progress_connected)
            {
                disconnected.SetActive(false);
            }
            else
            {
                disconnected.SetActive(true);
            }
        }

        if (myTest.status == MainDataStorage.CompletedTests.TestStatus.error)
        {
            mini1.gameObject.SetActive(false);
            mini2.gameObject.SetActive(false);
            mini3.gameObject.SetActive(false);
            mini4.gameObject.SetActive(false);
            timer.SetActive(false);
            disconnected.SetActive(false);
            error.SetActive(true);
        }

        if (myTest.status == MainDataStorage.CompletedTests.TestStatus.stopped)
        {
            mini1.gameObject.SetActive(false);
            mini2.gameObject.SetActive(false);
            mini3.gameObject.SetActive(false);
            mini4.gameObject.SetActive(false);
            timer.SetActive(false);
            disconnected.SetActive(false);
            stopped.SetActive(true);
        }

        // Names and results are written for every status, even while the markers are hidden, so
        // they are already filled when a later call shows them.
        mini1.txt.text = GetName(myTest.type1);
        mini2.txt.text = GetName(myTest.type2);
        mini3.txt.text = GetName(myTest.type3);
        mini4.txt.text = GetName(myTest.type4);

        mini1.SetResult(myTest.res1);
        mini2.SetResult(myTest.res2);
        mini3.SetResult(myTest.res3);
        mini4.SetResult(myTest.res4);
    }

    public static string GetName(MainDataStorage.CompletedTests.AnalizType currentType)
    {
        // A type outside the five cases returns this empty string rather than a localized label.
        string res = "";
        switch (currentType)
        {
            case (MainDataStorage.CompletedTests.AnalizType.none):
                res = Localization.Get("none");
                break;
            case (MainDataStorage.CompletedTests.AnalizType.fluA):
                res = Localization.Get("fluA");
                break;
            case (MainDataStorage.CompletedTests.AnalizType.fluB):
                res = Localization.Get("fluB");
                break;
            case (MainDataStorage.CompletedTests.AnalizType.covid):
                res = Localization.Get("covid");
                break;
            case (MainDataStorage.CompletedTests.AnalizType.IPC):
                res = Localization.Get("ipc");
                break;
        }

        return res;
    }

    public void Clicked()
    {
        // IndexOf returns -1 when myTest is not in completedTests, and currentCounter then holds
        // -1.
        currentCounter = MainDataStorage.self.progress.completedTests.IndexOf(myTest);
        CoreDesktop.self.ShowDetails(myTest);
    }
}

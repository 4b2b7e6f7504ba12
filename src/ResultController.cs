/*
 * Controls the results panel for the test in MainDataStorage.self.progress.currentTest. Show and
 * Hide toggle topPanel, and CompleteTest moves the current test into completedTests and saves the
 * progress.
 */
using UnityEngine;

public class ResultController : MonoBehaviour
{
    public GameObject topPanel;


    public void CompleteTest()
    {
        // When currentTest is null the call does nothing, so repeated calls add the test only
        // once. Clearing it before SaveGameProgress means that at save time the test is held only
        // in completedTests.
        if (MainDataStorage.self.progress.currentTest!=null)
        {
            MainDataStorage.self.progress.completedTests.Add(MainDataStorage.self.progress.currentTest);
            MainDataStorage.self.progress.currentTest = null;
            MainDataStorage.self.SaveGameProgress();
        }
    }

    public void Hide()
    {
        topPanel.SetActive(false);
        
    }

    internal void Show()
    {
        topPanel.SetActive(true);
    }

    internal void Init()
    {

        // Reads currentTest.status directly, so currentTest must be set before Init is called.
        switch (MainDataStorage.self.progress.currentTest.status)
        {
            case (MainDataStorage.CompletedTests.TestStatus.started):

                break;
            case (MainDataStorage.CompletedTests.TestStatus.progress_connected):
                
                break;
            case (MainDataStorage.CompletedTests.TestStatus.progress_disconnected):
                
                break;
            case (MainDataStorage.CompletedTests.TestStatus.error):
                
                break;
            case (MainDataStorage.CompletedTests.TestStatus.stopped):
                
                break;
            case (MainDataStorage.CompletedTests.TestStatus.completed_nodata):
                
                break;
            case (MainDataStorage.CompletedTests.TestStatus.completed):
                
                break;
        }
    }
}

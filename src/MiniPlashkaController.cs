/*
 * Shows one status marker for a single channel result on a small card. SetResult first hides every
 * marker and then turns on the one that matches the integer code, so after a call at most one
 * marker is visible.
 */
using UnityEngine;

public class MiniPlashkaController : MonoBehaviour
{
    public UILabel txt;
    /// <summary>
    /// allGood, allBad and allInvalid are used without null checks, so they must be assigned; the
    /// other five markers are optional and skipped when empty.
    /// </summary>
    public GameObject allGood, allBad, allInvalid,allUnknown;

    public GameObject allValid,IPCVAL;
    public GameObject IPCInval,IPCUnknown;

    internal void SetResult(int res)
    {

        // Hiding everything first keeps an earlier result from lingering, e.g. SetResult(1) then
        // SetResult(2) leaves only allBad visible.
        allGood.SetActive(false);
        allBad.SetActive(false);
        allInvalid.SetActive(false);
        if (allUnknown != null)
        {
            allUnknown.SetActive(false);
        }

        if (allValid!=null)
        {
            allValid.SetActive(false);
        }

        if (IPCVAL!=null)
        {
            IPCVAL.SetActive(false);
        }   

        if (IPCInval)
        {
            IPCInval.SetActive(false);
        }

        if (IPCUnknown)
        {
            IPCUnknown.SetActive(false);
        }

        // Codes 0 to 7 each select one marker; any other value leaves all of them hidden.
        switch (res)
        {
            case (0):
                if (allUnknown != null)
                    allUnknown.SetActive(true);
                break;
            case (1):
                allGood.SetActive(true);
                break;
            case (2):
                allBad.SetActive(true);
                break;
            case (3):
                allInvalid.SetActive(true);
                break;
            case (4):
                if (allValid != null)
                    allValid.SetActive(true);
                break;
            case (5):
                if (IPCVAL != null)
                    IPCVAL.SetActive(true);
                break;
            case (6):
                if (IPCInval != null)
                    IPCInval.SetActive(true);
                break;
            case (7):
                if (IPCUnknown != null)
                    IPCUnknown.SetActive(true);
                break;
        }
    }
}

/*
 * Turns an integer result code into localized text for one row of a results list, looking the
 * string up by key through Localization.Get.
 */
using UnityEngine;

public class NewResultsLineController : MonoBehaviour
{
    public UILabel channelText;
    public UILabel resultText;

    internal void SetResult(int res)
    {
        // Each code from 0 to 7 maps to a fixed key, e.g. 2 gives "positive"; any other value,
        // such as -1 or 8, falls back to the same "unknown" text as 0.
        switch (res)
        {
            case (6):
                resultText.text = Localization.Get("IPC_Unknown");
                break;
            case (7):
                resultText.text = Localization.Get("IPC_Invalid");
                break;
            case (5):
                resultText.text = Localization.Get("IPC_Valid");
                break;
            
            case (0):
                resultText.text = Localization.Get("unknown");
                break;
            case (1):
                resultText.text = Localization.Get("negative");
                break;
            case (2):
                resultText.text = Localization.Get("positive");
                break;
            case (3):
                resultText.text = Localization.Get("Invalid");
                break;
            case (4):
                resultText.text = Localization.Get("Valid");
                break;
            default:
                resultText.text = Localization.Get("unknown");
                break;
        }
    }
}

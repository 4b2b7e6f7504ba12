/*
 * Shows one language option and, when clicked, makes it the active localization language and saves
 * data.
 */
using UnityEngine;

public class LangSelector : MonoBehaviour
{

    internal string myLang;
    public UILabel txt;
    public void ClickedSelectLang()
    {
        Debug.Log("Clicked " + myLang + " language");
        Localization.language = myLang;
        MainDataStorage.self.SaveDataVersion();
    }
    /// <summary>
    /// Call before ClickedSelectLang, since myLang stays null until set here.
    /// </summary>
    internal void Init(string lang)
    {
        txt.text = Localization.Get(lang, true);
        myLang = lang;
    }
}

/*
 * Drives the options panel around MainDataStorage.self.basicParamsData. Init copies language, the
 * four channel types, threshold and amp time into the widgets, ClickedLang switches the language
 * and reruns Init, and ClickedCloseSaveData writes the widget values back before saving. The
 * active language button is marked by scaling it to 1.1 after ResetLang has set all three to 1.
 */
using UnityEngine;

public class OptionsController : MonoBehaviour
{
    public GameObject ru,eng,jp;

    public ChannelPlashkaController channel1, channel2, channel3, channel4;

    public UIInput treshhold, ampTime;

    public void Init()
    {
        // Resetting first makes Init safe to repeat: only the button of the current language stays
        // enlarged, and a language name other than the three leaves none enlarged.
        ResetLang();
        if (Localization.language == "Russian")
        {
            ru.transform.localScale = new Vector3(1.1f, 1.1f, 1.1f);
        }
        if (Localization.language == "English")
        {
            eng.transform.localScale = new Vector3(1.1f, 1.1f, 1.1f);
        }
        if (Localization.language == "Japan")
        {
            jp.transform.localScale = new Vector3(1.1f, 1.1f, 1.1f);
        }

        channel1.SetCurrent(MainDataStorage.self.basicParamsData.type1);
        channel2.SetCurrent(MainDataStorage.self.basicParamsData.type2);
        channel3.SetCurrent(MainDataStorage.self.basicParamsData.type3);
        channel4.SetCurrent(MainDataStorage.self.basicParamsData.type4);

        // The inputs' Start runs by hand before their values are assigned, so their setup is done
        // before the stored numbers are written in.
        treshhold.Start();
        ampTime.Start();

        treshhold.value = MainDataStorage.self.basicParamsData.treshhold.ToString();
        ampTime.value = MainDataStorage.self.basicParamsData.ampTime.ToString();
    }

    /// <summary>
    /// An unrecognized lang string changes nothing, but SaveDataVersion still runs. The new
    /// language reaches param_selectedLang only in ClickedCloseSaveData.
    /// </summary>
    public void ClickedLang(string lang)
    {
        switch (lang)
        {
            case ("rus"):
                Localization.language = "Russian";
                Init();
                break;
            case ("eng"):
                Localization.language = "English";
                Init();
                break;
            case("jp"):
                Localization.language = "Japan";
                Init();
                break;
        }

        MainDataStorage.self.SaveDataVersion();
    }

    public void ClickedCloseSaveData()
    {
        MainDataStorage.self.basicParamsData.param_selectedLang = Localization.language;
        MainDataStorage.self.basicParamsData.type1 = channel1.GetCurrent();
        MainDataStorage.self.basicParamsData.type2 = channel2.GetCurrent();
        MainDataStorage.self.basicParamsData.type3 = channel3.GetCurrent();
        MainDataStorage.self.basicParamsData.type4 = channel4.GetCurrent();
        // Empty or non-numeric text is refused: the stored value stays.
        int value;
        if (int.TryParse(treshhold.value, out value))
            MainDataStorage.self.basicParamsData.treshhold = value;
        if (int.TryParse(ampTime.value, out value))
            MainDataStorage.self.basicParamsData.ampTime = value;
        // The clamp applies after parsing, so a value kept from storage is bounded too: 25 becomes
        // 30 and 55 becomes 40. treshhold gets no range check.
        if (MainDataStorage.self.basicParamsData.ampTime<30)
        {
            MainDataStorage.self.basicParamsData.ampTime = 30;
        }

        if (MainDataStorage.self.basicParamsData.ampTime > 40)
        {
            MainDataStorage.self.basicParamsData.ampTime = 40;
        }
        MainDataStorage.self.SaveDataVersion();
    }

    void ResetLang()
    {
        ru.transform.localScale = new Vector3(1f, 1f, 1f);
        eng.transform.localScale = new Vector3(1f, 1f, 1f);
        jp.transform.localScale = new Vector3(1f, 1f, 1f);
    }
}

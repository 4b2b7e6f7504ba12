using UnityEngine;

/// <summary>
/// Language screen: one LangSelector row for each language the localization data offers.
/// </summary>
public class SetLanguageDesktop : MonoBehaviour
{
    public UIGrid grid;
    public LangSelector rowPrefab;

    internal void Init()
    {
        foreach (Transform t in grid.GetChildList())
        {
            grid.RemoveChild(t);
            Destroy(t.gameObject);
        }

        foreach (string lang in Localization.knownLanguages)
        {
            GameObject go = NGUITools.AddChild(grid.gameObject, rowPrefab.gameObject);
            go.SetActive(true);
            go.name = lang;
            go.GetComponent<LangSelector>().Init(lang);
        }
        grid.Reposition();
    }
}

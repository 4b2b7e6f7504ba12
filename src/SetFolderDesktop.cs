using UnityEngine;

/// <summary>
/// Results folder screen: shows the folder result files are written to and lets the user pick
/// another.
/// </summary>
public class SetFolderDesktop : MonoBehaviour
{
    public UILabel folderLabel;

    internal void Init()
    {
        folderLabel.text = MainDataStorage.self.basicParamsData.savePath;
    }

    public void ClickedSelectFolder()
    {
        string path = Crosstales.FB.FileBrowser.Instance.OpenSingleFolder("TelvoMex results", MainDataStorage.self.basicParamsData.savePath);
        // An empty answer is a cancel and keeps the folder.
        if (!string.IsNullOrEmpty(path))
        {
            MainDataStorage.self.basicParamsData.savePath = path;
            MainDataStorage.self.SaveDataVersion();
        }
        Init();
    }
}

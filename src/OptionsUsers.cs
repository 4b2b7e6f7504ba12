/*
 * Runs the options table of users and its add, modify and delete popups on
 * MainDataStorage.progress.users. Every change is saved right away, and Init then rebuilds the
 * table rows from the list. isAdd decides whether ClickedApply adds or modifies, _user holds the
 * user waiting for delete confirmation, and hasChanged delays the table rebuild after a modify
 * until the popup closes.
 */
using UnityEngine;

//таблица пользователей в опциях
//+ попапы удаления и изменения
public class OptionsUsers : MonoBehaviour {

    public UIGrid grid ;
    public UIScrollView scroll ;
    public UserPlaskController elem ;
    public UIScrollBar myScrollbar;

    [Space]
    public GameObject panelAddModify;
    public GameObject panelDelete;

    public UILabel addModifyHeader;

    /// <summary>
    /// Chooses the ClickedApply path. ShowAddUser and ShowModifyUser set it.
    /// </summary>
    bool isAdd = true;
    
    public UIToggle isAdminToggle;
    public UIInput login;
    public UIInput password;

    public static OptionsUsers self;
    public TweenAlpha errorTween;
    /// <summary>
    /// Set when a modify saves. HideAddUser then rebuilds the table once and clears it.
    /// </summary>
    bool hasChanged;
    public UILabel deleteUserName;

    //Новый пользователь
    public void ShowAddUser() {
        // The tween is restarted so the popup fades in each time it opens.
        panelAddModify.GetComponent<TweenAlpha>().PlayForward();
        panelAddModify.GetComponent<TweenAlpha>().ResetToBeginning();
        panelAddModify.SetActive(true);
        isAdd = true;
        addModifyHeader.text = Localization.Get("New user");
        login.value = "";
        password.value = "";
        isAdminToggle.value = true;
        login.enabled = true;
    }

    /// <summary>
    /// Checks both fields, then adds a new user or updates the one named in the login field.
    /// Messages go to the errorTween label.
    /// </summary>
    public void ClickedApply() {
        if (login.value == "") {
            errorTween.PlayForward();
            errorTween.ResetToBeginning();
            errorTween.GetComponent<UILabel>().text = Localization.Get("Please type name");
            errorTween.gameObject.SetActive(true);
            return;
        }
        
        if (password.value == "") {
            errorTween.PlayForward();
            errorTween.ResetToBeginning();
            errorTween.GetComponent<UILabel>().text = Localization.Get("password not null");
            errorTween.gameObject.SetActive(true);
            return;
        }

        // A new user is saved only if the name is free, with the password stored as GetMd5Hash
        // output.
        if (isAdd) {
            if (!FindExistingUsers()) {
                MainDataStorage.self.progress.users.Add(new MainDataStorage.UserData {
                    username = login.value,
                    isAdmin = isAdminToggle.value,
                    userpassword = MainDataStorage.GetMd5Hash (password.value)
                });
                MainDataStorage.self.SaveGameProgress ();
                HideAddUser();
                Init();
            } else {
                errorTween.PlayForward();
                errorTween.ResetToBeginning();
                errorTween.GetComponent<UILabel>().text = Localization.Get("Username already exists");
                errorTween.gameObject.SetActive(true);
            }

        } else {
            // The login field is locked in modify mode, so the name identifies the user. A
            // password must be entered again even to change only the admin flag.
            for (int a = 0; a < MainDataStorage.self.progress.users.Count; a++) {
                MainDataStorage.UserData user = MainDataStorage.self.progress.users[a];
                if (user.username == login.value) {
                    user.isAdmin = isAdminToggle.value;
                    user.userpassword = MainDataStorage.GetMd5Hash(password.value);
                    // Writing the copy back keeps the change when UserData is a value type.
                    MainDataStorage.self.progress.users[a] = user;
                    password.value = "";
                    errorTween.PlayForward();
                    errorTween.ResetToBeginning();
                    errorTween.GetComponent<UILabel>().text = Localization.Get("data updated");
                    errorTween.gameObject.SetActive(true);
                    MainDataStorage.self.SaveGameProgress();
                    hasChanged = true;
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Matches the name exactly, case-sensitively, and ignores the password.
    /// </summary>
    bool FindExistingUsers () {
        bool exists = false;
        string insertLogin = login.value;
        string insertHash = MainDataStorage.GetMd5Hash(password.value);
        foreach (MainDataStorage.UserData user in MainDataStorage.self.progress.users) {
            if (user.username == insertLogin) {
                exists = true;
                break;
            }
        }

        return exists;
    }
    
    /// <summary>
    /// Rebuilds the table only after a modify that saved, because adds already call Init.
    /// </summary>
    public void HideAddUser() {
        panelAddModify.SetActive(false);
        if (!isAdd && hasChanged) {
            hasChanged = false;
            Init();
        }
    }

    //Изменение пользователя
    public void ShowModifyUser (MainDataStorage.UserData user) {
        // The login field is disabled so the name used to find the user cannot be edited.
        isAdd = false;
        panelAddModify.GetComponent<TweenAlpha>().PlayForward();
        panelAddModify.GetComponent<TweenAlpha>().ResetToBeginning();
        panelAddModify.SetActive(true);
        addModifyHeader.text = Localization.Get("Modify user");
        login.value = user.username;
        isAdminToggle.value = user.isAdmin;
        login.enabled = false;
        password.value = "";
    }

    public void ClickedBackFromDelete () {
        panelDelete.SetActive(false);
    }

    public void ClickedDeleteUser (MainDataStorage.UserData user) {
        // A user named Admin cannot be deleted, and no popup opens for it.
        if (user.username == "Admin") return;

        _user = user;
        panelDelete.GetComponent<TweenAlpha>().PlayForward();
        panelDelete.GetComponent<TweenAlpha>().ResetToBeginning();
        panelDelete.SetActive(true);
        deleteUserName.text = user.username;

    }

    /// <summary>
    /// Holds the user chosen in ClickedDeleteUser until ConfirmDeleting runs.
    /// </summary>
    MainDataStorage.UserData _user;
    /// <summary>
    /// Removes the first user with a matching name. If none matches, nothing is saved and the popup
    /// stays open.
    /// </summary>
    public void ConfirmDeleting () {
        for (int a = 0; a < MainDataStorage.self.progress.users.Count; a++) {
            if (MainDataStorage.self.progress.users[a].username == _user.username) {
                MainDataStorage.self.progress.users.RemoveAt(a);
                MainDataStorage.self.SaveGameProgress();
                Init();
                break;
            }
        }
    }

    //Загрузка и обновление всех пользователей
    internal void Init () {
        self = this;

        errorTween.GetComponent<UILabel>().text = "";

        panelAddModify.SetActive(false);
        panelDelete.SetActive(false);

        // Old rows are removed from the grid and destroyed before new ones are made from the elem
        // template, one per user.
        if (grid.GetChildList().Count > 0) {
            foreach (Transform t in grid.GetChildList()) {
                grid.RemoveChild(t);
                Destroy(t.gameObject);
            }
        }

        int index = 0;
        foreach (MainDataStorage.UserData user in MainDataStorage.self.progress.users) {
            GameObject go = NGUITools.AddChild(grid.gameObject, elem.gameObject);
            go.SetActive(true);
            go.transform.localScale = grid.transform.localScale;
            go.name = index.ToString();
            go.GetComponent<UserPlaskController>().Init(user);
            index++;
        }

        grid.Reposition();
        grid.enabled = true;
        // Unity destroys objects only at the end of the frame, so the layout is repeated shortly
        // after, once the old rows are gone.
        Invoke("ResPos", 0.05f);
        scroll.ResetPosition();        
    }

    public void ResPos () {
        grid.Reposition();
        grid.enabled = true;
        scroll.ResetPosition();
        myScrollbar.ForceUpdate();
    }


}

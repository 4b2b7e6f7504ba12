using UnityEngine;

/// <summary>
/// One row of the users table: name, admin mark, modify and delete buttons.
/// </summary>
public class UserPlaskController : MonoBehaviour
{
    public UILabel username;
    public GameObject adminMark;

    MainDataStorage.UserData myUser;

    internal void Init(MainDataStorage.UserData user)
    {
        myUser = user;
        username.text = user.username;
        adminMark.SetActive(user.isAdmin);
    }

    public void ClickedModify()
    {
        OptionsUsers.self.ShowModifyUser(myUser);
    }

    public void ClickedDelete()
    {
        OptionsUsers.self.ClickedDeleteUser(myUser);
    }
}

using UnityEngine;

/// <summary>
/// One row of the users table: name, admin mark, modify and delete buttons.
/// </summary>
public class UserPlaskController : MonoBehaviour
{
    public UILabel username;

    MainDataStorage.UserData myUser;

    internal void Init(MainDataStorage.UserData user)
    {
        myUser = user;
        username.text = user.username;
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

/*
 * Drives the users tab of the desktop options screen through console commands and checks both the
 * on-screen fields and the stored user list. Each test opens a fresh session through OpenUsers,
 * clicks and types into the add/modify and delete panels, then reads results with show, active and
 * print. The first test reuses one data folder across two sessions to check that an added user is
 * loaded again, and passwords are compared against an MD5 computed here.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace Telvomex.Tests
{
    public class UsersTests
    {
        /// <summary>
        /// Prefix of the show output line that holds the users tab's error text; tests append the
        /// quoted message they expect after it.
        /// </summary>
        const string Error = "Main/optionsScreen/usersTab/errorTween = ";

        /// <summary>
        /// Waits a further 0.5 s after the session's own startup wait, then opens the options and
        /// switches to the users tab; a null dir gives the session its own temp folder, which it
        /// deletes on dispose.
        /// </summary>
        static Session OpenUsers(string dir = null)
        {
            Session s = new Session("desktop", dir);
            s.Do("wait 0.5", "click CoreDesktop.ShowOptions", "click OptionsDesktop.ShowUsers");
            return s;
        }

        [Fact]
        public void AddRefusesAnEmptyNameOrPasswordAndADuplicateAndARestartKeepsTheUser()
        {
            // Passing a folder means neither session owns it, so it survives the first session's
            // Dispose for the second to load, and the finally block removes it.
            string dir = Path.Combine(Path.GetTempPath(), "telvomex-test-" + Guid.NewGuid().ToString("N"));
            try
            {
                using (Session s = OpenUsers(dir))
                {
                    s.Do("click OptionsUsers.ShowAddUser", "click OptionsUsers.ClickedApply");
                    Assert.Contains(Error + "\"Please type a name\"", s.Do("show"));
                    s.Do("type OptionsUsers.login bob", "click OptionsUsers.ClickedApply");
                    Assert.Contains(Error + "\"Password cannot be empty\"", s.Do("show"));
                    // The count starts at 1, the Admin entry at index 0, so neither refused apply
                    // added a user.
                    Assert.Equal("1", s.Run("print MainDataStorage.progress.users.Count"));

                    // The short wait lets the panel close before it is checked; the new user lands
                    // in row 1, after Admin in row 0.
                    s.Do("type OptionsUsers.password secret", "click OptionsUsers.ClickedApply", "wait 0.1");
                    Assert.Equal("false", s.Run("active panelAddModify"));
                    Assert.Contains("usersTab/grid/1/username = \"bob\"", s.Do("show"));

                    s.Do("click OptionsUsers.ShowAddUser", "type OptionsUsers.login bob", "type OptionsUsers.password other",
                        "click OptionsUsers.ClickedApply");
                    Assert.Contains(Error + "\"Username already exists\"", s.Do("show"));
                    // Still 2, so the duplicate name was not stored.
                    Assert.Equal("2", s.Run("print MainDataStorage.progress.users.Count"));
                }
                using (Session s = OpenUsers(dir))
                {
                    Assert.Contains("usersTab/grid/1/username = \"bob\"", s.Do("show"));
                    // The password is kept as a hash, not as typed.
                    Assert.Equal(Md5("secret"), s.Run("print MainDataStorage.progress.users[1].userpassword"));
                }
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void ModifyChangesPasswordAndRoleAndDeleteRemovesAUserButNeverAdmin()
        {
            using (Session s = OpenUsers())
            {
                s.Do("click OptionsUsers.ShowAddUser", "type OptionsUsers.login ann", "type OptionsUsers.password one",
                    "click OptionsUsers.ClickedApply", "wait 0.1");

                // Row 1 is ann; the header shows the panel opened in modify mode.
                s.Do("click usersTab/grid/1:UserPlaskController.ClickedModify");
                Assert.Contains("addModifyHeader = \"Modify user\"", s.Do("show"));
                s.Do("type OptionsUsers.password two", "toggle OptionsUsers.isAdminToggle false", "click OptionsUsers.ClickedApply");
                Assert.Contains(Error + "\"Data updated\"", s.Do("show"));
                Assert.Equal(Md5("two"), s.Run("print MainDataStorage.progress.users[1].userpassword"));
                Assert.Equal("false", s.Run("print MainDataStorage.progress.users[1].isAdmin"));
                Assert.Equal("2", s.Run("print MainDataStorage.progress.users.Count"));

                // Row 0 is Admin, and clicking delete there leaves the confirm panel closed.
                s.Do("click usersTab/grid/0:UserPlaskController.ClickedDelete");
                Assert.Equal("false", s.Run("active panelDelete"));

                s.Do("click usersTab/grid/1:UserPlaskController.ClickedDelete");
                Assert.Equal("true", s.Run("active panelDelete"));
                Assert.Contains("deleteUserName = \"ann\"", s.Do("show"));
                s.Do("click OptionsUsers.ConfirmDeleting", "wait 0.1");
                Assert.Equal("1", s.Run("print MainDataStorage.progress.users.Count"));
                Assert.Equal("Admin", s.Run("print MainDataStorage.progress.users[0].username"));
                Assert.DoesNotContain("usersTab/grid/1/", s.Do("show"));
            }
        }

        /// <summary>
        /// Matches the stored form of passwords: MD5 of the UTF-8 bytes as 32 lowercase hex digits.
        /// </summary>
        static string Md5(string text)
        {
            return Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
        }
    }
}

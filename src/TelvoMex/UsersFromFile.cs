/*
 * Stores user logins and password values as JSON encrypted with Encrypter and kept in a file with
 * the .lpu extension. Setting FilePath loads the file at once, and Serialize writes the current
 * Users list back to the same path. Authentication, Add, Edit and Remove work only on the
 * in-memory list, so changes last only after Serialize is called.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;

namespace TelvoMex
{
    [Serializable]
    public class User
    {
        public string Login { get; set; }
        public string PasswordHash { get; set; }
    }

    [Serializable]
    public class UsersFromFile : IUsers
    {
        public const string EXTENSION = ".lpu";

        /// <summary>
        /// Setting the path immediately calls Deserialize; JsonIgnore keeps the path itself out of
        /// the saved JSON.
        /// </summary>
        [JsonIgnoreAttribute] public string FilePath { get { return _filePath; } set { _filePath = value; Deserialize(); } }
        public List<User> Users { get; set; }

        private byte[] _abKey = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
        private byte[] _abKeyIV = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

        private string _filePath = "";

        public UsersFromFile()
        {
            Users = new List<User>();
        }

        public bool Deserialize()
        {
            // Returns false, leaving Users unchanged, when the file is missing or has another
            // extension.
            if (!File.Exists(FilePath))
            {
                return false;
            }

            string strJSON = "";

            var ext = Path.GetExtension(FilePath);
            switch (ext)
            {
                case EXTENSION:
                    // Users is cleared before decryption, so an empty decryption result returns
                    // false with an empty list.
                    Users.Clear();
                    strJSON = Encrypter.Decrypt(File.ReadAllBytes(FilePath), _abKey, _abKeyIV);
                    break;
                default:
                    return false;
            }
            if (strJSON == "")
            {
                return false;
            }

            // The whole object is deserialized, but only its Users list is copied into this
            // instance.
            var deserializedObj = JsonConvert.DeserializeObject(strJSON, GetType()) as UsersFromFile;
            Users = deserializedObj.Users;

            return true;
        }

        public bool Serialize()
        {
            // Encryption runs before the extension check, but a file is written only when the path
            // ends in .lpu; any other extension returns false and writes nothing.
            var strJSON  = JsonConvert.SerializeObject(this, GetType(), Newtonsoft.Json.Formatting.Indented, null);
            var abCipher = Encrypter.Encrypt(strJSON, _abKey, _abKeyIV);
            var ext      = Path.GetExtension(FilePath);

            switch (ext)
            {
                case EXTENSION:                       
                    File.WriteAllBytes(FilePath, abCipher);
                    break;
                default:
                    return false;
            }

            return true;
        }

        public UserResult Authentication(string login, string password)
        {
            // The first entry with a matching login decides the result. The password is compared
            // directly with the stored PasswordHash value, which Add and Edit store as given.
            foreach (var user in Users)
            {
                if (user.Login == login)
                {
                    if (user.PasswordHash == password)
                        return UserResult.Success;
                    else
                        return UserResult.WrongPassword;
                }
            }

            return UserResult.NoUser;
        }

        public UserResult Add(string login, string password)
        {
            // Empty logins and passwords are rejected, as are logins already in the list, so
            // logins stay unique.
            if (login == "")
            {
                return UserResult.IncorrectLogin;
            }
            else if (password == "")
            {
                return UserResult.IncorrectPassword;
            }

            foreach (var user in Users)
            {
                if (user.Login == login)
                {
                    return UserResult.UserExists;
                }
            }

            Users.Add(new User { Login = login, PasswordHash = password });
            return UserResult.Success;
        }

        public UserResult Edit(string login, string password)
        {
            foreach (var user in Users)
            {
                if (user.Login == login)
                {
                    // Unlike Add, this applies no check to the new value, so an empty password is
                    // accepted.
                    user.PasswordHash = password;
                    return UserResult.Success;
                }
            }

            return UserResult.NoUser;
        }

        public UserResult Remove(string login)
        {
            foreach (var user in Users)
            {
                if (user.Login == login)
                {
                    // Returning right after the removal means the enumeration does not continue
                    // over the changed list.
                    Users.Remove(user);
                    return UserResult.Success;
                }
            }

            return UserResult.NoUser;
        }
    }




}

using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using UnityEngine;

/// <summary>
/// Settings, archive, users and grid layout. Both parts are kept as JSON files under
/// Application.persistentDataPath and read back when the component wakes.
/// </summary>
public class MainDataStorage : MonoBehaviour
{
    public static MainDataStorage self;

    public const string SETTINGS_FILE = "settings.json";
    public const string PROGRESS_FILE = "progress.json";

    // Current firmware of each device generation; an older one shows the firmware warning.
    public int ACTUAL_FIRMWARE = 20;
    public int ACTUAL_FIRMWARE_NEW = 12;
    public int ACTUAL_FIRMWARE_CUBES = 5;
    public int ANTIALIASING = 4;

    public BasicParamsData basicParamsData;
    public Progress progress;
    // uid -> hardware generation ("132", "305", "1002"), filled from device info.
    internal Dictionary<string, string> uidToFirmwareGeneration = new Dictionary<string, string>();

    [Serializable]
    public class BasicParamsData
    {
        public CompletedTests.AnalizType type1 = CompletedTests.AnalizType.IPC;
        public CompletedTests.AnalizType type2 = CompletedTests.AnalizType.covid;
        public CompletedTests.AnalizType type3 = CompletedTests.AnalizType.fluA;
        public CompletedTests.AnalizType type4 = CompletedTests.AnalizType.fluB;
        public int treshhold = 1000;
        public int ampTime = 35;
        public bool autoPosition = true;
        public bool isTutorialEnabled = true;
        public bool antiAliasing = true;
        public bool showIntro = true;
        public string param_selectedLang = "English";
        public int curSmoothAlg = 0;
        public string doctors_email = "";
        public bool isCorporate = false;
        public string savePath = "";
    }

    [Serializable]
    public class Progress
    {
        public List<CompletedTests> completedTests = new List<CompletedTests>();
        public List<GadgetData> assignedGadgets = new List<GadgetData>();
        public Dictionary<string, CompletedTests> gadgetDict = new Dictionary<string, CompletedTests>();
        public List<UserData> users = new List<UserData>();
        public UserData currentUser;
        public CompletedTests currentTest;
    }

    [Serializable]
    public class CompletedTests
    {
        public enum TestStatus { available, busy, ready, started, in_progress, progress_connected, progress_disconnected, completed, completed_nodata, error, stopped, user_aborted }
        // Numbered as the device codes them (0 none, 1 IPC, 2 covid, 3 fluA, 4 fluB).
        public enum AnalizType { none, IPC, covid, fluA, fluB, CV }

        public string id;
        public string deviceID;
        public string cartridgeID;
        public string profileName;
        public string startDate;
        public string startTime;
        public int timeDateUnix;
        public int timeToTest;
        public int ampTime;
        public int treshhold;
        public int cntPoints;
        public int errorCode;
        public bool knownTest;
        public TestStatus status;
        public TelvoMex.SDeviceStatus deviceStatus;
        public AnalizType type1, type2, type3, type4;
        // 0 unknown, 1 negative, 2 positive (the codes MiniPlashkaController shows).
        public int res1, res2, res3, res4;
        public TelvoMex.Sample sample;
    }

    [Serializable]
    public class GadgetData
    {
        public string uid;
        public string master_uid;
        public int clusterPosition;
        public int positionInCluster;
    }

    [Serializable]
    public class UserData
    {
        public string username;
        public string userpassword;
        public bool isAdmin;
        public string fullName = "";
        public string gender = "";
        public string passport = "";
        public string date_of_birth = "";
        public string clinic_name = "";
        public string clinic_address = "";
        public string doctors_name = "";
        public string doctors_email = "";
        public string email = "";
    }

    void Awake()
    {
        self = this;
        LoadDataVersion();
        LoadGameProgress();
    }

    string FilePath(string name)
    {
        return Path.Combine(Application.persistentDataPath, name);
    }

    void LoadDataVersion()
    {
        basicParamsData = Load<BasicParamsData>(SETTINGS_FILE);
        if (basicParamsData == null)
            basicParamsData = new BasicParamsData();
        if (string.IsNullOrEmpty(basicParamsData.savePath))
        {
            basicParamsData.savePath = Path.Combine(Application.persistentDataPath, "results");
            Directory.CreateDirectory(basicParamsData.savePath);
        }
    }

    void LoadGameProgress()
    {
        progress = Load<Progress>(PROGRESS_FILE);
        if (progress == null)
            progress = new Progress();

        if (progress.users.Count == 0)
            progress.users.Add(new UserData { username = "Admin", userpassword = "", isAdmin = true });

        // The current user is one of the users list, so edits to it reach both.
        UserData current = progress.users[0];
        if (progress.currentUser != null)
            foreach (UserData user in progress.users)
                if (user.username == progress.currentUser.username)
                    current = user;
        progress.currentUser = current;
    }

    T Load<T>(string name) where T : class
    {
        string path = FilePath(name);
        if (!File.Exists(path))
            return null;
        return JsonConvert.DeserializeObject<T>(File.ReadAllText(path));
    }

    void Save(string name, object data)
    {
        Directory.CreateDirectory(Application.persistentDataPath);
        File.WriteAllText(FilePath(name), JsonConvert.SerializeObject(data, Formatting.Indented));
    }

    /// <summary>
    /// Writes the settings, with the language now in use.
    /// </summary>
    public void SaveDataVersion()
    {
        basicParamsData.param_selectedLang = Localization.language;
        Save(SETTINGS_FILE, basicParamsData);
    }

    /// <summary>
    /// Writes the archive, the users, the grid layout and the tests per device.
    /// </summary>
    public void SaveGameProgress()
    {
        Save(PROGRESS_FILE, progress);
    }

    public static string GetMd5Hash(string input)
    {
        using (MD5 md5 = MD5.Create())
        {
            byte[] data = md5.ComputeHash(Encoding.UTF8.GetBytes(input));
            StringBuilder sb = new StringBuilder();
            foreach (byte b in data)
                sb.Append(b.ToString("x2"));
            return sb.ToString();
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using UnityEngine;

/// <summary>
/// The console of the program: builds the scenes of one mode, starts the loader as the splash
/// does, and runs typed commands the way a user (or Unity's event system) would.
/// </summary>
public class Host
{
    /// <summary>
    /// The local mail receiver opened by Start. Its port goes into the main scene builder, and the
    /// mail command lists what it has received.
    /// </summary>
    public SmtpStandIn.SmtpStandInServer Smtp { get; private set; }
    /// <summary>
    /// Set only by the quit command; Program's read loop stops once it is true, and nothing resets
    /// it.
    /// </summary>
    public bool HasQuit { get; private set; }

    public static Host Start(string mode, string dataDir)
    {
        // Only these three modes are accepted, and the check comes before any state is touched;
        // Program turns the ArgumentException into exit code 2.
        if (mode != "desktop" && mode != "bluetooth" && mode != "mobile")
        {
            throw new ArgumentException("unknown mode '" + mode + "' (desktop, bluetooth or mobile)");
        }
        Host host = new Host();
        // Runs before anything is built, so a second Start in the same process does not inherit
        // the earlier run's flags, held keys or swipe handlers.
        ResetStatics();

        if (string.IsNullOrEmpty(dataDir))
        {
            // With no folder given, each run gets a fresh temporary directory named with a GUID in
            // its 32-hex-digit "N" form, so runs do not share saved data.
            dataDir = Path.Combine(Path.GetTempPath(), "telvomex-" + Guid.NewGuid().ToString("N"));
        }
        // CreateDirectory does nothing when the folder already exists, so a folder passed with
        // --data keeps whatever earlier runs saved there.
        Directory.CreateDirectory(dataDir);
        EngineHost.DataFolder = dataDir;

        // The receiver is started and its certificate trusted before any scene exists, because the
        // main scene builder needs its port.
        host.Smtp = SmtpStandIn.SmtpStandInServer.Start();
        SmtpStandIn.SmtpStandInServer.TrustCertificate();

        // Only bluetooth mode sets up the simulated Bluetooth device; desktop and mobile both use
        // the USB setup.
        if (mode == "bluetooth")
        {
            TelvomexDevice.SimWorld.SetupBluetooth();
        }
        else
        {
            TelvomexDevice.SimWorld.SetupUsb();
        }

        EngineHost.RegisterScene(Scenes.Loader, Scenes.BuildLoader);
        // The closure captures mode and the host; BuildMain runs only when the engine invokes it,
        // so the port is read at that moment rather than now.
        EngineHost.RegisterScene(Scenes.Main, () => Scenes.BuildMain(mode, host.Smtp.Port));
        EngineHost.LoadScene(Scenes.Loader);
        // FirstActive takes the first StarterScript of the loaded scene, active or not, and Init
        // starts loading as the splash screen would; later wait commands advance the frames that
        // loading needs.
        StarterScript starter = Targets.FirstActive(typeof(StarterScript)) as StarterScript;
        starter.Init();
        return host;
    }

    /// <summary>
    /// The static state as a newly started program has it (a test may start several runs in one
    /// process).
    /// </summary>
    static void ResetStatics()
    {
        // Each assignment below restores a static to the value a freshly started program has,
        // since statics outlive a run within one process.
        CoreDesktop.canConnect = false;
        DetailsDesktop.isRaw = false;
        OptionsDesktop.isDebug = false;
        OptionsDesktop.curAlgor = 0;
        MultiChartsDesktop.legStatus = null;
        FoundDeviceListScript.DeviceAddressList = new List<DeviceObject>();
        FoundDeviceListScript.selectedDevice = null;
        TestPlaskDesktop.currentCounter = 0;
        SwipeDetector.canDetect = true;
        HUDRoot.go = null;
        // What the console set in a previous run: keys held, the next file answer, the location.
        Input.SetKey(KeyCode.LeftControl, false);
        Input.SetKey(KeyCode.RightControl, false);
        Crosstales.FB.FileBrowser.NextAnswer = "";
        // Switches the simulated location service off with zero coordinates, as location off does.
        Input.location.SetHost(false, 0f, 0f);
        // The swipe event keeps the handlers of the previous run's screens.
        typeof(SwipeDetector).GetField("OnSwipe", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
    }

    /// <summary>Runs one console line and returns what it prints (possibly several lines).</summary>
    public string Execute(string line)
    {
        // Blank lines and lines holding only a # comment tokenize to nothing and print nothing.
        List<string> args = Tokenize(line);
        if (args.Count == 0)
        {
            return "";
        }
        // No exception leaves Execute. Reflection wraps a target's own exception in
        // TargetInvocationException, so that case reports the inner exception's type and message;
        // any other exception reports only its message.
        try
        {
            return Run(args, line);
        }
        catch (TargetInvocationException e)
        {
            Exception inner = e.InnerException ?? e;
            return "error: " + inner.GetType().Name + ": " + inner.Message;
        }
        catch (Exception e)
        {
            return "error: " + e.Message;
        }
    }

    /// <summary>
    /// a holds the tokenized words with quotes removed; line is kept so type, set, file and show
    /// can take the raw remainder through Rest. Need counts the command word itself, so Need(a, 3)
    /// means two arguments.
    /// </summary>
    string Run(List<string> a, string line)
    {
        switch (a[0])
        {
            case "wait":
                Need(a, 2);
                // Advances the engine by the given seconds, parsed with the invariant culture, so
                // wait 1.5 is one and a half seconds.
                EngineHost.Run(Targets.ParseFloat(a[1]));
                return "";
            case "click":
                Need(a, 2);
                // Every word after the target becomes a method argument; Targets.Click converts
                // them to the parameter types.
                return Targets.Click(a[1], a.GetRange(2, a.Count - 2));
            case "type":
                Need(a, 2);
                return Targets.TypeText(a[1], Rest(line, 2));
            case "toggle":
                Need(a, 3);
                return Targets.Toggle(a[1], bool.Parse(a[2]));
            case "set":
                Need(a, 3);
                return Targets.Set(a[1], Rest(line, 2));
            case "add":
                Need(a, 3);
                return Targets.Add(a[1], a[2]);
            case "key":
                Need(a, 3);
                // Key names match KeyCode ignoring case, so key leftcontrol down holds the key
                // until key leftcontrol up.
                Input.SetKey((KeyCode)Enum.Parse(typeof(KeyCode), a[1], true), UpDown(a[2]));
                return "";
            case "swipe":
                Need(a, 2);
                Swipe(a[1]);
                return "";
            case "trigger":
                Need(a, 4);
                return Targets.Trigger(a[1], a[2], a[3]);
            case "anim":
                Need(a, 3);
                return Targets.SendEvent(a[1], a[2]);
            case "file":
                // The rest of the line, with one surrounding pair of quotes removed, becomes the
                // file browser's next answer; no argument count is checked.
                Crosstales.FB.FileBrowser.NextAnswer = Rest(line, 1);
                return "";
            case "location":
                Need(a, 2);
                // location off needs only two words, location on LAT LON needs four, and the
                // four-word check comes only after off is ruled out.
                if (a[1] == "off")
                {
                    Input.location.SetHost(false, 0f, 0f);
                    return "";
                }
                Need(a, 4);
                if (a[1] != "on")
                {
                    throw new ArgumentException("location on LAT LON | location off");
                }
                Input.location.SetHost(true, Targets.ParseFloat(a[2]), Targets.ParseFloat(a[3]));
                return "";
            case "device":
                Need(a, 2);
                // Every word after device is passed to the simulated device, whose reply is
                // returned as is.
                return TelvomexDevice.SimWorld.Command(a.GetRange(1, a.Count - 1).ToArray());
            case "show":
                // With no filter every visible label is listed; otherwise the raw rest of the line
                // is matched as a substring.
                return Targets.Show(a.Count > 1 ? Rest(line, 1) : null);
            case "active":
                Need(a, 2);
                // activeInHierarchy is false when the object or any parent is inactive, so an
                // object on a hidden screen reports false.
                return Targets.FindObject(a[1]).activeInHierarchy ? "true" : "false";
            case "print":
                Need(a, 2);
                return Targets.Print(a[1]);
            case "mail":
                return Mail();
            case "quit":
                // Only raises the flag; the caller stops reading lines.
                HasQuit = true;
                return "";
            default:
                throw new ArgumentException("unknown command " + a[0]);
        }
    }

    string Mail()
    {
        // One line per received mail, in the order Smtp.Received yields them; a null body prints
        // as empty and bodies are trimmed.
        StringBuilder sb = new StringBuilder();
        foreach (SmtpStandIn.ReceivedMail m in Smtp.Received)
        {
            if (sb.Length > 0)
            {
                sb.Append('\n');
            }
            sb.Append("from ").Append(m.From)
              .Append(" to ").Append(string.Join(", ", m.To))
              .Append(" subject \"").Append(m.Subject).Append('"')
              .Append(" attachments ").Append(string.Join(", ", m.Attachments))
              .Append(" body \"").Append((m.Body ?? "").Trim()).Append('"');
        }
        // With nothing received it answers "no mail" instead of an empty string, so Program still
        // prints a line.
        return sb.Length == 0 ? "no mail" : sb.ToString();
    }

    /// <summary>A pointer drag across the screen centre, one frame per step, as a finger does.</summary>
    static void Swipe(string dir)
    {
        Vector3 step;
        switch (dir)
        {
            case "up": step = new Vector3(0, 1, 0); break;
            case "down": step = new Vector3(0, -1, 0); break;
            case "left": step = new Vector3(-1, 0, 0); break;
            case "right": step = new Vector3(1, 0, 0); break;
            default: throw new ArgumentException("swipe up|down|left|right");
        }
        // The drag covers 40% of the shorter side: on 1920x1080, len is 432 and the pointer moves
        // from the centre (960, 540) in five steps of 86.4 pixels.
        float len = Mathf.Min(Screen.width, Screen.height) * 0.4f;
        Vector3 start = new Vector3(Screen.width / 2f, Screen.height / 2f, 0);
        // Press at the centre, then one move per 0.02 s frame, then release: seven frames in all,
        // 0.14 s of engine time, so the detector sees a down, five moves and an up.
        Input.SetMouse(start, true);
        EngineHost.Frame(0.02f);
        for (int i = 1; i <= 5; i++)
        {
            Input.SetMouse(start + step * (len * i / 5f), true);
            EngineHost.Frame(0.02f);
        }
        // The release happens at the final point, the same place as the last loop step.
        Input.SetMouse(start + step * len, false);
        EngineHost.Frame(0.02f);
    }

    static bool UpDown(string s)
    {
        // Only the exact words down and up are accepted; down means held.
        if (s == "down") return true;
        if (s == "up") return false;
        throw new ArgumentException("expected down or up, got " + s);
    }

    static void Need(List<string> a, int n)
    {
        // n includes the command word at a[0], so the message names the command.
        if (a.Count < n)
        {
            throw new ArgumentException("too few arguments for " + a[0]);
        }
    }

    /// <summary>
    /// The line after its first n words, as typed (so JSON keeps its quotes); one text in double
    /// quotes loses them.
    /// </summary>
    static string Rest(string line, int n)
    {
        // Skips n words the same way Tokenize reads them, a quoted stretch counting as part of its
        // word, then takes the text up to a # that starts a word outside quotes.
        int i = 0;
        for (int w = 0; w < n; w++)
        {
            while (i < line.Length && char.IsWhiteSpace(line[i])) i++;
            bool quoted = false;
            while (i < line.Length && (quoted || !char.IsWhiteSpace(line[i])))
            {
                if (line[i] == '"') quoted = !quoted;
                i++;
            }
        }
        int end = i;
        bool inQuotes = false;
        for (; end < line.Length; end++)
        {
            if (line[end] == '"') inQuotes = !inQuotes;
            else if (line[end] == '#' && !inQuotes && (end == 0 || char.IsWhiteSpace(line[end - 1]))) break;
        }
        string rest = line.Substring(i, end - i).Trim();
        // Quotes are dropped only when the first and last characters are the only ones: for set
        // T.x "a b" # note with n 2 the result is a b, while {"k":"v"} or "a" "b" stay as typed.
        if (rest.Length >= 2 && rest[0] == '"' && rest[rest.Length - 1] == '"' && rest.IndexOf('"', 1) == rest.Length - 1)
        {
            rest = rest.Substring(1, rest.Length - 2);
        }
        return rest;
    }

    /// <summary>Splits on blanks; "double quotes" keep blanks inside; # starts a comment.</summary>
    static List<string> Tokenize(string line)
    {
        List<string> res = new List<string>();
        // A null line gives no words.
        if (line == null)
        {
            return res;
        }
        // cur is null between words; a quote starts a word even if nothing follows it, so ""
        // yields one empty argument.
        StringBuilder cur = null;
        bool quoted = false;
        foreach (char c in line)
        {
            if (quoted)
            {
                // A closing quote ends only the quoted stretch, not the word: a"b c"d is the
                // single word ab cd.
                if (c == '"') quoted = false;
                else cur.Append(c);
            }
            else if (c == '"')
            {
                quoted = true;
                cur = cur ?? new StringBuilder();
            }
            else if (c == '#' && cur == null)
            {
                // # starts a comment only between words; inside a word such as a#b or inside
                // quotes it is kept.
                break;
            }
            else if (char.IsWhiteSpace(c))
            {
                if (cur != null)
                {
                    res.Add(cur.ToString());
                    cur = null;
                }
            }
            else
            {
                cur = cur ?? new StringBuilder();
                cur.Append(c);
            }
        }
        // An unclosed quote at the end still yields its text as the last word.
        if (cur != null)
        {
            res.Add(cur.ToString());
        }
        return res;
    }
}

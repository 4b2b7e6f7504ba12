// Stand-in for Crosstales.FB.FileBrowser (file dialog plug-in, not available here): the dialog's answer is the path the host set.
namespace Crosstales.FB
{
    public class FileBrowser
    {
        /// <summary>The path the next dialog answers; consumed by one dialog. Empty means the user cancels.</summary>
        public static string NextAnswer = "";

        static readonly FileBrowser instance = new FileBrowser();
        public static FileBrowser Instance { get { return instance; } }

        public string OpenSingleFile(string title, string directory, string defaultName, params string[] extensions)
        {
            return TakeAnswer();
        }

        public string OpenSingleFolder(string title, string directory)
        {
            return TakeAnswer();
        }

        static string TakeAnswer()
        {
            string answer = NextAnswer ?? "";
            NextAnswer = "";
            return answer;
        }
    }
}

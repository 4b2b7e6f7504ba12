// Stand-in for UnityEngine.SceneManagement.SceneManager and UnityEngine.AsyncOperation (Unity engine, not available here): scenes the host registered.
namespace UnityEngine
{
    /// <summary>A scene load: progress 0.9 after a frame; the frame after allowSceneActivation it replaces the scene.</summary>
    public class AsyncOperation
    {
        internal string sceneName;
        public float progress { get; internal set; }
        public bool isDone { get; internal set; }
        public bool allowSceneActivation { get; set; } = true;
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        public static AsyncOperation LoadSceneAsync(string sceneName) => EngineHost.QueueSceneLoad(sceneName);
    }
}

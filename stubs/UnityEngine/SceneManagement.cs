// Stand-in for the Unity engine's scene management (not available here; this is not the real
// engine): scenes are built from the layout files in Scenes/ (see Layout.cs).
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal Scene(string name) { this.name = name; }

        public string name { get; }

        // Every live root object, DontDestroyOnLoad ones too.
        public GameObject[] GetRootGameObjects() { return EngineHost.objects.Where(go => go.transform.parent == null).ToArray(); }
    }

    public class SceneManager
    {
        public static Scene GetActiveScene() { return new Scene(EngineHost.sceneName); }

        // Outside a frame the scene loads at once; inside one (or during a load), at the end of the frame.
        public static void LoadScene(string sceneName)
        {
            if (EngineHost.inFrame || EngineHost.loading) EngineHost.pendingScene = sceneName;
            else EngineHost.LoadScene(sceneName);
        }
    }
}

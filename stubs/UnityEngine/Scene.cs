// Plain stand-in for the Unity engine's scene manager: the active scene's name, set by
// PlayerLoop.LoadScene.
namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal Scene(string name)
        {
            this.name = name;
        }

        public string name { get; }
    }

    public static class SceneManager
    {
        internal static Scene activeScene = new Scene(string.Empty);

        public static Scene GetActiveScene()
        {
            return activeScene;
        }
    }
}

// Stand-in for the Unity engine's scene manager: one active scene that the host can unload.
using System;

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        private static readonly Scene Active = new Scene { name = "Level" };

        public static event Action<Scene> sceneUnloaded;

        public static Scene GetActiveScene() => Active;

        /// <summary>Destroys the scene's objects (all but those kept with HideFlags.DontSave), then raises sceneUnloaded.</summary>
        public static void UnloadScene(Scene scene)
        {
            foreach (var go in Object.FindObjectsOfType<GameObject>())
                if ((go.hideFlags & HideFlags.DontSave) != HideFlags.DontSave) Object.Destroy(go);
            sceneUnloaded?.Invoke(scene);
        }
    }
}

// Stand-in for UnityEngine.SceneManagement.SceneManager and Scene: one always-loaded scene.
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        // Objects without a parent, in creation order.
        public GameObject[] GetRootGameObjects()
        {
            List<GameObject> roots = new List<GameObject>();
            foreach (GameObject go in EngineLoop.Objects()) if (go.transform.parent == null && EngineLoop.InScene(go)) roots.Add(go);
            return roots.ToArray();
        }
    }

    public static class SceneManager
    {
        public static Scene GetActiveScene() => new Scene();
    }
}

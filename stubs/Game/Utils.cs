// Stand-in for the game's Utils: small helpers (prefab name of an instance, main camera, screen point).
using UnityEngine;

public static class Utils
{
    // The prefab an instance was made from: its name without the "(Clone)" part.
    public static string GetPrefabName(string name)
    {
        int cut = name.IndexOf('(');
        return (cut >= 0 ? name.Substring(0, cut) : name).Trim();
    }

    public static string GetPrefabName(GameObject gameObject)
    {
        return GetPrefabName(gameObject.name);
    }

    public static Camera GetMainCamera()
    {
        return Camera.main;
    }

    public static Vector3 WorldToScreenPointScaled(Camera camera, Vector3 point)
    {
        return camera.WorldToScreenPoint(point);
    }
}

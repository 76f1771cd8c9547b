// Stands in for the game's ZCursor: the mouse cursor's lock state and visibility.
using UnityEngine;

public static class ZCursor
{
    public static CursorLockMode LockState = CursorLockMode.None;
    public static bool Visible = true;

    public static void Show()
    {
        Visible = true;
    }
}

// Stands in for the game's ZInput: named buttons mapped to keys, keys and mouse, answered from UnityEngine.Input and plain fields.
using System.Collections.Generic;
using UnityEngine;

public class ZInput
{
    // The key behind each button name the game defines.
    public static Dictionary<string, KeyCode> m_buttons = new Dictionary<string, KeyCode>
    {
        { "Use", KeyCode.E },
        { "AltPlace", KeyCode.LeftShift },
        { "Forward", KeyCode.W },
        { "Backward", KeyCode.S },
        { "Left", KeyCode.A },
        { "Right", KeyCode.D },
        { "Jump", KeyCode.Space },
        { "Crouch", KeyCode.LeftControl },
        { "Run", KeyCode.LeftShift },
        { "Attack", KeyCode.Mouse0 },
        { "SecondaryAttack", KeyCode.Mouse2 },
        { "Block", KeyCode.Mouse1 },
        { "Hide", KeyCode.R },
        { "Inventory", KeyCode.Tab },
        { "Map", KeyCode.M },
        { "AutoPickup", KeyCode.V },
        { "Remove", KeyCode.Mouse2 },
        { "BuildMenu", KeyCode.Mouse1 },
        { "Hotbar1", KeyCode.Alpha1 },
        { "Hotbar2", KeyCode.Alpha2 },
        { "Hotbar3", KeyCode.Alpha3 },
        { "Hotbar4", KeyCode.Alpha4 },
        { "Hotbar5", KeyCode.Alpha5 },
        { "Hotbar6", KeyCode.Alpha6 },
        { "Hotbar7", KeyCode.Alpha7 },
        { "Hotbar8", KeyCode.Alpha8 },
    };

    // Mouse and gamepad state for the current frame (stand-in: set by the host or a test; the engine has no mouse).
    public static Vector3 pointerPosition { get { return Input.mousePosition; } set { Input.mousePosition = value; } }
    public static Vector2 m_mouseDelta;
    public static float m_mouseScrollWheel;
    public static bool m_mouseActive = true;
    public static bool m_gamepadActive;
    public static Vector2 m_joyLeftStick;
    public static Vector2 m_joyRightStick;
    public static float m_joyLTrigger;
    public static float m_joyRTrigger;

    private static KeyCode KeyOf(string name)
    {
        KeyCode key;
        return name != null && m_buttons.TryGetValue(name, out key) ? key : KeyCode.None;
    }

    public static bool GetButton(string name)
    {
        // Only the mapped keyboard or mouse key counts here; in the game, a button can also be
        // pressed on a gamepad.
        KeyCode key = KeyOf(name);
        return key != KeyCode.None && Input.GetKey(key);
    }

    public static bool GetButtonDown(string name)
    {
        KeyCode key = KeyOf(name);
        return key != KeyCode.None && Input.GetKeyDown(key);
    }

    public static bool GetKey(KeyCode key, bool logWarning = true)
    {
        return Input.GetKey(key);
    }

    public static bool GetKeyDown(KeyCode key, bool logWarning = true)
    {
        return Input.GetKeyDown(key);
    }

    public static bool GetMouseButtonDown(int button)
    {
        return Input.GetKeyDown(KeyCode.Mouse0 + button);
    }

    public static float GetMouseScrollWheel() { return m_mouseScrollWheel; }
    public static Vector2 GetMouseDelta() { return m_mouseDelta; }
    public static bool IsMouseActive() { return m_mouseActive; }
    public static bool IsGamepadActive() { return m_gamepadActive; }
    public static Vector2 GetJoyLeftStick() { return m_joyLeftStick; }
    public static Vector2 GetJoyRightStick() { return m_joyRightStick; }
    public static float GetJoyLTrigger() { return m_joyLTrigger; }
    public static float GetJoyRTrigger() { return m_joyRTrigger; }
}

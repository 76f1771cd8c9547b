// Stand-in for UnityEngine.Input and KeyCode: keys pressed through Input.PressKey are held for one frame of EngineLoop.Step.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum IMECompositionMode
    {
        Auto = 0,
        On = 1,
        Off = 2
    }

    public static class Input
    {
        private static HashSet<KeyCode> s_Pending = new HashSet<KeyCode>();
        private static HashSet<KeyCode> s_Down = new HashSet<KeyCode>();
        private static HashSet<KeyCode> s_Last = new HashSet<KeyCode>();

        public static IMECompositionMode imeCompositionMode { get; set; }

        // The mouse pointer's screen position (pixels from the bottom left), as the host or a test puts it.
        public static Vector3 mousePosition;

        // Stand-in only: the key is held (GetKey) during the next EngineLoop.Step. A key held in a frame and not in the
        // one before goes down (GetKeyDown) in it; one held in the frame before and not in this one comes up (GetKeyUp).
        public static void PressKey(KeyCode key) => s_Pending.Add(key);

        public static bool GetKeyDown(KeyCode key) => s_Down.Contains(key) && !s_Last.Contains(key);
        public static bool GetKey(KeyCode key) => s_Down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => s_Last.Contains(key) && !s_Down.Contains(key);

        // Called by EngineLoop at the start of each frame.
        internal static void NextFrame()
        {
            s_Last = s_Down;
            s_Down = s_Pending;
            s_Pending = new HashSet<KeyCode>();
        }

        internal static void Reset()
        {
            s_Pending.Clear();
            s_Down.Clear();
            s_Last.Clear();
            imeCompositionMode = IMECompositionMode.Auto;
        }
    }

    public enum KeyCode
    {
        None = 0,
        Backspace = 8,
        Tab = 9,
        Clear = 12,
        Return = 13,
        Pause = 19,
        Escape = 27,
        Space = 32,
        Quote = 39,
        Comma = 44,
        Minus = 45,
        Period = 46,
        Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Semicolon = 59,
        Equals = 61,
        LeftBracket = 91,
        Backslash = 92,
        RightBracket = 93,
        BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod = 266,
        KeypadDivide = 267,
        KeypadMultiply = 268,
        KeypadMinus = 269,
        KeypadPlus = 270,
        KeypadEnter = 271,
        KeypadEquals = 272,
        UpArrow = 273,
        DownArrow = 274,
        RightArrow = 275,
        LeftArrow = 276,
        Insert = 277,
        Home = 278,
        End = 279,
        PageUp = 280,
        PageDown = 281,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Numlock = 300,
        CapsLock = 301,
        ScrollLock = 302,
        RightShift = 303,
        LeftShift = 304,
        RightControl = 305,
        LeftControl = 306,
        RightAlt = 307,
        LeftAlt = 308,
        RightCommand = 309,
        LeftCommand = 310,
        LeftWindows = 311,
        RightWindows = 312,
        AltGr = 313,
        Print = 316,
        Menu = 319,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6
    }
}

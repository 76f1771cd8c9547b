// Stand-in for the game's executable: starts a world with the plug-in loaded, then runs standard input as console
// commands ("key NAME" presses a key for one frame, "key A+B FRAMES" keys together for longer, "pointer X Y" moves the
// mouse pointer, "look DX DY" moves the mouse to turn, "wheel N" turns its wheel, "wait SECONDS" lets game time pass;
// "drag X1 Y1 X2 Y2" holds Mouse0 while the pointer moves; "press TEXT", "type FIELD TEXT" and "screen" stand for the mouse
// and the eyes on the panels) and steps frames.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string root = args.Length > 0 ? args[0] : Path.Combine(Directory.GetCurrentDirectory(), "host-data");
            string dll = Path.Combine(AppContext.BaseDirectory, "UltimateQOL.dll");
            HostSession.Start(root, dll);
            System.Console.WriteLine("World started. Type a console command, 'key NAME', 'look DX DY', 'wheel N', 'drag X1 Y1 X2 Y2', 'wait SECONDS', 'press TEXT', 'type FIELD TEXT', 'screen', or 'quit'.");
            string line;
            while ((line = System.Console.ReadLine()) != null)
            {
                line = line.Trim();
                if (line == "quit" || Application.isQuitting) break;
                if (line.StartsWith("key ", StringComparison.Ordinal))
                {
                    // "key A+B [FRAMES]": the keys pressed together, held for that many frames (50 a second).
                    string[] parts = line.Substring(4).Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    List<KeyCode> keys = new List<KeyCode>();
                    foreach (string name in parts.Length > 0 ? parts[0].Split('+') : new string[0])
                    {
                        KeyCode key;
                        if (Enum.TryParse(name, true, out key)) keys.Add(key);
                        else System.Console.WriteLine("Unknown key " + name);
                    }
                    int frames = 1;
                    if (parts.Length > 1 && !int.TryParse(parts[1], out frames)) System.Console.WriteLine("Usage: key NAME[+NAME] [FRAMES]");
                    for (int i = 0; i < frames; i++)
                    {
                        foreach (KeyCode key in keys) Input.PressKey(key);
                        // A keyboard key pressed alone reaches the panels' OnGUI as a KeyDown event (a key being captured,
                        // Enter in a field); a mouse key clicks them at the pointer by itself.
                        if (i == 0 && keys.Count == 1 && (keys[0] < KeyCode.Mouse0 || keys[0] > KeyCode.Mouse2))
                            GuiLog.Queue(new Event { type = EventType.KeyDown, keyCode = keys[0] });
                        if (i < frames - 1) HostSession.Frames(1);
                    }
                }
                else if (line.StartsWith("wait ", StringComparison.Ordinal))
                {
                    // Game time passes: that many seconds of frames.
                    float seconds;
                    if (float.TryParse(line.Substring(5).Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out seconds))
                        HostSession.Frames(Mathf.CeilToInt(seconds / Time.deltaTime));
                    else System.Console.WriteLine("Usage: wait SECONDS");
                }
                else if (line.StartsWith("look ", StringComparison.Ordinal))
                {
                    float x, y;
                    if (TwoNumbers(line.Substring(5), out x, out y)) HostSession.Look(x, y);
                    else System.Console.WriteLine("Usage: look DX DY");
                }
                else if (line.StartsWith("wheel ", StringComparison.Ordinal))
                {
                    float notches;
                    if (float.TryParse(line.Substring(6).Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out notches)) HostSession.Wheel(notches);
                    else System.Console.WriteLine("Usage: wheel NOTCHES");
                }
                else if (line.StartsWith("drag ", StringComparison.Ordinal))
                {
                    string[] at = line.Substring(5).Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    float x1, y1, x2, y2;
                    if (at.Length == 4 && TwoNumbers(at[0] + " " + at[1], out x1, out y1) && TwoNumbers(at[2] + " " + at[3], out x2, out y2))
                        HostSession.Drag(new Vector2(x1, y1), new Vector2(x2, y2));
                    else System.Console.WriteLine("Usage: drag X1 Y1 X2 Y2");
                }
                else if (line.StartsWith("press ", StringComparison.Ordinal))
                {
                    HostSession.Press(line.Substring(6).Trim());
                }
                else if (line.StartsWith("type ", StringComparison.Ordinal))
                {
                    string[] field = line.Substring(5).Trim().Split(' ', 2);
                    GuiLog.Type(field[0], field.Length > 1 ? field[1] : "");
                }
                else if (line == "screen")
                {
                    // Each control with its centre as a pointer position, for "pointer X Y" and a mouse key.
                    for (int i = 0; i < GuiLog.Controls.Count; i++)
                    {
                        Vector2 at = GuiLog.RectOf(i).center;
                        // A text field with its name, for "type FIELD TEXT".
                        string named = GuiLog.NameOf(i) != null ? " " + GuiLog.NameOf(i) : "";
                        System.Console.WriteLine("[" + GuiLog.Controls[i].Kind + named + "] " + GuiLog.Controls[i].Text + " @" + Mathf.RoundToInt(at.x) + "," + Mathf.RoundToInt(Screen.height - at.y));
                    }
                    // The hover text under the crosshair, as the HUD shows it.
                    GameObject hovered = Player.m_localPlayer != null ? Player.m_localPlayer.GetHoverObject() : null;
                    Hoverable hover = hovered != null ? hovered.GetComponentInParent<Hoverable>() : null;
                    if (hover != null) System.Console.WriteLine("[Hover] " + Localization.instance.Localize(hover.GetHoverText()));
                    // The open build menu's piece description.
                    if (Hud.IsPieceSelectionVisible() && Hud.instance.m_pieceDescription != null)
                        System.Console.WriteLine("[Piece] " + Hud.instance.m_pieceDescription.text.Replace("\n", " / "));
                    // The HUD's status list: the name on each row.
                    if (Hud.instance != null)
                        foreach (RectTransform row in Hud.instance.m_statusEffects)
                        {
                            Transform name = row != null ? row.Find("Name") : null;
                            if (name != null) System.Console.WriteLine("[Status] " + name.GetComponent<TMPro.TMP_Text>().text);
                        }
                    continue;
                }
                else if (line.StartsWith("pointer ", StringComparison.Ordinal))
                {
                    // The mouse pointer's screen position (pixels from the bottom left), for the menus' buttons.
                    float x, y;
                    if (TwoNumbers(line.Substring(8), out x, out y))
                        ZInput.pointerPosition = new Vector3(x, y, 0f);
                    else System.Console.WriteLine("Usage: pointer X Y");
                }
                else if (line.Length > 0)
                {
                    HostSession.Command(line);
                }
                HostSession.Frames(2);
            }
            // Closing the game: a quit that is held back goes on once the frames have let it finish.
            if (!Application.isQuitting) Application.Quit();
            for (int i = 0; i < 5000 && !Application.isQuitting; i++) HostSession.Frames(1);
            return 0;
        }

        // "X Y": two numbers, written with a point.
        private static bool TwoNumbers(string text, out float x, out float y)
        {
            string[] xy = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            y = 0f;
            return float.TryParse(xy.Length == 2 ? xy[0] : "", System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out x)
                && float.TryParse(xy[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out y);
        }
    }
}

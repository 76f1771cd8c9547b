// Stand-in for the game's executable: starts a world with the plug-in loaded, then runs standard input as console
// commands ("key NAME" presses a key for one frame, "pointer X Y" moves the mouse pointer; "press TEXT", "type FIELD
// TEXT" and "screen" stand for the mouse and the eyes on the panels) and steps frames.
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
            System.Console.WriteLine("World started. Type a console command, 'key NAME', 'press TEXT', 'type FIELD TEXT', 'screen', or 'quit'.");
            string line;
            while ((line = System.Console.ReadLine()) != null)
            {
                line = line.Trim();
                if (line == "quit" || Application.isQuitting) break;
                if (line.StartsWith("key ", StringComparison.Ordinal))
                {
                    // "key LeftControl+N" holds several keys in the same frame.
                    List<KeyCode> keys = new List<KeyCode>();
                    foreach (string name in line.Substring(4).Trim().Split('+'))
                    {
                        KeyCode key;
                        if (Enum.TryParse(name, true, out key)) { Input.PressKey(key); keys.Add(key); }
                        else System.Console.WriteLine("Unknown key " + name);
                    }
                    // A mouse button is also a click on the panels at the pointer (GUI points run from the top left).
                    int button = keys.FindIndex(k => k >= KeyCode.Mouse0 && k <= KeyCode.Mouse2);
                    if (button >= 0)
                        GuiLog.Queue(new Event
                        {
                            type = EventType.MouseDown, button = keys[button] - KeyCode.Mouse0,
                            mousePosition = new Vector2(ZInput.pointerPosition.x, Screen.height - ZInput.pointerPosition.y),
                            shift = keys.Contains(KeyCode.LeftShift), control = keys.Contains(KeyCode.LeftControl)
                        });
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
                        System.Console.WriteLine("[" + GuiLog.Controls[i].Kind + "] " + GuiLog.Controls[i].Text + " @" + Mathf.RoundToInt(at.x) + "," + Mathf.RoundToInt(Screen.height - at.y));
                    }
                    // The hover text under the crosshair, as the HUD shows it.
                    GameObject hovered = Player.m_localPlayer != null ? Player.m_localPlayer.GetHoverObject() : null;
                    Hoverable hover = hovered != null ? hovered.GetComponentInParent<Hoverable>() : null;
                    if (hover != null) System.Console.WriteLine("[Hover] " + Localization.instance.Localize(hover.GetHoverText()));
                    continue;
                }
                else if (line.StartsWith("pointer ", StringComparison.Ordinal))
                {
                    // The mouse pointer's screen position (pixels from the bottom left), for the menus' buttons.
                    string[] xy = line.Substring(8).Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    float x, y;
                    if (xy.Length == 2 && float.TryParse(xy[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out x)
                        && float.TryParse(xy[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out y))
                        ZInput.pointerPosition = new Vector3(x, y, 0f);
                    else System.Console.WriteLine("Usage: pointer X Y");
                }
                else if (line.Length > 0)
                {
                    HostSession.Command(line);
                }
                HostSession.Frames(2);
            }
            return 0;
        }
    }
}

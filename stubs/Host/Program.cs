// Stand-in for the game's executable: starts a world with the plug-in loaded, then runs standard input as console
// commands ("key NAME" presses a key for one frame, "pointer X Y" moves the mouse pointer; "press TEXT", "type FIELD
// TEXT" and "screen" stand for the mouse and the eyes on the panels) and steps frames.
using System;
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
                    // Several names are pressed together in one frame (a modifier and its key: "key LeftAlt L").
                    foreach (string name in line.Substring(4).Split(' ', StringSplitOptions.RemoveEmptyEntries))
                    {
                        KeyCode key;
                        if (Enum.TryParse(name, true, out key)) Input.PressKey(key);
                        else System.Console.WriteLine("Unknown key " + name);
                    }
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
                    foreach (var control in GuiLog.Controls) System.Console.WriteLine("[" + control.Kind + "] " + control.Text);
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

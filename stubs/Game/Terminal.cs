// Stand-in for the game's Terminal: the console/chat base that holds the registered console commands and runs typed lines.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public class ConsoleEventArgs
    {
        public string[] Args;
        public Terminal Context;

        public ConsoleEventArgs(string line, Terminal context)
        {
            Context = context;
            Args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public int Length { get { return Args.Length; } }

        public string this[int i] { get { return Args[i]; } }
    }

    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        public bool IsCheat;
        public bool OnlyServer;
        public bool IsSecret;
        public bool RemoteCommand;
        public readonly ConsoleEvent action;

        // Building a command registers it under its name, replacing an older one of that name.
        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false,
            bool isNetwork = false, bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false,
            bool isDevOnly = false, object optionsFetcher = null, bool alwaysRefreshTabOptions = false,
            bool remoteCommand = false, bool onlyAdmin = false)
        {
            // The stub keeps only the name, description, action and the cheat, server-only, secret
            // and remote flags; the network, dev-build, tab-option and admin arguments are ignored
            // here, while the game's command keeps them.
            Command = command.ToLowerInvariant();
            Description = description;
            this.action = action;
            IsCheat = isCheat;
            OnlyServer = onlyServer;
            IsSecret = isSecret;
            RemoteCommand = remoteCommand;
            commands[Command] = this;
        }

        /// <summary>
        /// Here skipAllowedCheck is ignored and only the cheat and server-only rules are checked;
        /// the game's check also covers its other command settings, such as admin-only and
        /// dev-build commands.
        /// </summary>
        public bool IsValid(Terminal context, bool skipAllowedCheck = false)
        {
            if (IsCheat && !context.IsCheatsEnabled()) return false;
            if (OnlyServer && (ZNet.instance == null || !ZNet.instance.IsServer())) return false;
            return true;
        }

        public bool ShowCommand(Terminal context)
        {
            return !IsSecret && IsValid(context);
        }

        public void RunAction(ConsoleEventArgs args)
        {
            action(args);
        }
    }

    public static Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    public static bool m_cheat;
    public static bool m_terminalInitialized;

    public List<string> m_chatBuffer = new List<string>();
    public List<string> m_commandList = new List<string>();

    public virtual void Awake()
    {
        InitTerminal();
    }

    // Registers the game's own commands once; the plug-in adds its commands after this.
    public static void InitTerminal()
    {
        // Only five commands are registered in this stub; the game registers many more.
        if (m_terminalInitialized) return;
        m_terminalInitialized = true;
        new ConsoleCommand("spawn", "[prefab] [count] Spawns something near you", Spawn);
        new ConsoleCommand("devcommands", "Switches the cheat commands on and off (admins only)", DevCommands);
        new ConsoleCommand("setkey", "[name] Sets a world key", a => SetKey(a, true), true);
        new ConsoleCommand("removekey", "[name] Removes a world key", a => SetKey(a, false), true);
        new ConsoleCommand("raiseskill", "[skill] [amount] Raises a skill of yours", RaiseSkill, true);
    }

    public static void DevCommands(ConsoleEventArgs args)
    {
        if (ZNet.instance == null || !ZNet.instance.LocalPlayerIsAdminOrHost())
        {
            args.Context.AddString("Only admins can switch on the dev commands");
            return;
        }
        m_cheat = !m_cheat;
        args.Context.AddString("Dev commands: " + m_cheat);
    }

    public static void SetKey(ConsoleEventArgs args, bool on)
    {
        if (args.Length < 2 || ZoneSystem.instance == null) return;
        if (on) ZoneSystem.instance.SetGlobalKey(args[1]);
        else ZoneSystem.instance.RemoveGlobalKey(args[1]);
        args.Context.AddString((on ? "Setting global key " : "Removing global key ") + args[1]);
    }

    // The skill's level goes up by the amount (down if it is negative), within 0 to 100.
    public static void RaiseSkill(ConsoleEventArgs args)
    {
        Skills.SkillType type;
        float amount;
        if (args.Length < 3 || Player.m_localPlayer == null || !Enum.TryParse(args[1], true, out type)
            || !float.TryParse(args[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out amount))
        {
            args.Context.AddString("Usage: raiseskill [skill] [amount]");
            return;
        }
        Skills.Skill skill = Player.m_localPlayer.GetSkills().GetSkill(type);
        skill.m_level = Mathf.Clamp(skill.m_level + amount, 0f, 100f);
        args.Context.AddString("Skill increased " + type + ": " + (int)skill.m_level);
    }

    public static void Spawn(ConsoleEventArgs args)
    {
        if (args.Length < 2) return;
        Player player = Player.m_localPlayer;
        GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(args[1]) : null;
        if (prefab == null && ObjectDB.instance != null) prefab = ObjectDB.instance.GetItemPrefab(args[1]);
        if (prefab == null)
        {
            args.Context.AddString("Missing object " + args[1]);
            return;
        }
        int count = args.Length > 2 ? int.Parse(args[2]) : 1;
        Vector3 at = player != null ? player.transform.position + player.transform.forward * 2f + Vector3.up : Vector3.zero;
        // What is spawned falls onto the ground or what stands under it (nothing falls by itself here); with nothing
        // under it, it stands where the player does.
        RaycastHit ground;
        if (Physics.Raycast(at, Vector3.down, out ground, 1000f, LayerMask.GetMask("Default", "static_solid", "terrain", "piece", "vehicle"), QueryTriggerInteraction.Ignore)) at = ground.point;
        else if (player != null) at.y = player.transform.position.y;
        for (int i = 0; i < count; i++)
        {
            UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity);
        }
        args.Context.AddString("Spawning object " + args[1]);
    }

    public bool IsCheatsEnabled()
    {
        return m_cheat && ZNet.instance != null && ZNet.instance.LocalPlayerIsAdminOrHost();
    }

    public void updateCommandList()
    {
        m_commandList.Clear();
        foreach (ConsoleCommand c in commands.Values)
        {
            if (c.ShowCommand(this)) m_commandList.Add(c.Command);
        }
    }

    // Runs a typed line: the first word names the command, the rest are its arguments.
    public void TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        ConsoleEventArgs args = new ConsoleEventArgs(text, this);
        if (args.Length == 0) return;
        ConsoleCommand command;
        if (commands.TryGetValue(args[0].ToLowerInvariant(), out command) && command.IsValid(this, skipAllowedCheck))
        {
            command.RunAction(args);
        }
        else if (!silentFail)
        {
            AddString("Unknown command " + args[0]);
        }
    }

    public virtual void AddString(string text)
    {
        // Besides the buffer, this stub prints each line to standard output, which the game's
        // console does not do.
        m_chatBuffer.Add(text);
        System.Console.WriteLine(text);
    }
}

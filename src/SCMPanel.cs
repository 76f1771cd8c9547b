/*
 * Registers a panel command with an assembly named Ultimate_SCM through reflection. If that
 * assembly or its API is not available yet, the panel is queued and an AssemblyLoad handler
 * retries the queue when an assembly of that name loads, unhooking once the queue is empty. One
 * lock guards both the queue and the hook flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

internal static class SCMPanel
{
    /// <summary>
    /// Blank commands throw; the command is trimmed, and a queued duplicate (same command in any
    /// case, same admin flag) is added only once.
    /// </summary>
    public static void Register(string Command, bool AdminOnly = false)
    {
        if (string.IsNullOrWhiteSpace(Command))
            throw new ArgumentException("Panel command cannot be empty.", nameof(Command));

        var panel = new PendingPanel { Command = Command.Trim(), AdminOnly = AdminOnly };
        if (TryRegister(panel))
            return;

        lock (Gate)
        {
            if (!Pending.Any(p => string.Equals(p.Command, panel.Command, StringComparison.OrdinalIgnoreCase) && p.AdminOnly == panel.AdminOnly))
                Pending.Add(panel);

            if (!_assemblyHooked)
            {
                _assemblyHooked = true;
                AppDomain.CurrentDomain.AssemblyLoad += OnAssemblyLoad;
            }
        }
    }

    private static bool _assemblyHooked;

    private static void OnAssemblyLoad(object sender, AssemblyLoadEventArgs args)
    {
        try
        {
            if (args?.LoadedAssembly == null || !string.Equals(args.LoadedAssembly.GetName().Name, "Ultimate_SCM", StringComparison.OrdinalIgnoreCase))
                return;

            FlushPending();
        }
        catch { }
    }

    /// <summary>
    /// The queue is copied under the lock and registration runs outside it; only panels that
    /// register are removed.
    /// </summary>
    private static void FlushPending()
    {
        PendingPanel[] snapshot;
        lock (Gate) snapshot = Pending.ToArray();

        foreach (var panel in snapshot)
        {
            if (!TryRegister(panel))
                continue;

            lock (Gate) Pending.Remove(panel);
        }

        lock (Gate)
        {
            if (Pending.Count == 0 && _assemblyHooked)
            {
                AppDomain.CurrentDomain.AssemblyLoad -= OnAssemblyLoad;
                _assemblyHooked = false;
            }
        }
    }

    /// <summary>
    /// Any failure, from a missing type or method to an exception in the call, returns false so the
    /// panel stays queued; this assembly is passed along as the owner.
    /// </summary>
    private static bool TryRegister(PendingPanel panel)
    {
        try
        {
            var assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => string.Equals(a.GetName().Name, "Ultimate_SCM", StringComparison.OrdinalIgnoreCase));
            if (assembly == null)
                return false;

            var type = assembly.GetType("UltimateSCM.PanelAPI", false, false);
            if (type == null)
                return false;

            var method = type.GetMethod("RegisterPanelForAssembly", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(string), typeof(bool), typeof(Assembly) }, null);
            if (method == null)
                return false;

            method.Invoke(null, new object[] { panel.Command, panel.AdminOnly, typeof(SCMPanel).Assembly });
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static readonly object Gate = new object();
    private static readonly List<PendingPanel> Pending = new List<PendingPanel>();

    private sealed class PendingPanel
    {
        public string Command;
        public bool AdminOnly;
    }
}

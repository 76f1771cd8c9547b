namespace UltimateQOL
{
    /// <summary>
    /// The hidden console command "normelix". The code does not tell what it does, so in this build
    /// it only answers that it does nothing.
    /// </summary>
    internal static class Normelix
    {
        internal static void Run(Terminal.ConsoleEventArgs args)
        {
            if (args == null || args.Context == null) return;
            args.Context.AddString("normelix: this command does nothing in this build.");
        }
    }
}

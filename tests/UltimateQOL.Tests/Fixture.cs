using System.IO;
using Host;
using Xunit;

// The plug-in, its settings and Harmony's patches are process-wide, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UltimateQOL.Tests
{
    // Loads the plug-in once per test run the way stubs/Host does, into a world of its own.
    internal static class Loaded
    {
        internal static string Root = Path.Combine(Path.GetTempPath(), "uqol-tests-" + System.Environment.ProcessId);

        internal static void Ensure()
        {
            HostSession.Start(Root, typeof(UltimateQOL.Plugin).Assembly.Location);
        }
    }
}

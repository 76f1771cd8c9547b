// Stand-in for UnityEngine.Screen and Resolution: a fixed-size screen, settable by tests.
namespace UnityEngine
{
    public struct RefreshRate
    {
        public uint numerator;
        public uint denominator;

        public double value => denominator != 0 ? (double)numerator / denominator : 0.0;
    }

    public struct Resolution
    {
        public RefreshRate refreshRateRatio { get; set; }
        public int width { get; set; }
        public int height { get; set; }
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;

        /// <summary>
        /// The refresh rate is fixed at 60 Hz here, whereas Unity reports the display's actual
        /// rate.
        /// </summary>
        public static Resolution currentResolution => new Resolution { width = width, height = height, refreshRateRatio = new RefreshRate { numerator = 60, denominator = 1 } };
    }
}

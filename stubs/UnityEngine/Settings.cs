// Stand-in for UnityEngine.SystemInfo, QualitySettings, RenderSettings and FogMode: machine and render settings as plain data.
using System;

namespace UnityEngine
{
    public enum FogMode
    {
        Linear = 1,
        Exponential = 2,
        ExponentialSquared = 3
    }

    public static class SystemInfo
    {
        // A device is reported, so the code takes its rendering branches; nothing is drawn here.
        public static Rendering.GraphicsDeviceType graphicsDeviceType => Rendering.GraphicsDeviceType.Vulkan;
        public static string graphicsDeviceName => "Stand-in Device";
        /// <summary>
        /// Always 0 here; Unity reports the graphics device's video memory in megabytes.
        /// </summary>
        public static int graphicsMemorySize => 0;
        public static string operatingSystem => Environment.OSVersion.ToString();
        /// <summary>
        /// Bitness only here; Unity gives the processor's name.
        /// </summary>
        public static string processorType => Environment.Is64BitProcess ? "x64" : "x86";
        public static int processorCount => Environment.ProcessorCount;
        /// <summary>
        /// GC-available memory here, not the installed RAM that Unity reports.
        /// </summary>
        public static int systemMemorySize => (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024));
    }

    public static class QualitySettings
    {
        public static float shadowDistance { get; set; } = 150f;
        public static int shadowCascades { get; set; } = 4;
        public static float lodBias { get; set; } = 2f;
        public static int globalTextureMipmapLimit { get; set; }
    }

    public static class RenderSettings
    {
        public static bool fog { get; set; } = true;
        public static FogMode fogMode { get; set; } = FogMode.Exponential;
        public static Color fogColor { get; set; } = Color.gray;
        public static float fogDensity { get; set; } = 0.01f;
        public static float fogStartDistance { get; set; }
        public static float fogEndDistance { get; set; } = 300f;
        public static Color ambientLight { get; set; } = Color.gray;
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType
    {
        Null = 4,
        Vulkan = 21
    }
}

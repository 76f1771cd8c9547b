// Stand-in for UnityEngine.Experimental.Rendering.GraphicsFormat: pixel formats named by the plug-in.
namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat
    {
        None = 0,
        R8G8B8A8_SRGB = 8
    }
}

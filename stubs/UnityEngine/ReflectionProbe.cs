// Stand-in for UnityEngine.ReflectionProbe: a reflection capture point, plain data.
namespace UnityEngine
{
    public sealed class ReflectionProbe : Behaviour
    {
        public int resolution { get; set; } = 128;
    }
}

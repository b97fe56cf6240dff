// Stand-in for Unity: UnityEngine.Audio (the code imports it and uses nothing from it).
namespace UnityEngine.Audio
{
    public class AudioMixer : Object
    {
    }
}

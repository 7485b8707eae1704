/*
 * Stand-in for the game's Audio and FMOD's EventInstance: no sound, Play only logs the event.
 */
namespace FMOD.Studio
{
    public sealed class EventInstance
    {
    }
}

namespace Celeste
{
    public static class Audio
    {
        public static FMOD.Studio.EventInstance Play(string path)
        {
            Mod.Logger.Log(Mod.LogLevel.Verbose, "Audio", path);
            return null;
        }
    }
}

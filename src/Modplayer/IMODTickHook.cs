/*
 * Declares one parameterless callback, tick, which the wave provider fires periodically while it
 * mixes.
 */
namespace MODTest.Modplayer
{
    public interface IMODTickHook
    {
        void tick();
    }
    
}

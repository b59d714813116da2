/*
 * Tests whether a microphone is still attached: reading its State throws
 * NoMicrophoneConnectedException when it is not, which becomes false.
 */
using Microsoft.Xna.Framework.Audio;

namespace StrobeTuner
{
    public static class MicrophoneExtensions
    {
        public static bool IsConnected(this Microphone microphone)
        {
            try
            {
                _ = microphone.State;
                return true;
            }
            catch (NoMicrophoneConnectedException)
            {
                return false;
            }
        }
    }
}

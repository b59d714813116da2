/*
 * Stand-in for the phone's microphone, which hands out 16000 samples a second and nothing
 * else, and the tuner's analysis is sized for that rate. MonoGame's microphones capture at 44100 Hz
 * and keep that rate in a private field, which OpenAL capture, SampleRate and GetSampleSizeInBytes
 * all read, so each of Microphone.All is set to the phone's rate by reflection before the tuner
 * starts one.
 */
using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;

namespace StrobeTuner.Stubs
{
    public class PhoneMicrophone : GameComponent
    {
        public const int SampleRate = 16000;

        public PhoneMicrophone(Game game)
            : base(game)
        {
            FieldInfo sampleRate = typeof(Microphone).GetField("_sampleRate", BindingFlags.Instance | BindingFlags.NonPublic);
            foreach (Microphone microphone in Microphone.All)
            {
                sampleRate.SetValue(microphone, SampleRate);
            }
        }
    }
}

/*
 * Maps a value from 0 to 1 to a colour; XnaAudioDataRenderer colours its spectrogram and strobes
 * through one.
 */
using Microsoft.Xna.Framework;

namespace StrobeTuner
{
    abstract class ColorGradient
    {
        public abstract Color GetColor(double value);
    }
}

/*
 * Contract for mapping a measured frequency to the nearest note's frequency, name and octave.
 */
using Microsoft.Xna.Framework;

namespace StrobeTuner
{
    interface INoteCollection
    {
        double FindNearestNoteFrequency(double actualFreq, out AudioAnalyzer.NoteNames guessedName, out int guessedOctave, bool equalTemperament, AudioAnalyzer.NoteNames justRoot);
    }
}

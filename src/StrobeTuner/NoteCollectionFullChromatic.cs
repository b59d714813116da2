/*
 * The full chromatic note collection: every semitone is a note, so finding the nearest note hands
 * on to AudioAnalyzer.FindNearestNoteFrequency.
 */
namespace StrobeTuner
{
    class NoteCollectionFullChromatic:INoteCollection
    {
        public double FindNearestNoteFrequency(double actualFreq, out AudioAnalyzer.NoteNames guessedName, out int guessedOctave, bool equalTemperament, AudioAnalyzer.NoteNames justRoot)
        {
            return AudioAnalyzer.FindNearestNoteFrequency(actualFreq, out guessedName, out guessedOctave, equalTemperament, justRoot);
        }
    }
}

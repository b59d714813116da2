/*
 * Declares an empty class that implements INoteCollection and adds no members of its own.
 */
namespace StrobeTuner
{
    class NoteCollectionFullChromatic:INoteCollection
    {
    }
}

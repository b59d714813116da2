/*
 * Choices for the band above the strobe: nothing, a line chart, or a scrolling spectrogram.
 */
namespace StrobeTuner
{
    public enum SpectrogramDisplayMode
    {
        None,
        Chart,
        Roll
    }
}

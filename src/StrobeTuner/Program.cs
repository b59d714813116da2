/*
 * Starts the tuner: the game, with the desktop's stand-ins for the phone's microphone, touch screen
 * and Back key.
 */
namespace StrobeTuner
{
    static class Program
    {
        static void Main(string[] args)
        {
            using (StrobeTunerApp game = new StrobeTunerApp())
            {
                game.Components.Add(new Stubs.PhoneMicrophone(game));
                game.Components.Add(new Stubs.TouchScreen(game));
                game.Components.Add(new Stubs.BackKey(game));
                game.Run();
            }
        }
    }
}

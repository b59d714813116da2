/*
 * PerformanceUtility: a game that adds DebugManager finds it in Game.Services with its drawing
 * resources loaded.
 */
using Microsoft.Xna.Framework;
using PerformanceUtility.GameDebugTools;
using Xunit;

namespace StrobeTuner.Tests
{
    /// <summary>
    /// Sharing the "Tuner" collection keeps xUnit from running this test at the same time as the
    /// other tests in that collection.
    /// </summary>
    [Collection("Tuner")]
    public class DebugManagerTests
    {
        [Fact]
        public void GameFindsDebugManagerWithItsFontAndWhiteTexture()
        {
            ContentGame game = new ContentGame();
            game.Components.Add(new DebugManager(game, "SmallFont"));
            // Running one frame initializes the game and its components, which is where the
            // DebugManager's drawing resources get loaded.
            game.RunOneFrame();
            DebugManager debug = game.Services.GetService<DebugManager>();
            Assert.NotNull(debug.SpriteBatch);
            Assert.NotNull(debug.DebugFont);
            Color[] pixels = new Color[1];
            // The texture must hold exactly one pixel, so the one-element array receives all of
            // its data.
            Assert.Equal(1, debug.WhiteTexture.Width * debug.WhiteTexture.Height);
            debug.WhiteTexture.GetData(pixels);
            Assert.Equal(Color.White, pixels[0]);
        }
    }
}

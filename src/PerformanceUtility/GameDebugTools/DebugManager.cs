/*
 * Holds shared drawing resources for debug overlays: it registers itself as a game service so
 * other components can find it, and on content load it creates a SpriteBatch, loads the named font
 * and builds a one-pixel white texture for drawing solid rectangles.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace PerformanceUtility.GameDebugTools
{
    public class DebugManager : DrawableGameComponent
    {
        private string debugFont;

        public SpriteBatch SpriteBatch { get; private set; }
        public Texture2D WhiteTexture { get; private set; }
        public SpriteFont DebugFont { get; private set; }

        public DebugManager(Game game, string debugFont)
            : base(game)
        {
            // Make this component reachable through the game services
            Game.Services.AddService(typeof(DebugManager), this);
            // Only the asset name is kept here; the font itself is loaded in LoadContent, once the
            // graphics device exists.
            this.debugFont = debugFont;

            // Nothing to update or draw by itself
            Enabled = false;
            Visible = false;
        }

        protected override void LoadContent()
        {
            SpriteBatch = new SpriteBatch(GraphicsDevice);
            DebugFont = Game.Content.Load<SpriteFont>(debugFont);

            // A single white pixel used to draw solid rectangles
            WhiteTexture = new Texture2D(GraphicsDevice, 1, 1);
            Color[] whitePixels = new Color[] { Color.White };
            WhiteTexture.SetData<Color>(whitePixels);

            base.LoadContent();
        }
    }
}

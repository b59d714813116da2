/*
 * Stand-in for the phone's touch screen: feeds the left mouse button to MonoGame's TouchPanel as
 * one finger (press, move, release), so that its gesture recogniser makes the taps, drags and
 * flicks that the phone's touches would. DesktopGL feeds TouchPanel nothing by itself, and the
 * entry it uses for that, TouchPanel.AddEvent, is internal, so it is called by reflection.
 */
using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;

namespace StrobeTuner.Stubs
{
    public class TouchScreen : GameComponent
    {
        private static readonly MethodInfo s_addEvent = typeof(TouchPanel).GetMethod("AddEvent", BindingFlags.Static | BindingFlags.NonPublic, null,
            new[] { typeof(int), typeof(TouchLocationState), typeof(Vector2), typeof(bool) }, null);
        private bool m_pressed;

        public TouchScreen(Game game)
            : base(game)
        {
            TouchPanel.EnableMouseGestures = true;
        }

        public override void Update(GameTime gameTime)
        {
            MouseState mouse = Mouse.GetState();
            bool down = mouse.LeftButton == ButtonState.Pressed;
            if (down || m_pressed)
            {
                TouchLocationState state = !down ? TouchLocationState.Released : (m_pressed ? TouchLocationState.Moved : TouchLocationState.Pressed);
                Touch(state, new Vector2(mouse.X, mouse.Y));
            }
            m_pressed = down;
            base.Update(gameTime);
        }

        /// <summary>
        /// Hands one event of the finger to TouchPanel, as the phone's touch screen would.
        /// </summary>
        private static void Touch(TouchLocationState state, Vector2 position)
        {
            s_addEvent.Invoke(null, new object[] { 1, state, position, true });
        }
    }
}

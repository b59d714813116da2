/*
 * Stand-in for the phone's Back key: a press of Escape holds the Back button of an SDL virtual game
 * controller down for one frame, which MonoGame reads as GamePad Back, as the phone reports one
 * press of its Back key.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace StrobeTuner.Stubs
{
    public class BackKey : GameComponent
    {
        private const int SdlJoystickTypeGameController = 1;
        private const int SdlControllerButtonBack = 4;

        [DllImport("libSDL2-2.0.so.0")]
        private static extern int SDL_JoystickAttachVirtual(int type, int naxes, int nbuttons, int nhats);

        [DllImport("libSDL2-2.0.so.0")]
        private static extern IntPtr SDL_JoystickOpen(int deviceIndex);

        [DllImport("libSDL2-2.0.so.0")]
        private static extern int SDL_JoystickSetVirtualButton(IntPtr joystick, int button, byte value);

        [DllImport("libSDL2-2.0.so.0")]
        private static extern void SDL_JoystickUpdate();

        private IntPtr m_joystick;
        private bool m_escapeDown;

        public BackKey(Game game)
            : base(game)
        {
            m_joystick = SDL_JoystickOpen(SDL_JoystickAttachVirtual(SdlJoystickTypeGameController, 6, 15, 0));
        }

        public override void Update(GameTime gameTime)
        {
            bool escapeDown = Keyboard.GetState().IsKeyDown(Keys.Escape);
            Press(escapeDown && !m_escapeDown);
            m_escapeDown = escapeDown;
            base.Update(gameTime);
        }

        /// <summary>
        /// Holds the Back key down or lets it go, at once: a slow frame runs several updates
        /// before SDL next reads its controllers, and the press would be let go unseen.
        /// </summary>
        private void Press(bool down)
        {
            SDL_JoystickSetVirtualButton(m_joystick, SdlControllerButtonBack, (byte)(down ? 1 : 0));
            SDL_JoystickUpdate();
        }
    }
}

/*
 * WindowsPhoneXnaControls: the rules that the program's screen rests on, in a game that has loaded
 * the controls' content.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input.Touch;
using WindowsPhoneXnaControls;
using Xunit;

namespace StrobeTuner.Tests
{
    /// <summary>
    /// A game with a graphics device and the program's content, for controls and DebugManager. It
    /// is never disposed: SDL cannot make a GL context for a later game once one is deleted.
    /// </summary>
    class ContentGame : Game
    {
        public ContentGame()
        {
            // GraphicsDeviceManager registers itself with the game when constructed, so it need
            // not be kept.
            new GraphicsDeviceManager(this);
            Content.RootDirectory = "Content";
        }

        protected override void LoadContent()
        {
            // Runs once the game is initialized, which RunOneFrame does on first use; every
            // control draws through this one static batch.
            BaseControl.GlobalSpriteBatch = new SpriteBatch(GraphicsDevice);
            base.LoadContent();
        }

        protected override void Draw(GameTime gameTime)
        {
            // Wraps all the components' drawing in a single Begin and End of the shared batch.
            BaseControl.GlobalSpriteBatch.Begin();
            base.Draw(gameTime);
            BaseControl.GlobalSpriteBatch.End();
        }
    }

    [Collection("Tuner")]
    public class ControlsTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test has its own game, manager and
        /// click count.
        /// </summary>
        private ContentGame m_game = new ContentGame();
        private ControlManager m_manager;
        private int m_clicks;

        public ControlsTests()
        {
            m_manager = new ControlManager(m_game);
        }

        private static GameTime At(int milliseconds)
        {
            // Total time as given, with 33 ms elapsed, about one frame at 30 per second.
            return new GameTime(TimeSpan.FromMilliseconds(milliseconds), TimeSpan.FromMilliseconds(33));
        }

        private static GestureSample Tap(float x, float y)
        {
            return new GestureSample(GestureType.Tap, TimeSpan.Zero, new Vector2(x, y), Vector2.Zero, Vector2.Zero, Vector2.Zero);
        }

        private Button AddButton(Button button)
        {
            // Every button added here counts into m_clicks, so the count covers all of them.
            button.ButtonClicked += (control, p) => m_clicks++;
            m_manager.AddControl(button);
            return button;
        }

        private ComboButton AddCombo(Vector2 direction, bool horizontal)
        {
            MenuItem model = new MenuItem(m_game, "smallbutton_enabled", "smallbutton_disabled", "smallbutton_selected");
            model.TextFontName = "SmallFont";
            // The combo sits at (200, 600), 90 by 48, and holds items with values 1 and 2.
            ComboButton combo = new ComboButton(m_game, "smallbutton_enabled", "smallbutton_disabled", "smallbutton_selected", Color.White, "single_white_pixel", model, 200, 600, 90, 48, null, m_manager);
            combo.ComboMenu.MenuDirection = direction;
            combo.ComboMenu.IsHorizontal = horizontal;
            combo.AppendItem(1, "first");
            combo.AppendItem(2, "second item");
            m_manager.AddControl(combo);
            // Initializes the game on first use, loading content, then runs one update and draw so
            // the combo is ready for taps.
            m_game.RunOneFrame();
            return combo;
        }

        [Fact]
        public void TapClicksOnlyAVisibleEnabledSettledControlInsideItsBounds()
        {
            Button button = AddButton(new Button(m_game, "smallbutton_enabled", "smallbutton_disabled", "smallbutton_selected", 10, 10, 100, 50));
            // (50, 30) lies inside the button at (10, 10), 100 by 50; (150, 30) lies to its right.
            Assert.True(m_manager.HandleGesture(Tap(50, 30), At(0)));
            Assert.False(m_manager.HandleGesture(Tap(150, 30), At(0)));
            Assert.Equal(1, m_clicks);

            button.Enabled = false;
            // Neither a disabled nor a hidden button takes the tap.
            Assert.False(m_manager.HandleGesture(Tap(50, 30), At(0)));
            button.Enabled = true;
            button.Hide();
            Assert.False(m_manager.HandleGesture(Tap(50, 30), At(0)));
            // Showing from 150 pixels to the left over 200 ms from time 0, the button is still
            // moving at 100 ms and must not take the tap.
            button.Show(new Vector2(-150, 0), new Curve(), TimeSpan.Zero, TimeSpan.FromMilliseconds(200));
            Assert.False(m_manager.HandleGesture(Tap(50, 30), At(100)));
            Assert.Equal(1, m_clicks);
        }

        [Fact]
        public void ManagerStopsAtTheFirstControlThatTakesTheGesture()
        {
            AddButton(new Button(m_game, "smallbutton_enabled", "smallbutton_disabled", "smallbutton_selected", 10, 10, 100, 50));
            Button second = AddButton(new Button(m_game, "smallbutton_enabled", "smallbutton_disabled", "smallbutton_selected", 10, 10, 100, 50));
            bool secondClicked = false;
            second.ButtonClicked += (control, p) => secondClicked = true;
            // Both buttons cover the tap, yet one click is counted and it is not the second's, so
            // the first one added takes it and the manager stops there.
            Assert.True(m_manager.HandleGesture(Tap(50, 30), At(0)));
            Assert.Equal(1, m_clicks);
            Assert.False(secondClicked);
        }

        [Fact]
        public void ShowAndHideEndVisibleOrHiddenAfterTheirDuration()
        {
            Curve curve = new Curve();
            curve.Keys.Add(new CurveKey(0, 0));
            curve.Keys.Add(new CurveKey(1, 1));
            Button button = AddButton(new Button(m_game, "smallbutton_enabled", "smallbutton_disabled", "smallbutton_selected", 10, 10, 100, 50));
            button.Hide();
            // Showing lasts 200 ms from time 0: Showing at 100 ms, Visible at 250 ms.
            button.Show(new Vector2(0, 60), curve, TimeSpan.Zero, TimeSpan.FromMilliseconds(200));
            button.Update(At(100));
            Assert.Equal(BaseControl.TransitionStateTypes.Showing, button.TransitionState);
            button.Update(At(250));
            Assert.Equal(BaseControl.TransitionStateTypes.Visible, button.TransitionState);
            // Hiding starts at 300 ms and lasts 200 ms: still visible at 400 ms, Hidden and not
            // Visible at 550 ms.
            button.Hide(new Vector2(0, 60), curve, TimeSpan.FromMilliseconds(300), TimeSpan.FromMilliseconds(200));
            button.Update(At(400));
            Assert.True(button.Visible);
            button.Update(At(550));
            Assert.Equal(BaseControl.TransitionStateTypes.Hidden, button.TransitionState);
            Assert.False(button.Visible);
        }

        [Fact]
        public void ToggleFlipsOnEachTapAndTellsItsListeners()
        {
            ToggleButton toggle = new ToggleButton(m_game, "smallbutton_enabled", "smallbutton_disabled", "smallbutton_selected", 10, 10, 100, 50);
            int changes = 0;
            toggle.SelectionChanged += (control, p) => changes++;
            m_manager.AddControl(toggle);
            m_manager.HandleGesture(Tap(50, 30), At(0));
            // The second tap at 66 ms must flip the state back, and each flip raises
            // SelectionChanged once.
            toggle.Update(At(33));
            Assert.True(toggle.IsSelected);
            m_manager.HandleGesture(Tap(50, 30), At(66));
            Assert.False(toggle.IsSelected);
            Assert.Equal(2, changes);
        }

        private static void TapItem(ControlManager manager, ComboButton combo, int index)
        {
            Menu menu = combo.ComboMenu;
            MenuItem item = menu.MenuItems[index];
            // Item coordinates are relative to the menu and the menu's to the combo, so their sum
            // plus half the item's size is its centre on screen; 1000 ms is well after the menu
            // has shown.
            manager.HandleGesture(Tap(combo.X + menu.X + item.X + item.Width / 2, combo.Y + menu.Y + item.Y + item.Height / 2), At(1000));
        }

        [Fact]
        public void ComboOpensAndClosesItsMenuAndTellsOnlyAChangedChoice()
        {
            ComboButton combo = AddCombo(new Vector2(1, -1), false);
            int changes = 0;
            combo.SelectionChanged += (control, p) => changes++;
            // (245, 620) is inside the combo: a tap opens its menu, and after an update at 1000 ms
            // a second tap closes it.
            m_manager.HandleGesture(Tap(245, 620), At(0));
            Assert.True(combo.ComboMenu.Visible);
            combo.ComboMenu.Update(At(1000));
            m_manager.HandleGesture(Tap(245, 620), At(0));
            Assert.False(combo.ComboMenu.Visible);

            // Picks the item at index 1, value 2, twice: the first pick changes the selection, the
            // repeat raises no event.
            for (int i = 0; i < 2; i++)
            {
                m_manager.HandleGesture(Tap(245, 620), At(0));
                combo.ComboMenu.Update(At(1000));
                TapItem(m_manager, combo, 1);
                Assert.False(combo.ComboMenu.Visible);
            }
            Assert.Equal(2, combo.CurrentSelection);
            Assert.Equal(1, changes);
        }

        [Fact]
        public void MenuLaysItsItemsOutFromItsAnchorInItsDirection()
        {
            ComboButton combo = AddCombo(new Vector2(1, -1), false);
            Menu menu = combo.ComboMenu;
            menu.MenuAnchorPoint = new Vector2(-50, 0);
            menu.ShowMenu(TimeSpan.Zero);
            MenuItem first = menu.MenuItems[0], second = menu.MenuItems[1];
            // Direction (1, -1) on a vertical menu puts it at the anchor's x and wholly above it,
            // items stacked downwards one margin apart, all one width.
            Assert.Equal(-50, menu.X);
            Assert.Equal(-menu.Height, menu.Y);
            Assert.Equal(first.X, second.X);
            Assert.Equal(first.Y + first.Height + menu.MarginItem, second.Y);
            Assert.Equal(first.Width, second.Width);

            combo = AddCombo(new Vector2(-1, 1), true);
            menu = combo.ComboMenu;
            menu.ShowMenu(TimeSpan.Zero);
            first = menu.MenuItems[0];
            second = menu.MenuItems[1];
            // Direction (-1, 1) on a horizontal menu puts it wholly left of the combo's origin at
            // y 0, items side by side one margin apart and of one height, though the second label
            // is longer.
            Assert.Equal(-menu.Width, menu.X);
            Assert.Equal(0, menu.Y);
            Assert.Equal(first.Y, second.Y);
            Assert.Equal(first.X + first.Width + menu.MarginItem, second.X);
            Assert.Equal(first.Height, second.Height);
        }
    }
}

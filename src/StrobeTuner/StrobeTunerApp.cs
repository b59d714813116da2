/*
 * Runs a tuner on the XNA game loop: it captures microphone audio, analyzes it against a target
 * "wheel" frequency, and draws a strobe display with touch controls for picking the note, octave,
 * temperament and root key. The constructor builds every control hidden. OnFirstUpdate slides the
 * first controls in after half a second of game time, and UpdateButtonStates then keeps the rest
 * in step with auto-tune, temperament and open menus. OnActivated builds the capturer, analyzer
 * and renderer, then loads settings; OnDeactivated saves them and releases the audio objects. Each
 * Update pumps help and trial message boxes, handles input, and feeds captured samples through the
 * analyzer. In auto-tune mode it snaps the wheel to the nearest note.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;
using Microsoft.Xna.Framework.Media;
using Microsoft.Phone.Marketplace;
using Microsoft.Phone.Shell;
using Microsoft.Phone.Tasks;
using System.IO.IsolatedStorage;
using System.IO;
using System.Xml;

using WindowsPhoneXnaControls;

namespace StrobeTuner
{
    /// <summary>
    /// Owns all tuner state: the current note and octave, the audio objects, the trial and help
    /// dialog flags, and the saved settings. Every event handler here runs on the game thread,
    /// either from the constructor, from LoadSettings, or through HandleInput in Update.
    /// </summary>
    public class StrobeTunerApp : Microsoft.Xna.Framework.Game
    {
        /// <summary>
        /// The numeric values double as item ids in the temperament combo and as its
        /// CurrentSelection, so they must match the AppendItem calls in the constructor.
        /// </summary>
        private enum Temperament
        {
            Equal = 1,
            Just = 2
        };

        /// <summary>
        /// The declaration order is the order in which a tap on the strobe area cycles the modes;
        /// InvalidLast must stay last.
        /// </summary>
        public enum ViewModes
        {
            LedCircle,
            LedStrip,
            LedStack,
            ClassicFundamental,
            ClassicFiveBands,
            ClassicEightBands,
            ClassicWithSpectrogram,
            ClassicWithSpectrochart,
            LedCircleWithData,
            /// <summary>
            /// A sentinel rather than a mode. CycleViewMode wraps back to 0 when it reaches this
            /// value, and m_lastViewMode starts here so that the first real mode always counts as a
            /// change.
            /// </summary>
            InvalidLast
        };

        private bool simulateTrial = false;

        /// <summary>
        /// Play time allowed in trial mode before the purchase prompt, not counting time spent
        /// reading help: two minutes.
        /// </summary>
        private TimeSpan trialTimeout = new TimeSpan(0, 2, 0);
        /// <summary>
        /// Once the stored launch count is above this, the purchase prompt comes after only five
        /// seconds of play.
        /// </summary>
        private int trialMaxLaunches = 15;

        // Debug...
        public static bool ShowDebugInfo;

        // DISPLAY SETTINGS
        public static SpectrogramDisplayMode SpectrogramMode;
        public bool AllowShowSpectrogram;

        // thinner definition, or wider display to compare future bands
        private int harmonicCount = 1;
        private int strobeBarWidth = 1;
        /// <summary>
        /// Wheel frequency handed to a newly built analyzer. LoadSettings replaces it through
        /// SetFrequency.
        /// </summary>
        private double initialWheelFrequency = 440.0;

        // update interval
        private int m_frequencyUpdateIntervalLong = 500;
        /// <summary>
        /// Minimum time between automatic note changes. The short interval applies only when the
        /// detected frequency jumps up by more than 10%; with both set to 500 ms, the two paths
        /// currently wait the same time.
        /// </summary>
        private int m_frequencyUpdateIntervalShort = 500;

        /// <summary>
        /// 2,000,000 ticks of 100 ns each, so every control slide in or out takes 0.2 seconds.
        /// </summary>
        private TimeSpan m_buttonTransitionDuration = new TimeSpan(2000000);

        /// <summary>
        /// The mode chosen by the user. m_lastViewMode records the mode last pushed to the renderer
        /// and analyzer, so UpdateViewMode can skip repeated work.
        /// </summary>
        private ViewModes m_currentViewMode;
        /// <summary>
        /// Counts every tap-to-cycle and is persisted alongside the view mode.
        /// </summary>
        public static int m_viewModeCycleCount;
        private ViewModes m_lastViewMode = ViewModes.InvalidLast;

        // XNA
        private GraphicsDeviceManager graphics;
        public SpriteBatch spriteBatch;

        // sizes
        public Rectangle m_rectStrobe = new Rectangle(0, 0, 480, 430);
        public Rectangle m_rectNoteName = new Rectangle(167, 505, 155, 155);
        public Rectangle m_rectFrequency = new Rectangle(167, 670, 155, 30);
        public Rectangle m_rectTunerDisplay = new Rectangle(0, 450, 480, 50);
        /// <summary>
        /// Set by FixControlPositions. Draw renders nothing until the rectangles for the current
        /// orientation have been computed.
        /// </summary>
        public bool m_sizesInited = false;

        // UI Stuff
        private ControlManager m_controlManager;

        private ToggleButton m_buttonAutoTune;
        private Button m_buttonNoteUp;
        private Button m_buttonNoteDown;
        private Button m_buttonOctaveUp;
        private Button m_buttonOctaveDown;
        private Button m_buttonHelp;
        private ComboButton m_comboTemperament;
        private ComboButton m_comboRoot;
        /// <summary>
        /// Latest result of GuessFrequency. Key feeds the nearest-note search; Value is compared
        /// against the previous frame's Value to detect an upward jump.
        /// </summary>
        private KeyValuePair<double, double> actualFrequency = new KeyValuePair<double, double>(0.0, 0.0);


        /// <summary>
        /// The note the strobe wheel is tuned to. Together with currentOctave it is changed by the
        /// arrow buttons and gestures, or by auto-tune in Update.
        /// </summary>
        private AudioAnalyzer.NoteNames noteName = AudioAnalyzer.NoteNames.A;
        private int currentOctave = 4;
        /// <summary>
        /// Game time of the last automatic note change, used to rate-limit auto-tune.
        /// </summary>
        private TimeSpan lastNoteChange = new TimeSpan(0);

        /// <summary>
        /// Both curves run smoothly from 0 to 1 and are passed to Show and Hide to ease the control
        /// slides.
        /// </summary>
        private Curve m_buttonTransitionInCurve;

        private Curve m_buttonTransitionOutCurve;

        // Settings
        private bool m_isTrial = true;
        /// <summary>
        /// Starts 50 seconds in the past, so the first trial check passes its five-second interval
        /// on the very first update.
        /// </summary>
        private TimeSpan m_lastTrialCheck = new TimeSpan(0, 0, -50);
        private TimeSpan m_trialCheckInterval = new TimeSpan(0, 0, 5);
        /// <summary>
        /// Total time spent in help dialogs. UpdateTrialState subtracts it from game time, so
        /// reading help does not use up the trial.
        /// </summary>
        private TimeSpan m_helpTotalShownTime = new TimeSpan(0, 0, 0);
        private TimeSpan m_helpStartTime = new TimeSpan(0, 0, 0);

        private int m_Width;
        private int m_Height;

        /// <summary>
        /// Treats a missing combo as Equal. This matters during construction, before
        /// m_comboTemperament exists.
        /// </summary>
        private bool m_isEqualTempered { get { return m_comboTemperament == null || m_comboTemperament.CurrentSelection == (int)Temperament.Equal; } }

        // Audio handling
        private AudioAnalyzer m_audioAnalyzer;
        private AudioCapturer m_audioCapturer;
        private XnaAudioDataRenderer m_renderer;

        /// <summary>
        /// Smoothed out-of-tune value that is passed to the renderer each frame. It is carried
        /// across frames by the averaging in Update.
        /// </summary>
        double outOfTuneAmount = 0;

        /// <summary>
        /// Launches counted from state.xml. It is incremented at most once per process, on the
        /// first successful load.
        /// </summary>
        private int m_launchCount = 0;
        private bool m_launchCountIncremented = false;

        // misc state
        private GameTime m_lastUpdateGameTime = null;
        private int m_helpUiIndex = 0;
        private bool m_bShowingHelpUi = false;
        private bool m_bShowingPurchaseUi = false;
        private bool m_bShowingMarketplace = false;
        private bool m_bMaybePurchased = false;
        private bool m_bNoMarketplace = false;
        /// <summary>
        /// One pending Guide message box handle, shared by the help flow and the purchase flow.
        /// Each flow only runs while the other is not active.
        /// </summary>
        private IAsyncResult m_messageBoxResult = null;
        /// <summary>
        /// SaveSettings does nothing until this is set, so handlers fired while the controls are
        /// being built or restored cannot overwrite state.xml with default values.
        /// </summary>
        private bool m_bSettingsLoaded = false;

        public StrobeTunerApp() : base()
        {
            m_buttonTransitionInCurve = new Curve();

            // Keys (0,0) and (1,1) with smooth tangents give an ease between the start and end
            // positions of a slide.
            m_buttonTransitionInCurve.Keys.Add(new CurveKey(0.0f, 0.0f));
            m_buttonTransitionInCurve.Keys.Add(new CurveKey(1.0f, 1.0f));
            m_buttonTransitionInCurve.ComputeTangents(CurveTangent.Smooth);

            m_buttonTransitionOutCurve = new Curve();

            m_buttonTransitionOutCurve.Keys.Add(new CurveKey(0.0f, 0.0f));
            m_buttonTransitionOutCurve.Keys.Add(new CurveKey(1.0f, 1.0f));
            m_buttonTransitionOutCurve.ComputeTangents(CurveTangent.Smooth);

            Guide.SimulateTrialMode = simulateTrial;

            // Called once at startup; its return value is ignored.
            AudioAnalyzer.TestGetOctaveNumber();
            graphics = new GraphicsDeviceManager(this);
            graphics.IsFullScreen = true;

            // 333,333 ticks of 100 ns is about 33.3 ms, so Update targets roughly 30 calls per
            // second.
            TargetElapsedTime = TimeSpan.FromTicks(333333);

            // The values stored in m_Width and m_Height are the portrait back-buffer size; the
            // landscape layout in FixControlPositions uses the swapped 800x480 space.
            m_Width = graphics.PreferredBackBufferWidth = 480;
            m_Height = graphics.PreferredBackBufferHeight = 800;

            graphics.SupportedOrientations = DisplayOrientation.Portrait;
            graphics.SupportedOrientations = DisplayOrientation.LandscapeLeft | DisplayOrientation.LandscapeRight | DisplayOrientation.Portrait;
            Window.OrientationChanged += new EventHandler<EventArgs>(Window_OrientationChanged);
            // TouchPanel.ReadGesture only reports gesture types enabled here. HandleInput relies
            // on Tap, VerticalDrag, Flick and DragComplete.
            TouchPanel.EnabledGestures = GestureType.Tap | GestureType.VerticalDrag | GestureType.Flick | GestureType.DragComplete;
            
            IsMouseVisible = true;

            Content.RootDirectory = "Content";

            // Init controls
            m_controlManager = new ControlManager(this);

            // Each control starts hidden and registered with the control manager. OnFirstUpdate
            // and UpdateButtonStates later slide them in, so nothing is visible during the first
            // half second.
            m_buttonAutoTune = new ToggleButton(this, "smallbutton_enabled", "smallbutton_disabled", "smallbutton_selected", 40, 570, 110, 50);
            m_buttonAutoTune.Text = StrobeTunerStrings.Auto;
            m_buttonAutoTune.TextFontName = "SmallFont";
            m_buttonAutoTune.TextColor = Color.Black;
            m_buttonAutoTune.TintColorDisabled = Color.DarkGray;
            // Auto-tune starts on, which keeps the manual note and octave buttons hidden until the
            // user turns it off or LoadSettings restores a different value.
            m_buttonAutoTune.IsSelected = true;
            m_buttonAutoTune.CenterText = true;
            m_buttonAutoTune.Hide();
            m_buttonAutoTune.SelectionChanged += new ControlEventHandler(m_buttonAutoTune_SelectionChanged);

            m_controlManager.AddControl(m_buttonAutoTune);

            m_buttonNoteUp = new Button(this, "button_uparrow_enabled", "button_uparrow_disabled", "button_uparrow_selected", 335, 500, 110, 85);
            m_buttonNoteUp.ButtonClicked += new ControlEventHandler(m_buttonNoteUp_ButtonClicked);
            m_buttonNoteUp.TintColorDisabled = Color.DarkGray;
            m_buttonNoteUp.Hide();
            
            m_controlManager.AddControl(m_buttonNoteUp);

            m_buttonNoteDown = new Button(this, "button_downarrow_enabled", "button_downarrow_disabled", "button_downarrow_selected", 335, 605, 110, 85);
            m_buttonNoteDown.ButtonClicked += new ControlEventHandler(m_buttonNoteDown_ButtonClicked);
            m_buttonNoteDown.TintColorDisabled = Color.DarkGray;
            m_buttonNoteDown.Hide();
            
            m_controlManager.AddControl(m_buttonNoteDown);

            m_buttonOctaveUp = new Button(this, "button_uparrow_enabled", "button_uparrow_disabled", "button_uparrow_selected", 55, 500, 80, 60);
            m_buttonOctaveUp.ButtonClicked += new ControlEventHandler(m_buttonOctaveUp_ButtonClicked);
            m_buttonOctaveUp.Text = StrobeTunerStrings.OctaveUp;
            m_buttonOctaveUp.TextFontName = "TinyFont";
            m_buttonOctaveUp.TextColor = Color.White;
            m_buttonOctaveUp.TextOffset = new Vector2(22, 30);
            m_buttonOctaveUp.TintColorDisabled = Color.DarkGray;
            m_buttonOctaveUp.Hide();
            
            m_controlManager.AddControl(m_buttonOctaveUp);

            m_buttonOctaveDown = new Button(this, "button_downarrow_enabled", "button_downarrow_disabled", "button_downarrow_selected", 55, 630, 80, 60);
            m_buttonOctaveDown.ButtonClicked += new ControlEventHandler(m_buttonOctaveDown_ButtonClicked);
            m_buttonOctaveDown.Text = StrobeTunerStrings.OctaveDown;
            m_buttonOctaveDown.TextFontName = "TinyFont";
            m_buttonOctaveDown.TextColor = Color.White;
            m_buttonOctaveDown.TextOffset = new Vector2(22, 6);
            m_buttonOctaveDown.TintColorDisabled = Color.DarkGray;
            m_buttonOctaveDown.Hide();
            
            m_controlManager.AddControl(m_buttonOctaveDown);

            m_buttonHelp = new Button(this, "appbar.basecircle.rest", "appbar.basecircle.disabled", "appbar.basecircle.selected", 425, 725, 48, 48);
            m_buttonHelp.ButtonClicked += new ControlEventHandler(m_buttonHelp_ButtonClicked);
            m_buttonHelp.TintColorDisabled = Color.DarkGray;
            m_buttonHelp.Text = "?";
            m_buttonHelp.TextFontName = "MediumSmallFont";
            m_buttonHelp.TextColor = Color.White;
            m_buttonHelp.Hide();
            m_buttonHelp.CenterText = true;
            m_controlManager.AddControl(m_buttonHelp);

            // Menu item model
            MenuItem model = new MenuItem(this, "smallbutton_enabled", "smallbutton_disabled", "smallbutton_selected");
            model.TextFontName = "MediumSmallFont";
            model.TextColor = Color.White;
            model.TintColorDisabled = Color.DarkGray;
            model.TintColorEnabled = Color.Black;
            model.TintColorSelected = Color.White;

            // The combo receives the control manager so that it can host its pop-up menu. The item
            // model defines how each menu entry looks.
            m_comboTemperament = new ComboButton(this, "smallbutton_enabled", "smallbutton_disabled", "smallbutton_selected", Color.White, "single_white_pixel", model, 195, 725, 90, 48, null, m_controlManager);
            m_comboTemperament.Text = StrobeTunerStrings.Equal;
            m_comboTemperament.CurrentSelection = (int)Temperament.Equal;
            m_comboTemperament.TextColor = Color.White;
            m_comboTemperament.TextFontName = "SmallFont";
            m_comboTemperament.CenterText = true;
            m_comboTemperament.TintColorDisabled = Color.DarkGray;

            // A direction of (1,-1) makes the menu open upward from the button, which sits near
            // the bottom of the portrait screen.
            m_comboTemperament.ComboMenu.MenuDirection = new Vector2(1, -1);
            m_comboTemperament.ComboMenu.MarginItem = 3;
            m_comboTemperament.ComboMenu.MenuAnchorPoint = new Vector2(-50, 0);

            // Item ids are the Temperament values, which lets CurrentSelection be compared
            // directly with (int)Temperament.Equal elsewhere.
            m_comboTemperament.AppendItem((int)Temperament.Equal, StrobeTunerStrings.EqualLong);
            m_comboTemperament.AppendItem((int)Temperament.Just, StrobeTunerStrings.JustLong);

            m_comboTemperament.ComboMenu.VisibleChanged += new EventHandler<EventArgs>(ComboMenu_VisibleChanged);

            m_comboTemperament.SelectionChanged += new ControlEventHandler(m_comboTemperament_SelectionChanged);

            m_comboTemperament.Hide();

            m_controlManager.AddControl(m_comboTemperament);

            // Copies the shared menu item model, so the root menu can change its font without
            // affecting the temperament menu.
            MenuItem modelCombo = new MenuItem(this, model);
            modelCombo.TextFontName = "MediumSmallFont";
            m_comboRoot = new ComboButton(this, "appbar.basecircle.rest", "appbar.basecircle.disabled", "appbar.basecircle.selected", Color.White, "single_white_pixel", modelCombo, 305, 725, 48, 48, null, m_controlManager);
            // The root key defaults to C. It only matters for just temperament, where it is passed
            // to the frequency and nearest-note calculations.
            m_comboRoot.CurrentSelection = (int)AudioAnalyzer.NoteNames.C;
            m_comboRoot.Text = AudioAnalyzer.NoteNameToString((AudioAnalyzer.NoteNames)m_comboRoot.CurrentSelection);
            m_comboRoot.TextColor = Color.White;
            m_comboRoot.TextFontName = "SmallFont";
            m_comboRoot.CenterText = true;
            m_comboRoot.ComboMenu.MenuDirection = new Vector2(1, -1);
            m_comboRoot.ComboMenu.MarginItem = 3;
            m_comboRoot.TintColorDisabled = Color.DarkGray;

            // Adds one item per note from C through B in enum order, with each item id equal to
            // the note's integer value.
            for (int i = (int)AudioAnalyzer.NoteNames.C; i <= (int)AudioAnalyzer.NoteNames.B; i++)
            {
                m_comboRoot.AppendItem(i, AudioAnalyzer.NoteNameToString((AudioAnalyzer.NoteNames)i));
            }

            m_comboRoot.Hide();

            m_comboRoot.ComboMenu.VisibleChanged += new EventHandler<EventArgs>(ComboMenu_VisibleChanged);

            m_comboRoot.SelectionChanged += new ControlEventHandler(m_comboRoot_SelectionChanged);
            
            m_controlManager.AddControl(m_comboRoot);

            // Lays the controls out for the starting orientation. UpdateButtonStates(null) returns
            // at once because doneFirstUpdate is still false, so the null GameTime is never
            // dereferenced.
            FixControlPositions();
            UpdateButtonStates(null);
        }

        /// <summary>
        /// Rotation only moves controls and rectangles; the audio state stays as it is.
        /// </summary>
        private void Window_OrientationChanged(object sender, EventArgs e)
        {
            FixControlPositions();
        }

        private bool IsLandscape()
        {
            return Window.CurrentOrientation == DisplayOrientation.LandscapeLeft
                    || Window.CurrentOrientation == DisplayOrientation.LandscapeRight;
        }

        /// <summary>
        /// Rebuilds the drawing rectangles and moves every control for the current orientation.
        /// m_rectStrobe is also the tap target for cycling view modes, so it must match what the
        /// renderer draws.
        /// </summary>
        private void FixControlPositions()
        {
            if (IsLandscape())
            {
                // Landscape coordinates place the strobe on the left and the note controls in a
                // column to its right, inside an 800x480 screen.
                m_rectStrobe = new Rectangle(0, 0, 480, 400);
                m_rectTunerDisplay = new Rectangle(0, 400, 480, 80);
                
                m_rectNoteName = new Rectangle(500, 120, 150, 150);
                // The frequency label sits 10 pixels below the note name box and shares its X
                // position and width.
                m_rectFrequency = new Rectangle(m_rectNoteName.X, m_rectNoteName.Y + m_rectNoteName.Height + 10, m_rectNoteName.Width, 20);

                m_buttonOctaveUp.X = 680;
                m_buttonOctaveUp.Y = 10;

                m_buttonNoteUp.X = 665;
                m_buttonNoteUp.Y = 80;

                m_buttonAutoTune.X = 665;
                m_buttonAutoTune.Y = 175;

                m_buttonNoteDown.X = 665;
                m_buttonNoteDown.Y = 235;

                m_buttonOctaveDown.X = 680;
                m_buttonOctaveDown.Y = 330;

                m_buttonHelp.X = 740;
                m_buttonHelp.Y = 420;

                m_comboTemperament.X = 500;
                m_comboTemperament.Y = 420;

                m_comboRoot.X = 610;
                m_comboRoot.Y = 420;
                // In landscape the root combo sits near the bottom edge, so its menu lays the
                // twelve notes out horizontally, toward the left and up.
                m_comboRoot.ComboMenu.MenuDirection = new Vector2(-1, -1);
                m_comboRoot.ComboMenu.MenuAnchorPoint = new Vector2(150, 0);
                m_comboRoot.ComboMenu.IsHorizontal = true;
                m_comboRoot.ComboMenu.MarginItem = 10;
                m_comboRoot.ComboMenu.MinimumItemWidth = 48;
            }
            else
            {
                // Portrait restores the layout, including the root menu settings changed by the
                // landscape branch, so rotating back and forth does not leave stale menu settings
                // behind.
                m_rectStrobe = new Rectangle(10, 10, 460, 430);
                m_rectTunerDisplay = new Rectangle(0, 450, 480, 50);
                
                m_buttonOctaveUp.X = 55;
                m_buttonOctaveUp.Y = 500;

                m_buttonAutoTune.X = 45;
                m_buttonAutoTune.Y = 570;

                m_buttonOctaveDown.X = 55;
                m_buttonOctaveDown.Y = 630;

                m_buttonNoteUp.X = 335;
                m_buttonNoteUp.Y = 500;

                m_buttonNoteDown.X = 335;
                m_buttonNoteDown.Y = 605;

                m_rectNoteName = new Rectangle(167, 506, 155, 155);
                m_rectFrequency = new Rectangle(167, 670, 155, 30);

                m_buttonHelp.X = 425;
                m_buttonHelp.Y = 725;

                m_comboTemperament.X = 195;
                m_comboTemperament.Y = 725;

                m_comboRoot.X = 305;
                m_comboRoot.Y = 725;
                m_comboRoot.ComboMenu.MenuDirection = new Vector2(1, -1);
                m_comboRoot.ComboMenu.IsHorizontal = false;
                m_comboRoot.ComboMenu.MarginItem = 3;
                m_comboRoot.ComboMenu.MenuAnchorPoint = new Vector2(0, 0);
                m_comboRoot.ComboMenu.MinimumItemWidth = 0;
            }
            // Draw renders nothing until this flag has been set at least once.
            m_sizesInited = true;
        }

        /// <summary>
        /// Shows the first help page right away and leaves the rest of the pages to UpdateHelpUi.
        /// The first button reads OK when there is only one page, otherwise Next; the second button
        /// opens online help.
        /// </summary>
        void m_buttonHelp_ButtonClicked(BaseControl control, Vector2 p)
        {
            m_bShowingHelpUi = true;
            m_helpUiIndex = 0;
            m_messageBoxResult = Guide.BeginShowMessageBox(StrobeTunerStrings.HelpMessageTitle, StrobeTunerStrings.HelpMessageTexts[0], new string[] { (StrobeTunerStrings.HelpMessageTexts.Length == 1) ? StrobeTunerStrings.OK : StrobeTunerStrings.Next, StrobeTunerStrings.OnlineHelp }, 0, MessageBoxIcon.None, null, null);
            // m_lastUpdateGameTime is set by Update before HandleInput runs, and the help button
            // is only shown from OnFirstUpdate on, so it is non-null here.
            m_helpStartTime = m_lastUpdateGameTime.TotalGameTime;
        }

        /// <summary>
        /// Steps through the help pages one message box at a time. Example with three pages: Next
        /// on page 0 moves to index 1, Next on page 1 moves to index 2, whose button reads OK, and
        /// OK moves to index 3, which ends the help. Choosing online help at any page resets the
        /// index to 0, which also ends it once the Guide closes.
        /// </summary>
        private void UpdateHelpUi(GameTime gt)
        {
            if (m_bShowingHelpUi)
            {
                // While a box is pending, the code only waits for it to finish. The next page is
                // opened in a later update, once Guide.IsVisible is false.
                if (m_messageBoxResult != null)
                {
                    if (m_messageBoxResult.IsCompleted)
                    {
                        // The result is the index of the pressed button: 0 for OK/Next, 1 for
                        // online help. A null result, such as from dismissing the box, falls
                        // through to the last branch and advances the page.
                        int? result = Guide.EndShowMessageBox(m_messageBoxResult);


                        if (result == 1 && result.HasValue)
                        {
                            WebBrowserTask task = new WebBrowserTask();
                            task.URL = StrobeTunerStrings.OnlineHelpUrl;
                            task.Show();
                            m_helpUiIndex = 0;
                        }
                        else if (result == 2 && result.HasValue)
                        {
                            // Index 0 means finished; the completion branch below treats it that
                            // way.
                            m_helpUiIndex = 0;
                        }
                        else
                        {
                            // Moves to the next page. The page is shown once the Guide is no
                            // longer visible.
                            ++m_helpUiIndex;
                        }
                        // Clearing the handle sends the next update into the IsVisible branch
                        // below, which either ends the help or opens the next page.
                        m_messageBoxResult = null;
                    }
                }
                else if (!Guide.IsVisible)
                {
                    // A wait on index 0 can only happen after a reset, because while page 0 is on
                    // screen the pending-box branch above handles the updates.
                    if (m_helpUiIndex == 0 || m_helpUiIndex >= StrobeTunerStrings.HelpMessageTexts.Length)
                    {
                        // complete
                        m_bShowingHelpUi = false;
                        // Adds this help session's duration to the total, which the trial timeout
                        // subtracts from game time.
                        m_helpTotalShownTime += gt.TotalGameTime - m_helpStartTime;
                        // Puts the next trial check 8 seconds after help closes: 3 seconds of
                        // offset plus the 5-second interval.
                        m_lastTrialCheck = gt.TotalGameTime + new TimeSpan(0, 0, 3);
                    }
                    else
                    {
                        // The last page labels its first button OK instead of Next.
                        m_messageBoxResult = Guide.BeginShowMessageBox(StrobeTunerStrings.HelpMessageTitle, StrobeTunerStrings.HelpMessageTexts[m_helpUiIndex], new string[] { (m_helpUiIndex == (StrobeTunerStrings.HelpMessageTexts.Length - 1)) ? StrobeTunerStrings.OK : StrobeTunerStrings.Next, StrobeTunerStrings.OnlineHelp }, 0, MessageBoxIcon.None, null, null);
                    }
                }
            }
        }

        /// <summary>
        /// Runs the trial flow while the app is in trial mode. Every 5 seconds it checks whether a
        /// purchase has happened. When time or launches run out it shows a Buy/Exit box, then the
        /// marketplace, then lets the app run for about 15 seconds before checking again. Nothing
        /// happens while help is showing.
        /// </summary>
        private void UpdateTrialState(GameTime gt)
        {
            if (m_isTrial)
            {
                if (!m_bShowingHelpUi)
                {
                    if (!m_bShowingPurchaseUi)
                    {
                        // The check interval is measured from m_lastTrialCheck, which the help and
                        // marketplace paths push into the future to delay the next check.
                        if (gt.TotalGameTime - m_lastTrialCheck > m_trialCheckInterval)
                        {
                            m_lastTrialCheck = gt.TotalGameTime;
                            // Once the Guide reports a full licence, trial handling stops for
                            // good. The launch count is cleared and the licence state saved.
                            if (!Guide.IsTrialMode)
                            {
                                m_launchCount = 0;
                                m_isTrial = false;
                                SaveSettings();
                            }
                            // A check has now been made since the marketplace visit, so the prompt
                            // may appear again if the app is still in trial mode.
                            m_bMaybePurchased = false;
                        }
                        if (m_isTrial && !m_bMaybePurchased) // check, as needed
                        {
                            // The && binds tighter than ||. The prompt fires when play time minus
                            // help time exceeds two minutes, or when launches are above the
                            // maximum and more than five seconds have been played. For example,
                            // with 30 s of help read, the first condition is met at 150 s of game
                            // time.
                            if ((gt.TotalGameTime - m_helpTotalShownTime > trialTimeout) || (m_launchCount > trialMaxLaunches) && (gt.TotalGameTime - m_helpTotalShownTime > new TimeSpan(0, 0, 5)))
                            {
                                m_bShowingPurchaseUi = true;
                                // If another Guide dialog is already on screen when the prompt is
                                // due, the app exits instead of waiting.
                                if (!Guide.IsVisible)
                                {
                                    m_messageBoxResult = Guide.BeginShowMessageBox(StrobeTunerStrings.TrialMessageTitle, String.Format(StrobeTunerStrings.TrialMessageText, m_launchCount), new string[] { StrobeTunerStrings.Buy, StrobeTunerStrings.Exit }, 0, MessageBoxIcon.None, null, null);
                                }
                                else
                                {
                                    // m_bShowingPurchaseUi has already been set, so any remaining
                                    // updates skip the audio work while the game shuts down.
                                    Exit();
                                }
                            }
                        }
                    }
                    else
                    {
                        // This is the purchase flow's own message box; the help flow is idle
                        // because of the check above.
                        if (m_messageBoxResult != null)
                        {
                            if (m_messageBoxResult.IsCompleted)
                            {
                                int? result = Guide.EndShowMessageBox(m_messageBoxResult);
                                // Button 1 is Exit. Buy, or a dismissed box, leaves the handle
                                // cleared, and the next update opens the marketplace below.
                                if (result == 1 && result.HasValue)
                                {
                                    m_bNoMarketplace = true;
                                    Exit();
                                }
                                m_messageBoxResult = null;
                            }
                        }
                        else
                        {
                            // The marketplace is opened only once per prompt, and only when no
                            // other Guide dialog is on screen.
                            if (!m_bShowingMarketplace)
                            {
                                if (!Guide.IsVisible)
                                {
                                    Guide.ShowMarketplace(PlayerIndex.One);
                                    m_bShowingMarketplace = true;
                                }
                            }
                            else
                            {
                                // The marketplace has closed, whether or not something was bought.
                                // The prompt stays suppressed until the next licence check, which
                                // runs 15 seconds from now: 10 seconds of offset plus the 5-second
                                // interval.
                                if (!Guide.IsVisible)
                                {
                                    // we are no longer buying - either trial still active
                                    m_bShowingMarketplace = false;
                                    m_bShowingPurchaseUi = false;
                                    m_lastTrialCheck = gt.TotalGameTime + new TimeSpan(0, 0, 10);
                                    m_bMaybePurchased = true;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A new root key changes the just-temperament frequencies, so the wheel is retuned and the
        /// choice saved. Button states are refreshed because the menu that caused the change is
        /// closing.
        /// </summary>
        void m_comboRoot_SelectionChanged(BaseControl control, Vector2 p)
        {
            m_comboRoot.Text = AudioAnalyzer.NoteNameToString((AudioAnalyzer.NoteNames)m_comboRoot.CurrentSelection);
            UpdateButtonStates(m_lastUpdateGameTime);
            // Keeps the current note and octave and only recomputes its frequency under the new
            // root.
            SetFrequency(noteName, currentOctave);
            SaveSettings();
        }

        /// <summary>
        /// Sets the short button label, then retunes the current note. In Just temperament
        /// UpdateButtonStates also shows the root combo.
        /// </summary>
        void m_comboTemperament_SelectionChanged(BaseControl control, Vector2 p)
        {
            m_comboTemperament.Text = (m_comboTemperament.CurrentSelection == (int)Temperament.Equal) ? StrobeTunerStrings.Equal : StrobeTunerStrings.Just;
            UpdateButtonStates(m_lastUpdateGameTime);
            SetFrequency(noteName, currentOctave);
            SaveSettings();
        }

        /// <summary>
        /// Shared by both combo menus. While either one is open, UpdateButtonStates disables the
        /// other controls.
        /// </summary>
        void ComboMenu_VisibleChanged(object sender, EventArgs e)
        {
            UpdateButtonStates(m_lastUpdateGameTime);
        }

        /// <summary>
        /// Works out the frequency for a note and octave and, if it is in range, makes it the wheel
        /// frequency and the current note. The per-note value from the analyzer is scaled by 2 to
        /// the power of the octave; a base value f becomes 16·f at octave 4.
        /// </summary>
        private void SetFrequency(AudioAnalyzer.NoteNames newNoteName, int octave)
        {
            double frequency = 440.0;
            if (m_isEqualTempered)
            {
                frequency = AudioAnalyzer.GetEqualTemperamentFrequency(newNoteName);
            }
            else
            {
                frequency = AudioAnalyzer.GetJustTemperamentFrequency(newNoteName, (AudioAnalyzer.NoteNames)m_comboRoot.CurrentSelection);
            }
            // Multiplying by 2^octave doubles the frequency for each octave.
            frequency *= Math.Pow(2, octave);
            // Results of 0.1 or below, or of 10000 or above, change neither the wheel frequency
            // nor noteName.
            if (frequency < 10000 && frequency > 0.1)
            {
                // without a microphone there is no analyzer: the note is still kept
                if (m_audioAnalyzer != null)
                {
                    m_audioAnalyzer.WheelFrequency = frequency;
                }
                noteName = newNoteName;
            }
        }

        /// <summary>
        /// Manual octave controls work only while auto-tune is off, because auto-tune would
        /// overwrite the note in the next analyzed frame. Settings are saved either way.
        /// </summary>
        void m_buttonOctaveDown_ButtonClicked(BaseControl control, Vector2 p)
        {
            // Octave 1 may go down to octave 0 only for A, A# and B, which keeps octave 0 limited
            // to those three notes.
            if (!m_buttonAutoTune.IsSelected)
            {
                // in octave 1 only A, A# and B may go down
                if (currentOctave > 1 || (currentOctave == 1 && (noteName == AudioAnalyzer.NoteNames.A || noteName == AudioAnalyzer.NoteNames.As || noteName == AudioAnalyzer.NoteNames.B)))
                {
                    --currentOctave;
                    // Guards against going below octave 0. With the check above, that case is not
                    // reachable from octave 1 or higher.
                    if (currentOctave < 0)
                    {
                        currentOctave = 0;
                    }
                    SetFrequency(noteName, currentOctave);
                }
            }
            SaveSettings();
        }

        /// <summary>
        /// Octave 9 is the ceiling, so repeated presses stay at 9.
        /// </summary>
        void m_buttonOctaveUp_ButtonClicked(BaseControl control, Vector2 p)
        {
            if (!m_buttonAutoTune.IsSelected)
            {
                ++currentOctave;
                if (currentOctave > 9)
                {
                    currentOctave = 9;
                }
                SetFrequency(noteName, currentOctave);
            }
            SaveSettings();
        }

        /// <summary>
        /// Steps the note down one semitone, moving C back to B of the octave below. Leaving C
        /// subtracts 1 from currentOctave before SetFrequency runs.
        /// </summary>
        void m_buttonNoteDown_ButtonClicked(BaseControl control, Vector2 p)
        {
            if (!m_buttonAutoTune.IsSelected)
            {
                AudioAnalyzer.NoteNames localNote = noteName;
                // A at octave 0 is the lowest note allowed. The early return also skips
                // SaveSettings, which is fine because nothing has changed.
                if (localNote == AudioAnalyzer.NoteNames.A && currentOctave == 0)
                {
                    // limit case
                    return;
                }
                else if (localNote == AudioAnalyzer.NoteNames.C)
                {
                    // The enum runs from C up to B, so going down from C wraps to B and the octave
                    // drops by one.
                    localNote = AudioAnalyzer.NoteNames.B;
                    --currentOctave;
                }
                else
                {
                    // Relies on the note names being consecutive integers in semitone order.
                    localNote = (AudioAnalyzer.NoteNames)((int)localNote - 1);
                }
                SetFrequency(localNote, currentOctave);
            }
            SaveSettings();
        }

        /// <summary>
        /// Mirror of note down: B wraps to C of the next octave, and B in octave 8 is the top note
        /// this control reaches.
        /// </summary>
        void m_buttonNoteUp_ButtonClicked(BaseControl control, Vector2 p)
        {
            if (!m_buttonAutoTune.IsSelected)
            {
                AudioAnalyzer.NoteNames localNote = noteName;
                // B at octave 8 is the highest note reachable here; the early return leaves
                // everything unchanged and saves nothing.
                if (localNote == AudioAnalyzer.NoteNames.B && currentOctave == 8)
                {
                    // limit case
                    return;
                }
                else if (localNote == AudioAnalyzer.NoteNames.B)
                {
                    localNote = AudioAnalyzer.NoteNames.C;
                    ++currentOctave;
                }
                else
                {
                    // Adding 1 moves up one semitone; B is handled above, so this never goes past
                    // the end of the enum.
                    localNote = (AudioAnalyzer.NoteNames)(1 + (int)localNote);
                }
                SetFrequency(localNote, currentOctave);
            }
            SaveSettings();
        }

        /// <summary>
        /// Brings layout, view mode, enabled states and control visibility in line with the current
        /// selections. The gt argument times the slide animations. It does nothing until the first
        /// update has happened, which is why callers may pass a null or stale GameTime before then.
        /// </summary>
        private void UpdateButtonStates(GameTime gt)
        {
            if (!doneFirstUpdate)
            {
                return;
            }

            // Repeats the layout step so that a change made while the app was in another
            // orientation is picked up.
            FixControlPositions();
            UpdateViewMode();

            m_buttonAutoTune.TextColor = m_buttonAutoTune.IsSelected ? Color.Black : Color.White;

            // An open combo menu is modal: every other control is disabled and the renderer's text
            // is dimmed. Only the combo whose menu is open stays enabled, so the user can pick an
            // item.
            if (m_comboTemperament.ComboMenu.Visible || m_comboRoot.ComboMenu.Visible)
            {
                m_buttonNoteDown.Enabled = false;
                m_buttonNoteUp.Enabled = false;
                m_buttonOctaveDown.Enabled = false;
                m_buttonOctaveUp.Enabled = false;
                m_buttonAutoTune.Enabled = false;
                m_buttonHelp.Enabled = false;
                if (m_renderer != null)
                {
                    m_renderer.TextColor = Color.DarkGray;
                }
                if (m_comboTemperament.ComboMenu.Visible)
                {
                    m_comboRoot.Enabled = false;
                }
                else
                {
                    m_comboTemperament.Enabled = false;
                }
            }
            else
            {
                m_buttonNoteDown.Enabled = true;
                m_buttonNoteUp.Enabled = true;
                m_buttonOctaveDown.Enabled = true;
                m_buttonOctaveUp.Enabled = true;
                m_buttonAutoTune.Enabled = true;
                m_comboRoot.Enabled = true;
                m_comboTemperament.Enabled = true;
                m_buttonHelp.Enabled = true;
                if (m_renderer != null)
                {
                    m_renderer.TextColor = Color.White;
                }
            }

            // With auto-tune on, the manual note and octave buttons slide 150 pixels off screen.
            // The octave buttons slide left in portrait and right in landscape, away from the
            // strobe.
            if (m_buttonAutoTune.IsSelected)
            {
                m_buttonNoteDown.Hide(new Vector2(150, 0), m_buttonTransitionOutCurve, gt.TotalGameTime, m_buttonTransitionDuration);
                m_buttonNoteUp.Hide(new Vector2(150, 0), m_buttonTransitionOutCurve, gt.TotalGameTime, m_buttonTransitionDuration);
                m_buttonOctaveDown.Hide(new Vector2(IsLandscape() ? 150 : -150, 0), m_buttonTransitionOutCurve, gt.TotalGameTime, m_buttonTransitionDuration);
                m_buttonOctaveUp.Hide(new Vector2(IsLandscape() ? 150 : -150, 0), m_buttonTransitionOutCurve, gt.TotalGameTime, m_buttonTransitionDuration);
            }
            else
            {
                m_buttonNoteDown.Show(new Vector2(150, 0), m_buttonTransitionInCurve, gt.TotalGameTime, m_buttonTransitionDuration);
                m_buttonNoteUp.Show(new Vector2(150, 0), m_buttonTransitionInCurve, gt.TotalGameTime, m_buttonTransitionDuration);
                m_buttonOctaveDown.Show(new Vector2(IsLandscape() ? 150 : -150, 0), m_buttonTransitionInCurve, gt.TotalGameTime, m_buttonTransitionDuration);
                m_buttonOctaveUp.Show(new Vector2(IsLandscape() ? 150 : -150, 0), m_buttonTransitionInCurve, gt.TotalGameTime, m_buttonTransitionDuration);
            }

            // The root key only matters for just temperament, so its combo is only shown then.
            if ((int)Temperament.Just == m_comboTemperament.CurrentSelection)
            {
                m_comboRoot.Show(new Vector2(0, 60), m_buttonTransitionInCurve, gt.TotalGameTime, m_buttonTransitionDuration);
            }
            else
            {
                m_comboRoot.Hide(new Vector2(0, 60), m_buttonTransitionOutCurve, gt.TotalGameTime, m_buttonTransitionDuration);
            }
        }

        /// <summary>
        /// Set on the first Update after 500 ms of game time. Until then UpdateButtonStates stays
        /// inert.
        /// </summary>
        private bool doneFirstUpdate = false;
        /// <summary>
        /// Running total of vertical drag movement in pixels, reset after each note step and at
        /// DragComplete.
        /// </summary>
        private float dragDistance;

        /// <summary>
        /// Slides in the controls that are always visible. The flag must be set before
        /// UpdateButtonStates is called, or that call would return without showing the rest.
        /// </summary>
        private void OnFirstUpdate(GameTime gt)
        {
            m_comboTemperament.Show(new Vector2(0, 60), m_buttonTransitionInCurve, gt.TotalGameTime, m_buttonTransitionDuration);
            m_buttonAutoTune.Show(new Vector2(-150, 0), m_buttonTransitionInCurve, gt.TotalGameTime, m_buttonTransitionDuration);
            m_buttonHelp.Show(new Vector2(0, 60), m_buttonTransitionInCurve, gt.TotalGameTime, m_buttonTransitionDuration);
            doneFirstUpdate = true;
            UpdateButtonStates(gt);
        }

        /// <summary>
        /// The auto-tune button is a toggle. Refreshing the states either slides the manual
        /// controls in or hides them, and the new choice is saved.
        /// </summary>
        void m_buttonAutoTune_SelectionChanged(BaseControl control, Vector2 p)
        {
            UpdateButtonStates(m_lastUpdateGameTime);
            SaveSettings();
        }

        // Setup

        private void InitializeCapturer()
        {
            // If the microphone fails to start, the error text is kept on the capturer object and
            // the capturer is dropped. With no capturer, InitializeAnalyzer builds no analyzer and
            // Update skips all audio work.
            m_audioCapturer = new XnaMicrophoneAudioCapturer();
            try
            {
                m_audioCapturer.Start();
            }
            catch (Exception e)
            {
                m_audioCapturer.StatusMessage = e.Message;
                m_audioCapturer.Dispose();
                m_audioCapturer = null;
            }
        }

        /// <summary>
        /// Needs a running capturer, because the analyzer is sized from its sample rate and buffer
        /// size.
        /// </summary>
        private void InitializeAnalyzer()
        {
            if (m_audioCapturer != null)
            {
                // The last argument divides NotifySize by SampleSize/8 with integer division. For
                // a SampleSize of 16 that halves it, so a NotifySize of 3200 gives 1600.
                m_audioAnalyzer = new AudioAnalyzer(m_audioCapturer.SamplesPerSecond, harmonicCount, 32, initialWheelFrequency, strobeBarWidth, m_audioCapturer.NotifySize / (m_audioCapturer.SampleSize / 8));
                UpdateViewMode();
            }
        }

        /// <summary>
        /// Uses the content manager and graphics device, so it must run after the game has a
        /// GraphicsDevice, as it does from OnActivated.
        /// </summary>
        private void InitializeRenderer()
        {
            m_renderer = new XnaAudioDataRenderer(Content, GraphicsDevice);
        }

        // settings

        private void LoadSettings()
        {
            // Restores the view mode, cycle count and state.xml fields. Any exception stops the
            // rest of the load silently, but the settings are still marked as loaded and written
            // back, so a bad file is replaced by the current state.
            try
            {
                if (IsolatedStorageSettings.ApplicationSettings.Contains("ViewMode"))
                {
                    // The view mode is applied right away if the analyzer and renderer exist.
                    m_currentViewMode = (ViewModes)IsolatedStorageSettings.ApplicationSettings["ViewMode"];
                    UpdateViewMode();
                }
                if (IsolatedStorageSettings.ApplicationSettings.Contains("CycleCount"))
                {
                    m_viewModeCycleCount = (int)IsolatedStorageSettings.ApplicationSettings["CycleCount"];
                }
                // state.xml holds a single StrobeTunerSettings element whose attributes are read
                // by position. Each step moves to the next attribute and accepts it only if both
                // the name and the value parse, so the order must match the one written by
                // SaveSettings.
                using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    if (store.FileExists("state.xml"))
                    {
                        using (IsolatedStorageFileStream fileStream = store.OpenFile("state.xml", System.IO.FileMode.Open))
                        {
                            // if the file is corrupt etc it will barf
                            string data = "";
                            using (StreamReader reader = new StreamReader(fileStream))
                            {
                                data = reader.ReadToEnd();
                            }
                            if (data == null)
                            {
                                data = "";
                            }
                        }

                        using (IsolatedStorageFileStream fileStream = store.OpenFile("state.xml", System.IO.FileMode.Open))
                        {
                            using (XmlReader reader = XmlReader.Create(fileStream))
                            {
                                reader.Read();
                                reader.ReadToFollowing("StrobeTunerSettings");
                                // Moves onto the first attribute of the StrobeTunerSettings
                                // element, which SaveSettings writes as Auto.
                                reader.MoveToFirstAttribute();
                                bool auto = false;
                                if (reader.Name == "Auto" && Boolean.TryParse("" + reader.Value, out auto))
                                {
                                    m_buttonAutoTune.IsSelected = auto;
                                }
                                reader.MoveToNextAttribute();
                                bool equal = true;
                                if (reader.Name == "Equal" && Boolean.TryParse("" + reader.Value, out equal))
                                {
                                    m_comboTemperament.CurrentSelection = (equal) ? (int)Temperament.Equal : (int)Temperament.Just;
                                    // Calls the selection handler directly, so the button text,
                                    // root visibility and wheel frequency follow the restored
                                    // temperament.
                                    m_comboTemperament_SelectionChanged(null, new Vector2(0, 0));
                                }
                                reader.MoveToNextAttribute();
                                int rootKey = 0;
                                if (reader.Name == "RootKey" && Int32.TryParse("" + reader.Value, out rootKey))
                                {
                                    m_comboRoot.CurrentSelection = rootKey;
                                    m_comboRoot_SelectionChanged(null, new Vector2(0, 0));
                                }
                                reader.MoveToNextAttribute();
                                int note;
                                if (reader.Name == "CurrentNote" && Int32.TryParse("" + reader.Value, out note))
                                {
                                    noteName = (AudioAnalyzer.NoteNames)note;
                                }
                                reader.MoveToNextAttribute();
                                int octave;
                                if (reader.Name == "CurrentOctave" && Int32.TryParse("" + reader.Value, out octave))
                                {
                                    currentOctave = octave;
                                }
                                // Applies the restored note and octave in one step. SetFrequency
                                // ignores the pair if the resulting frequency is out of range.
                                SetFrequency(noteName, currentOctave);
                                reader.MoveToNextAttribute();
                                bool showSpectro = true;
                                if (reader.Name == "ShowSpectro")
                                {
                                    bool.TryParse("" + reader.Value, out showSpectro);
                                }
                                reader.MoveToNextAttribute();
                                int temp7 = 0;
                                // A first run has no file, so the count stays 0 until the file
                                // written at the end of this load is read on a later launch.
                                if (reader.Name == "LaunchCount" && Int32.TryParse("" + reader.Value, out temp7))
                                {
                                    m_launchCount = temp7;
                                    // A later activation in the same process reloads the file but
                                    // does not count as another launch.
                                    if (!m_launchCountIncremented)
                                    {
                                        ++m_launchCount;
                                        m_launchCountIncremented = true;
                                    }
                                }
                                // Makes the restored auto-tune and temperament choices visible.
                                // Before the first update this call returns at once, and
                                // OnFirstUpdate refreshes the states later.
                                UpdateButtonStates(m_lastUpdateGameTime);
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            // Setting the flag before saving lets SaveSettings write state.xml even when the load
            // failed.
            m_bSettingsLoaded = true;
            SaveSettings();
        }

        /// <summary>
        /// Writes the view mode and cycle count to ApplicationSettings and the remaining state to
        /// state.xml. It is skipped until LoadSettings has run, and any failure is ignored.
        /// </summary>
        private void SaveSettings()
        {
            if (!m_bSettingsLoaded)
            {
                return;
            }
            try
            {
                IsolatedStorageSettings.ApplicationSettings["ViewMode"] = m_currentViewMode;
                IsolatedStorageSettings.ApplicationSettings["CycleCount"] = m_viewModeCycleCount;
                using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    // FileMode.Create truncates an existing state.xml, so every save replaces the
                    // whole file.
                    using (IsolatedStorageFileStream fileStream = store.OpenFile("state.xml", System.IO.FileMode.Create))
                    {
                        using (XmlWriter writer = XmlWriter.Create(fileStream))
                        {
                            writer.WriteStartDocument();
                            writer.WriteStartElement("StrobeTunerSettings");
                            // The attribute order here is the order LoadSettings expects; adding
                            // or moving an attribute needs the same change there.
                            writer.WriteAttributeString("Auto", m_buttonAutoTune.IsSelected.ToString());
                            writer.WriteAttributeString("Equal", (m_comboTemperament.CurrentSelection == (int)Temperament.Equal).ToString());
                            writer.WriteAttributeString("RootKey", m_comboRoot.CurrentSelection.ToString());
                            writer.WriteAttributeString("CurrentNote", ((int)noteName).ToString());
                            writer.WriteAttributeString("CurrentOctave", currentOctave.ToString());
                            writer.WriteAttributeString("ShowSpectro", false.ToString());
                            writer.WriteAttributeString("LaunchCount", m_launchCount.ToString());

                            writer.WriteEndElement();
                            writer.WriteEndDocument();
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Builds the audio pipeline in dependency order: capturer, then the analyzer sized from
        /// it, then the renderer. Settings load last, because restoring the note sets the
        /// analyzer's wheel frequency. Runs on every activation, including returning to the app.
        /// </summary>
        protected override void OnActivated(object sender, EventArgs args)
        {
            base.OnActivated(sender, args);
            InitializeCapturer();
            InitializeAnalyzer();
            InitializeRenderer();
            LoadSettings();
            // Disabling user idle detection stops the phone from locking the screen for lack of
            // touch input while it is listening.
            PhoneApplicationService.Current.UserIdleDetectionMode = IdleDetectionMode.Disabled;
        }

        /// <summary>
        /// Saves first, while the controls and note still hold current values, then releases the
        /// audio objects. OnActivated rebuilds all of them.
        /// </summary>
        protected override void OnDeactivated(object sender, EventArgs args)
        {
            SaveSettings();
            base.OnDeactivated(sender, args);
            // With the renderer and analyzer set to null, Update and Draw skip the audio and
            // strobe work until the next activation.
            m_renderer = null;
            m_audioAnalyzer = null;
            if (m_audioCapturer != null)
            {
                m_audioCapturer.Dispose();
            }
            m_audioCapturer = null;
        }

        protected override void OnExiting(object sender, ExitingEventArgs args)
        {
            base.OnExiting(sender, args);
        }

        protected override void LoadContent()
        {
            // Create a new SpriteBatch, which can be used to draw textures.
            spriteBatch = new SpriteBatch(GraphicsDevice);
            // Controls draw through this shared batch, inside the Begin/End pair in Draw.
            BaseControl.GlobalSpriteBatch = spriteBatch;

            base.LoadContent();
        }

        /// <summary>
        /// Allows the game to run logic such as updating the world,
        /// checking for collisions, gathering input, and playing audio.
        /// </summary>
        /// <param name="gameTime">Provides a snapshot of timing values.</param>
        protected override void Update(GameTime gameTime)
        {
            // The first-update work waits until half a second of game time has passed, so the
            // control slides start after the first frames.
            if (!doneFirstUpdate && gameTime.TotalGameTime > new TimeSpan(0, 0, 0, 0, 500))
            {
                doneFirstUpdate = true;
                OnFirstUpdate(gameTime);
            }

            // Stored before input handling, so click handlers that pass m_lastUpdateGameTime get
            // this frame's time.
            m_lastUpdateGameTime = gameTime;

            // help
            UpdateHelpUi(gameTime);

            // trial
            UpdateTrialState(gameTime);

            HandleInput(gameTime);

            // Update the audio
            if (m_audioCapturer != null && !m_audioCapturer.Capturing)
            {
                // A capturer that has stopped capturing is disposed and dropped for the rest of
                // this activation, and analysis stops with it.
                m_audioCapturer.Dispose();
                m_audioCapturer = null;
            }

            // Analysis pauses while the purchase flow is active, so the wheel and the smoothed
            // value hold their last state.
            if (m_audioCapturer != null && m_audioAnalyzer != null && !m_bShowingPurchaseUi)
            {
                m_audioCapturer.UpdateBuffers();
                // Processes a block whenever either aligned or raw sample data is ready.
                if (m_audioCapturer.AlignedDataReady || m_audioCapturer.RawDataReady)
                {
                    m_audioAnalyzer.ProcessUnalignedWaveformData(m_audioCapturer);

                    // Audioanalyzer.SpectroData has new info
                    // check wheel frequency vs. calculated frequency
                    bool changedNote = false;
                    // A null SpectroData means no spectrum is available yet, so the note tracking
                    // and the out-of-tune value are left alone.
                    if (m_audioAnalyzer.SpectroData != null)
                    {                        
                        double oldFrequency = actualFrequency.Value;
                        
                        // The search is centered on the current wheel frequency; the previous
                        // Value is kept above to detect a jump.
                        actualFrequency = m_audioAnalyzer.GuessFrequency(m_audioAnalyzer.WheelFrequency);

                        // stability - when we changed frequency too often for small changes,
                        // we don't want to be changing the note as that will disrupt the whole UI
                        if (m_buttonAutoTune.IsSelected && actualFrequency.Key > 0.0)
                        {
                            // Normally a new note may be taken once 500 ms have passed since the
                            // last change. A rise of more than 10% uses the short interval
                            // instead; with an old Value of 100, a new Value above 110 qualifies.
                            if ((gameTime.TotalGameTime - lastNoteChange > TimeSpan.FromMilliseconds(m_frequencyUpdateIntervalLong))
                                || (actualFrequency.Value > oldFrequency * 1.1 && (gameTime.TotalGameTime - lastNoteChange > TimeSpan.FromMilliseconds(m_frequencyUpdateIntervalShort))))
                            {
                                int localOctave;
                                AudioAnalyzer.NoteNames localNote;
                                // In Just temperament the root key changes which note frequencies
                                // count as nearest.
                                double newFrequency = AudioAnalyzer.FindNearestNoteFrequency(actualFrequency.Key, out localNote, out localOctave, m_isEqualTempered, (AudioAnalyzer.NoteNames)m_comboRoot.CurrentSelection);
                                // A result of 0.0 means no note was found, and the current note
                                // stays.
                                if (newFrequency != 0.0)
                                {
                                    noteName = localNote;
                                    currentOctave = localOctave;
                                    m_audioAnalyzer.WheelFrequency = newFrequency;
                                    lastNoteChange = gameTime.TotalGameTime;
                                    changedNote = true;
                                }
                            }
                        }

                        // Measured against the wheel frequency, which may have just been retuned
                        // above.
                        double localOutOfTuneAmount = m_audioAnalyzer.GetOutOfTuneAmount(m_audioAnalyzer.WheelFrequency);
                        int outOfTuneInertia = 1; // inversely proportional to smoothness... will still lock immediately for perceived new note specified

                        // With an inertia of 1 the value is the average of the new reading and the
                        // previous one: readings of 0.0 after 0.4 give 0.2, then 0.1. A note
                        // change skips the averaging so the display locks at once.
                        double predictedOutOfTuneAmount = changedNote ? localOutOfTuneAmount : ((localOutOfTuneAmount + outOfTuneInertia * outOfTuneAmount) / (outOfTuneInertia + 1.0));
                        outOfTuneAmount = predictedOutOfTuneAmount;
                        m_audioAnalyzer.DebugDumpSpectrum();

                    }
                }
            }

            base.Update(gameTime);
        }

        /// <summary>
        /// Steps to the next view mode, wrapping from the last real mode back to LedCircle, then
        /// saves and applies it. For example, LedCircleWithData (8) steps to 9, which is
        /// InvalidLast, and wraps to 0.
        /// </summary>
        private void CycleViewMode()
        {
            int m = (int)m_currentViewMode;
            ++m;
            // InvalidLast is never stored as the current mode.
            if (m >= (int)ViewModes.InvalidLast)
            {
                m = 0;
            }
            m_currentViewMode = (ViewModes)m;
            ++m_viewModeCycleCount;
            SaveSettings();
            UpdateViewMode();
        }

        /// <summary>
        /// Pushes the current view mode to the renderer and sets up the analyzer for it. It only
        /// acts when the mode has changed and both the analyzer and renderer exist. A call made
        /// before they exist changes nothing, and a later call applies the mode.
        /// </summary>
        private void UpdateViewMode()
        {
            // Because m_lastViewMode starts at InvalidLast, the first call with both objects
            // present always applies the mode.
            if (m_currentViewMode != m_lastViewMode && m_audioAnalyzer != null && m_renderer != null)
            {
                // this only happens on change

                m_renderer.ViewMode = m_currentViewMode;
                m_lastViewMode = m_currentViewMode;

                // overiding all
                m_audioAnalyzer.StrobeLightType = AudioAnalyzer.StrobeLightTypes.Variable;
                // Every mode starts from the same defaults: one harmonic, a strobe width of 64, a
                // tick width of 1, a wheel multiplier of 1 and no spectrogram. The switch then
                // changes only what differs, so one mode's settings cannot carry over into the
                // next.
                m_audioAnalyzer.HarmonicBandMode = AudioAnalyzer.HarmonicBandModes.Overtone;
                m_audioAnalyzer.StrobeTickWidth = 1;
                m_audioAnalyzer.StrobeWidth = 64;
                m_audioAnalyzer.HarmonicCount = 1;
                m_audioAnalyzer.WheelMultiplier = 1.0;
                SpectrogramMode = SpectrogramDisplayMode.None;

                // Modes without a case, such as LedCircle's neighbours not listed, keep the
                // defaults set above.
                switch (m_currentViewMode)
                {
                    default:
                        break;
                    case ViewModes.LedCircle:
                        {
                            m_audioAnalyzer.StrobeWidth = 32;
                        }
                        break;
                    case ViewModes.LedCircleWithData:
                        {
                            m_audioAnalyzer.StrobeWidth = 32;
                        }
                        break;
                    case ViewModes.LedStrip:
                        {
                            m_audioAnalyzer.StrobeWidth = 32;
                        }
                        break;
                    case ViewModes.LedStack:
                        {
                            m_audioAnalyzer.StrobeWidth = 144;
                        }
                        break;
                    case ViewModes.ClassicFundamental:
                        {
                            m_audioAnalyzer.StrobeTickWidth = 2;
                        }
                        break;
                    case ViewModes.ClassicFiveBands:
                        {
                            m_audioAnalyzer.StrobeWidth = 128;
                            m_audioAnalyzer.StrobeTickWidth = 2;
                            m_audioAnalyzer.HarmonicCount = 5;
                        }
                        break;
                    case ViewModes.ClassicEightBands:
                        {
                            m_audioAnalyzer.StrobeWidth = 128;
                            m_audioAnalyzer.StrobeTickWidth = 2;
                            m_audioAnalyzer.HarmonicCount = 8;
                        }
                        break;
                    case ViewModes.ClassicWithSpectrogram:
                        {
                            SpectrogramMode = SpectrogramDisplayMode.Roll;
                        }
                        break;
                    case ViewModes.ClassicWithSpectrochart:
                        {
                            SpectrogramMode = SpectrogramDisplayMode.Chart;
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// The Back button first closes whichever combo menu is open, and only exits when none is.
        /// Gestures go to the controls first. An unhandled tap on the strobe area cycles the view
        /// mode, and flicks and vertical drags change the octave or note when auto-tune is off.
        /// </summary>
        private void HandleInput(GameTime gt)
        {
            if (GamePad.GetState(PlayerIndex.One).Buttons.Back == ButtonState.Pressed)
            {
                if (m_comboRoot.ComboMenu.Visible)
                {
                    m_comboRoot.ComboMenu.HideMenu(gt.TotalGameTime);
                }
                else if (m_comboTemperament.ComboMenu.Visible)
                {
                    m_comboTemperament.ComboMenu.HideMenu(gt.TotalGameTime);
                }
                else
                {
                    Exit();
                }
            }

            // Drains every queued gesture in this frame, so none are left for the next one.
            if (TouchPanel.IsGestureAvailable)
            {
                while (TouchPanel.IsGestureAvailable)
                {
                    GestureSample gestureSample = TouchPanel.ReadGesture();

                    // HandleGesture returns false when no control used the gesture; only then does
                    // a tap count as a tap on the strobe.
                    if (!m_controlManager.HandleGesture(gestureSample, gt))
                    {
                        // Uses m_rectStrobe as the hit area, which FixControlPositions keeps
                        // matched to the strobe's position in the current orientation.
                        if (gestureSample.GestureType == GestureType.Tap && m_rectStrobe.Contains(new Point((int)gestureSample.Position.X, (int)gestureSample.Position.Y)))
                        {
                            CycleViewMode();
                        }
                    }

                    // Flick and drag handling runs whether or not a control used the gesture. The
                    // button handlers also check auto-tune themselves.
                    if (!m_buttonAutoTune.IsSelected)
                    {
                        // An upward flick (negative Y) raises the octave; a downward flick lowers
                        // it.
                        if (gestureSample.GestureType == GestureType.Flick)
                        {
                            if (gestureSample.Delta.Y < 0)
                            {
                                m_buttonOctaveUp_ButtonClicked(null, new Vector2(0, 0));
                            }
                            else if (gestureSample.Delta.Y > 0)
                            {
                                m_buttonOctaveDown_ButtonClicked(null, new Vector2(0, 0));
                            }
                        }
                        else if (gestureSample.GestureType == GestureType.VerticalDrag)
                        {
                            // Deltas build up until the total passes 50 pixels, which gives one
                            // note step and resets the total. For example, -20, -20 and -15 add up
                            // to -55, which steps the note up once.
                            dragDistance += gestureSample.Delta.Y;
                            if (Math.Abs(dragDistance) > 50)
                            {
                                dragDistance = 0;
                                // The direction comes from the latest delta, not the sign of the
                                // total.
                                if (gestureSample.Delta.Y < 0)
                                {
                                    m_buttonNoteUp_ButtonClicked(null, new Vector2(0, 0));
                                }
                                else if (gestureSample.Delta.Y > 0)
                                {
                                    m_buttonNoteDown_ButtonClicked(null, new Vector2(0, 0));
                                }
                            }
                        }
                        else if (gestureSample.GestureType == GestureType.DragComplete)
                        {
                            // A finished drag starts the next one from zero, so leftover distance
                            // does not carry into it.
                            dragDistance = 0;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// This is called when the game should draw itself.
        /// </summary>
        /// <param name="gameTime">Provides a snapshot of timing values.</param>
        protected override void Draw(GameTime gameTime)
        {
            // Clears to black every frame, so while help or the purchase flow is showing, only the
            // cleared screen is drawn behind the Guide.
            GraphicsDevice.Clear(Color.Black);

            spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend);

            // media not in front of help text
            if (m_renderer != null && m_bShowingPurchaseUi == false && m_bShowingHelpUi == false)
            {
                // Drawing waits until FixControlPositions has produced the rectangles that
                // RenderAll uses.
                if (m_sizesInited)
                {

                    // without a microphone there is no analyzer: the controls are drawn alone
                    if (m_audioAnalyzer != null)
                    {
                        m_renderer.RenderAll(
                            m_audioAnalyzer,
                            GraphicsDevice,
                            noteName,
                            m_audioAnalyzer.WheelFrequency,
                            outOfTuneAmount,
                            spriteBatch,
                            currentOctave,
                            m_rectStrobe,
                            m_rectTunerDisplay,
                            m_rectNoteName,
                            m_rectFrequency
                            );
                    }

                    // base.Draw runs inside this branch, so game components are drawn into the
                    // open sprite batch and are skipped while help or the purchase flow is
                    // showing.
                    base.Draw(gameTime);
                }
            }

            // Ends the batch that all strobe and control drawing went into, including what
            // base.Draw added.
            spriteBatch.End();
        }
    }
}

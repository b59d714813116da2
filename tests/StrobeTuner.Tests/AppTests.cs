/*
 * What the program does, each through the program as a user starts it, with the microphone,
 * touch-screen and Back-key stand-ins, then the rules they rest on.
 */
using System;
using System.Linq;
using System.Threading;
using Microsoft.Xna.Framework;
using Xunit;
using static StrobeTuner.AudioAnalyzer;

namespace StrobeTuner.Tests
{
    /// <summary>
    /// DisableParallelization keeps this collection from running alongside any other, and xUnit
    /// runs the tests within a collection one at a time, so no two tuner tests overlap.
    /// </summary>
    [CollectionDefinition("Tuner", DisableParallelization = true)]
    public class TunerCollection
    {
    }

    [Collection("Tuner")]
    public class AppTests
    {
        private static string Manual(NoteNames note, int octave, int launchCount = 1)
        {
            // Auto False gives manual tuning on the given note, stored as its enum value, and
            // octave; LaunchCount defaults to 1, which the trial test raises.
            return "Auto=\"False\" Equal=\"True\" RootKey=\"0\" CurrentNote=\"" + (int)note + "\" CurrentOctave=\"" + octave + "\" ShowSpectro=\"False\" LaunchCount=\"" + launchCount + "\"";
        }

        private static Color At(Color[] screen, int x, int y)
        {
            // The screen is 480 pixels wide and stored row by row, so (263, 470) is element 470 *
            // 480 + 263 = 225863.
            return screen[y * 480 + x];
        }

        /// <summary>
        /// Whether anything but black is drawn in the rectangle.
        /// </summary>
        private static bool Drawn(Color[] screen, int x, int y, int width, int height)
        {
            // Stops at the first non-black pixel, so a pass shows only that something is drawn
            // there, not what.
            for (int j = y; j < y + height; j++)
            {
                for (int i = x; i < x + width; i++)
                {
                    if (At(screen, i, j) != Color.Black)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Opens the combo's menu and taps an item: the menu opens upwards, ending at the combo's
        /// top (725), white around and between its items, so its left margin shows where it starts.
        /// </summary>
        private static void TapItem(Tuner tuner, int comboX, int menuLeft, int item, int items)
        {
            // 749 is the middle row of the 48-pixel combos drawn from y 725.
            tuner.Tap(comboX, 749);
            Color[] screen = tuner.Screen();
            int top = 724;
            // Starting just above the combo, climbs the column one right of the menu's left edge
            // while the row above is still white, stopping on the menu's top row.
            while (At(screen, menuLeft + 1, top - 1) == Color.White)
            {
                top--;
            }
            // The menu's 725 - top rows, less 2-pixel margins at top and bottom and a 3-pixel gap
            // between items, shared among the items: top 625 with 2 items gives (100 - 4 - 3) / 2
            // = 46.
            int height = (725 - top - 4 - 3 * (items - 1)) / items;
            // Past the top margin, past the earlier items and their gaps, then half a height: item
            // 1 in that example is 625 + 2 + 49 + 23 = 699.
            tuner.Tap(comboX, top + 2 + item * (height + 3) + height / 2);
        }

        [Fact]
        public void StartShowsTheTunerAndItsControls()
        {
            using (Tuner tuner = new Tuner())
            {
                Color[] screen = tuner.Screen();
                Assert.True(Drawn(screen, 10, 10, 460, 430), "strobe");
                Assert.True(Drawn(screen, 0, 450, 480, 50), "meter");
                Assert.True(Drawn(screen, 167, 506, 155, 155), "note name");
                Assert.True(Drawn(screen, 167, 670, 155, 30), "frequency");
                Assert.True(Drawn(screen, 45, 570, 110, 50), "auto");
                Assert.True(Drawn(screen, 195, 725, 90, 48), "temperament");
                Assert.True(Drawn(screen, 425, 725, 48, 48), "help");
            }
        }

        [Fact]
        public void AutoTuningReadsC4ALittleSharpSteadily()
        {
            using (Tuner tuner = new Tuner())
            {
                Color[] screen = tuner.Screen();
                // A meter pixel 23 right of the screen's centre column must be drawn and the
                // centre column itself not.
                Assert.NotEqual(Color.Black, At(screen, 263, 470));
                Assert.Equal(Color.Black, At(screen, 240, 470));
                for (int i = 0; i < 5; i++)
                {
                    tuner.Tap(240, 220);
                    Assert.Equal(((int)NoteNames.C).ToString(), tuner.Saved("CurrentNote"));
                    Assert.Equal("4", tuner.Saved("CurrentOctave"));
                }
            }
        }

        [Fact]
        public void ManualNoteStepsWithButtonsAndDrag()
        {
            using (Tuner tuner = Tuner.Installed(Manual(NoteNames.B, 3)))
            {
                // (390, 542) steps the note up and B3 becomes C4, so the step carries into the
                // octave; (390, 647) steps back down to B3.
                tuner.Tap(390, 542);
                Assert.Equal("0", tuner.Saved("CurrentNote"));
                Assert.Equal("4", tuner.Saved("CurrentOctave"));
                tuner.Tap(390, 647);
                Assert.Equal("11", tuner.Saved("CurrentNote"));
                Assert.Equal("3", tuner.Saved("CurrentOctave"));
                // A drag of ten points upwards from y 400 in 12-pixel steps, 108 pixels in all,
                // takes B to C.
                tuner.Touch(Enumerable.Range(0, 10).Select(i => new Point(240, 400 - 12 * i)).ToArray());
                Assert.Equal("0", tuner.Saved("CurrentNote"));
            }
        }

        [Theory]
        [InlineData((int)NoteNames.B, 8, 542)]
        [InlineData((int)NoteNames.A, 0, 647)]
        public void ManualNoteStopsAtTheEnds(int note, int octave, int y)
        {
            using (Tuner tuner = Tuner.Installed(Manual((NoteNames)note, octave)))
            {
                // Stepping past an end leaves the note unchanged: up from B8 and down from A0.
                tuner.Tap(390, y);
                tuner.Tap(240, 220);
                Assert.Equal(note.ToString(), tuner.Saved("CurrentNote"));
                Assert.Equal(octave.ToString(), tuner.Saved("CurrentOctave"));
            }
        }

        [Fact]
        public void ManualOctaveStepsWithButtonsAndFlick()
        {
            using (Tuner tuner = Tuner.Installed(Manual(NoteNames.A, 4)))
            {
                tuner.Tap(95, 530);
                Assert.Equal("5", tuner.Saved("CurrentOctave"));
                // A flick of 40 lowers the octave and one of -40 raises it.
                tuner.Flick(240, 200, 40);
                Assert.Equal("4", tuner.Saved("CurrentOctave"));
                tuner.Flick(240, 240, -40);
                Assert.Equal("5", tuner.Saved("CurrentOctave"));
                tuner.Tap(95, 660);
                Assert.Equal("4", tuner.Saved("CurrentOctave"));
            }
        }

        [Theory]
        [InlineData((int)NoteNames.C, 1, 660, 1)]
        [InlineData((int)NoteNames.As, 1, 660, 0)]
        [InlineData((int)NoteNames.A, 0, 660, 0)]
        [InlineData((int)NoteNames.C, 9, 530, 9)]
        public void ManualOctaveKeepsItsRange(int note, int octave, int y, int expected)
        {
            using (Tuner tuner = Tuner.Installed(Manual((NoteNames)note, octave)))
            {
                // (95, 660) steps the octave down and (95, 530) up; a step that would leave the
                // note below A0 or go past octave 9 is refused: C1 stays 1, while A#1 drops to 0.
                tuner.Tap(95, y);
                Assert.Equal(expected.ToString(), tuner.Saved("CurrentOctave"));
            }
        }

        [Fact]
        public void TemperamentSwitchesToJustIntonationOnARootKey()
        {
            using (Tuner tuner = new Tuner())
            {
                // (329, 749) is where the root key combo appears; it is black while equal
                // temperament is chosen.
                Assert.Equal(Color.Black, At(tuner.Screen(), 329, 749));
                // Item 1 of the temperament combo's two items, its menu's left edge at x 145,
                // turns on just intonation; the wait after lets the root key combo finish showing.
                TapItem(tuner, 240, 145, 1, 2);
                Assert.Equal("False", tuner.Saved("Equal"));
                Thread.Sleep(500);
                Assert.NotEqual(Color.Black, At(tuner.Screen(), 329, 749));
                TapItem(tuner, 329, 305, (int)NoteNames.A, 12);
                Assert.Equal(((int)NoteNames.A).ToString(), tuner.Saved("RootKey"));
            }
        }

        [Fact]
        public void TapOnTheStrobeCyclesNineViewModesAndTheTipGoes()
        {
            using (Tuner tuner = new Tuner())
            {
                for (int i = 1; i <= 9; i++)
                {
                    Color[] screen = tuner.Screen();
                    bool tip = false;
                    // The tip is sought along row 6 of the leftmost 150 columns; it must be there
                    // for the first five screens and gone from the sixth on.
                    for (int x = 0; x < 150; x++)
                    {
                        tip |= At(screen, x, 6) != Color.Black;
                    }
                    Assert.Equal(i <= 5, tip);
                    tuner.Tap(240, 220);
                    // After tap i the mode is i % 9, so the ninth tap brings back mode 0, and
                    // CycleCount counts all nine taps.
                    Assert.Equal(((StrobeTunerApp.ViewModes)(i % 9)).ToString(), tuner.Setting("ViewMode"));
                }
                Assert.Equal("9", tuner.Setting("CycleCount"));
            }
        }

        [Fact]
        public void LedModesDrawInSilence()
        {
            int frequency = Tone.Frequency;
            // Tone is shared by the collection's tests, so its frequency is restored in finally
            // even when an assertion fails.
            Tone.Frequency = 0;
            try
            {
                using (Tuner tuner = new Tuner())
                {
                    tuner.Tap(240, 220);
                    tuner.Tap(240, 220);
                    Thread.Sleep(1000);
                    // After two taps (LedStack) and a second without sound, the program must still
                    // be running.
                    Assert.False(tuner.WaitForExit(0));
                    Assert.Equal(StrobeTunerApp.ViewModes.LedStack.ToString(), tuner.Setting("ViewMode"));
                }
            }
            finally
            {
                Tone.Frequency = frequency;
            }
        }

        [Fact]
        public void HelpShowsAndOpensOnlineHelp()
        {
            using (Tuner tuner = new Tuner())
            {
                // The returned thread answers the dialogs with this title; the second help tap
                // must not open the page again, since the URL must appear exactly once, Split
                // giving two parts.
                Thread answers = Tuner.Answer(StrobeTunerStrings.HelpMessageTitle, 1, 0);
                tuner.Tap(449, 749);
                Thread.Sleep(1000);
                Assert.Contains("WebBrowserTask: " + StrobeTunerStrings.OnlineHelpUrl, tuner.Output);
                tuner.Tap(449, 749);
                Assert.True(answers.Join(10000));
                Thread.Sleep(500);
                Assert.Equal(2, tuner.Output.Split(StrobeTunerStrings.OnlineHelpUrl).Length);
            }
        }

        [Fact]
        public void TrialPromptComesBackAfterBuyAndExitQuits()
        {
            // A launch count of 15 brings up the trial prompt; after two answers the program must
            // exit by itself within a minute, and its output must mention Marketplace.
            using (Tuner tuner = Tuner.Installed(Manual(NoteNames.A, 4, 15)))
            {
                Thread answers = Tuner.Answer(StrobeTunerStrings.TrialMessageTitle, 0, 1);
                Assert.True(tuner.WaitForExit(60000));
                Assert.True(answers.Join(1000));
                Assert.Contains("Marketplace", tuner.Output);
            }
        }

        [Fact]
        public void SettingsComeBackAtTheNextLaunch()
        {
            string home;
            using (Tuner tuner = new Tuner())
            {
                // Turns auto off, picks just intonation with root D, then steps the note up and
                // the octave down; the C#3 asserted later shows the manual note began at C4.
                tuner.Tap(100, 595);
                TapItem(tuner, 240, 145, 1, 2);
                Thread.Sleep(500);
                TapItem(tuner, 329, 305, (int)NoteNames.D, 12);
                tuner.Tap(390, 542);
                tuner.Tap(95, 660);
                // One strobe tap gives view mode 1 before quitting; the home is then handed on to
                // the second launch.
                tuner.Tap(240, 220);
                tuner.Quit();
                home = tuner.Home;
                tuner.Home = null;
            }
            using (Tuner tuner = new Tuner(home))
            {
                tuner.Tap(240, 220);
                Assert.Equal("False", tuner.Saved("Auto"));
                Assert.Equal("False", tuner.Saved("Equal"));
                Assert.Equal(((int)NoteNames.D).ToString(), tuner.Saved("RootKey"));
                Assert.Equal(((int)NoteNames.Cs).ToString(), tuner.Saved("CurrentNote"));
                Assert.Equal("3", tuner.Saved("CurrentOctave"));
                Assert.Equal("1", tuner.Saved("LaunchCount"));
                // Mode 1 was saved, so the one tap in this launch gives mode 2, LedStack, and
                // CycleCount 2.
                Assert.Equal(StrobeTunerApp.ViewModes.LedStack.ToString(), tuner.Setting("ViewMode"));
                Assert.Equal("2", tuner.Setting("CycleCount"));
            }
        }

        [Fact]
        public void BackClosesAnOpenComboMenuElseQuits()
        {
            using (Tuner tuner = new Tuner())
            {
                tuner.Tap(240, 749);
                // (146, 723) lies inside the left edge of the menu opened above the temperament
                // combo, white while it is open.
                Assert.Equal(Color.White, At(tuner.Screen(), 146, 723));
                tuner.Back();
                // Back with a menu open only closes it: the program must still run half a second
                // later.
                Assert.False(tuner.WaitForExit(500));
                Assert.NotEqual(Color.White, At(tuner.Screen(), 146, 723));
                tuner.Quit();
            }
        }
    }
}

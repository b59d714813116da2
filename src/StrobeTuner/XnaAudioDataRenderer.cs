/*
 * Draws the tuner screen with XNA: a spectrogram band, the strobe, the note name and the in-tune
 * meter. RenderAll is the per-frame entry point. It first calls UpdateAll to rebuild textures and
 * LED tints from the AudioAnalyzer, then draws the spectrogram band, the strobe, the note readout
 * and the dial. StrobeTunerApp.SpectrogramMode chooses the band's form, and ViewMode chooses
 * between the classic strobe texture and one of the LED layouts. State kept between frames lives
 * in fields: the strobe and spectrogram textures, the LED tints, the top-frequency list, and the
 * chart's effect and vertex array.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

namespace StrobeTuner
{
    class XnaAudioDataRenderer
    {
        /// <summary>
        /// textureSpectro is created lazily at 150x50 on the first spectrogram update;
        /// textureStrobe gets a placeholder so UpdateStrobe has one to dispose before recreating
        /// it.
        /// </summary>
        Texture2D textureSpectro = null, textureStrobe = null;
        Texture2D textureUiBackground, textureLeftMeter, textureRightMeter, textureInTune, textureBlank, textureLed, textureHorizontalBar;
        SpriteFont tinyFont, smallFont, giantFont, mediumFont;
        /// <summary>
        /// Divisor for strobe brightness: with auto brightness on it is overwritten with each
        /// harmonic row's peak, otherwise it keeps whatever value it last had, 600 at start.
        /// </summary>
        protected double maxLum = 600;
        protected bool StrobeAutoBrightness = true;
        /// <summary>
        /// Up to six (frequency, power) pairs ordered by frequency, for the LedCircleWithData view;
        /// the two power fields give the range that scales their bars.
        /// </summary>
        private List<KeyValuePair<double, double>> m_topFrequencies;
        private double m_topFrequenciesMaxPower;
        private double m_topFrequenciesMinPower;

        public Color TextColor { get; set; }
        public StrobeTunerApp.ViewModes ViewMode { get; set; }
        private bool IsViewmodeClassic
        {
            get
            {
                // True for any ViewModes member whose name starts with "Classic"; every other mode
                // takes the LED branch in UpdateStrobe and RenderStrobe.
                return ViewMode.ToString().StartsWith("Classic");
            }
        }
        public ColorGradient SpectrogramGradient { get; set; }
        public ColorGradient StrobeGradient { get; set; }
        public ColorGradient StrobeGradientLed { get; set; }

        /// <summary>
        /// One colour per strobe point for the LED views, rebuilt by UpdateStrobe from the first
        /// strobe row only.
        /// </summary>
        private Color[] m_strobeTints;

        /// <summary>
        /// Loads each texture and font by asset name through the content manager; the three
        /// gradients sample the grad_* textures.
        /// </summary>
        public XnaAudioDataRenderer(ContentManager Content, GraphicsDevice g)
        {
            TextColor = Color.White;

            // UI Background
            textureUiBackground = Content.Load<Texture2D>("uibackground");
            textureLeftMeter = Content.Load<Texture2D>("leftmeter");
            textureRightMeter = Content.Load<Texture2D>("rightmeter");
            textureInTune = Content.Load<Texture2D>("intune");

            smallFont = Content.Load<SpriteFont>("SmallFont");
            mediumFont = Content.Load<SpriteFont>("MediumFont");
            giantFont = Content.Load<SpriteFont>("GiantFont");
            tinyFont = Content.Load<SpriteFont>("TinyFont");
            textureBlank = Content.Load<Texture2D>("single_white_pixel");
            textureLed = Content.Load<Texture2D>("led_blank");
            textureHorizontalBar = Content.Load<Texture2D>("horizontal_bar");

            textureSpectro = null;
            textureStrobe = new Texture2D(g, 100, 20);

            SpectrogramGradient = new TextureGradient(Content.Load<Texture2D>("grad_spectro"));
            StrobeGradient = new TextureGradient(Content.Load<Texture2D>("grad_strobe"));
            StrobeGradientLed = new TextureGradient(Content.Load<Texture2D>("grad_strobe_led"));
        }

        private BasicEffect m_effect;
        private VertexPositionColor[] m_vpca;
        private int lastWidth;

        /// <summary>
        /// Turns the analyzer's strobe rows into something RenderStrobe can draw: a texture in
        /// classic modes, or a tint per LED plus the top-frequency list in LED modes.
        /// </summary>
        public void UpdateStrobe(AudioAnalyzer adp, GraphicsDevice g)
        {
            if (IsViewmodeClassic)
            {
                int numPoints = adp.StrobeData[0].Length;
                // Texture layout: one row per strobe row plus two more, numPoints wide; harmonic
                // tex goes to row tex + 1, so row 0 is never written and keeps the default
                // all-zero colour.
                Color[] colors = new Color[numPoints * (adp.StrobeData.Count + 2)];

                int tex = 0;
                for (tex = 0; tex < adp.HarmonicCount; tex++)
                {
                    if (StrobeAutoBrightness)
                    {
                        // Each harmonic is normalised by its own peak, so a weak harmonic shows as
                        // bright as a strong one; e.g. values 2 and 4 with peak 4 map to 0.5 and
                        // 1.0 on the gradient.
                        maxLum = 0;
                        for (int i = 0; i < numPoints; i++)
                        {
                            maxLum = Math.Max(maxLum, adp.StrobeData[tex][i]);
                        }
                    }

                    // A row with no energy has no peak to divide by, so it is painted black
                    // instead.
                    if (maxLum > 0)
                    {
                        for (int i = 0; i < numPoints; i++)
                        {
                            double strobeValue = adp.StrobeData[tex][i] / maxLum;
                            Color col = StrobeGradient.GetColor(strobeValue);
                            colors[(tex + 1) * numPoints + i] = col;
                        }
                    }
                    else
                    {
                        // no data, zero lum
                        for (int i = 0; i < numPoints; i++)
                        {
                            colors[(tex + 1) * numPoints + i] = Color.Black;
                        }
                    }
                }
                // After the loop tex equals HarmonicCount, so this blackens the row just below the
                // last harmonic.
                for (int i = 0; i < numPoints; i++)
                {
                    colors[(tex + 1) * numPoints + i] = Color.Black;
                }
                // The texture is recreated each update because its height follows the strobe row
                // count.
                textureStrobe.Dispose();
                textureStrobe = new Texture2D(g, numPoints, adp.StrobeData.Count + 2);
                textureStrobe.SetData<Color>(colors);
            }
            else
            {
                int numPointsLed = adp.StrobeData[0].Length;
                m_strobeTints = new Color[numPointsLed];
                // LED tints use only the first strobe row, scaled by that row's peak; a zero peak
                // gives value 0 for every LED.
                double maxLumLed = adp.StrobeData[0].Max();
                for (int i = 0; i < numPointsLed; i++)
                {
                    // no data, zero lum, as in the classic modes
                    double strobeValue = maxLumLed > 0 ? adp.StrobeData[0][i] / maxLumLed : 0;
                    m_strobeTints[i] = StrobeGradientLed.GetColor(strobeValue);
                }
                if (ViewMode == StrobeTunerApp.ViewModes.LedCircleWithData &&
                    adp.TopFrequencies != null && adp.TopFrequencies.Count > 0)
                {
                    // The first six entries are taken and then sorted by frequency, so the list
                    // reads low to high.
                    var ordered = adp.TopFrequencies.Take(6).OrderBy(a => a.Key);
                    m_topFrequencies = new List<KeyValuePair<double, double>>();
                    // The bar range comes from the first and last entries of the whole list, not
                    // only the six kept; when no data arrives the previous list stays in place.
                    m_topFrequenciesMaxPower = adp.TopFrequencies.First().Value;
                    m_topFrequenciesMinPower = adp.TopFrequencies.Last().Value;
                    foreach (var item in ordered)
                    {
                        m_topFrequencies.Add(new KeyValuePair<double, double>(item.Key, item.Value));
                    }
                }
            }
        }

        private void RenderTopFrequencies(SpriteBatch spriteBatch, int x, int width, int y, int height)
        {
            // Draws each kept frequency as a label with a bar: labels take the left 30% of the
            // width, bars the rest.
            if (m_topFrequencies != null && m_topFrequencies.Count > 0)
            {
                // Example: height 120 with six entries gives 20 px lines; bars are 18 px high,
                // leaving a 2 px gap.
                int lineHeight = height / m_topFrequencies.Count;
                double powerRange = m_topFrequenciesMaxPower - m_topFrequenciesMinPower;
                int barOffset = (int)(width * 0.3);
                int barX = x + barOffset;
                int barWidth = width - barOffset;

                for (int i = 0; i < m_topFrequencies.Count; i++)
                {
                    var pair = m_topFrequencies[i];
                    // Power is scaled between the min and max fields; e.g. min 10, max 50, value
                    // 30 gives 0.5, a bar half of barWidth. With equal min and max every bar is
                    // full.
                    double power = powerRange > 0 ? (pair.Value - m_topFrequenciesMinPower) / powerRange : 1;
                    spriteBatch.DrawString(tinyFont, m_topFrequencies[i].Key.ToString("0.0"),
                        new Vector2(x, y + i * lineHeight), Color.White);
                    spriteBatch.Draw(textureHorizontalBar, new Rectangle(
                        barX, y + i * lineHeight,
                        (int)(power * barWidth), lineHeight - 2), Color.White);
                }
                // The column header is drawn one line above y.
                spriteBatch.DrawString(tinyFont, " Hz      Strength",
                    new Vector2(x, y - lineHeight), Color.Gray);
            }
        }

        private void RenderStrobe(SpriteBatch spriteBatch, int marginX, int strobeWidth, int strobeY, int strobeHeight)
        {
            // Classic modes stretch the strobe texture over the area and add a 2 px red centre
            // line, inset 50 px from the top and bottom.
            if (IsViewmodeClassic)
            {
                // Standard strobe rendering
                if (textureStrobe != null)
                {
                    spriteBatch.Draw(textureStrobe, new Rectangle(marginX, strobeY, strobeWidth, strobeHeight), Color.White);
                }

                // draw center line
                spriteBatch.Draw(textureBlank, new Rectangle(
                    marginX + (strobeWidth / 2), strobeY + 50,
                    2, strobeHeight - 100), Color.Red);
            }
            else
            {
                // One LED per strobe point; each layout below splits the area by this count.
                int numBars = m_strobeTints.Length;
                switch (ViewMode)
                {
                    case StrobeTunerApp.ViewModes.LedStrip:
                        // Bars use integer widths: 400 px over 64 bars gives 6 px slots with 4 px
                        // bars and a 1 px gap on each side.
                        for (int i = 0; i < numBars; i++)
                        {
                            spriteBatch.Draw(textureBlank, new Rectangle(
                                marginX + i * (strobeWidth / numBars) + 1, strobeY,
                                (strobeWidth / numBars) - 2, strobeHeight), m_strobeTints[i]);
                        }
                        break;
                    case StrobeTunerApp.ViewModes.LedStack:
                        // The grid must be square: 64 points give 8x8, and a count that is not a
                        // perfect square draws nothing here.
                        int dimension = (int)Math.Sqrt(numBars);
                        int dim1 = dimension;
                        int dim2 = dimension;
                        if (((dim1 * dim2) != numBars))
                        {
                            break;
                        }
                        // Tints are taken row by row, so point d1 * dim1 + d2 is row d1, column
                        // d2.
                        for (int d1 = 0; d1 < dim1; d1++)
                        {
                            for (int d2 = 0; d2 < dim2; d2++)
                            {
                                spriteBatch.Draw(textureLed, new Rectangle(
                                    marginX + d2 * (strobeWidth / dim2) + 1, strobeY + d1 * (strobeHeight / dim1) + 1,
                                    (strobeWidth / dim2) - 2, (strobeHeight / dim1) - 2), m_strobeTints[d1 * dim1 + d2]);
                            }
                        }
                        break;
                    case StrobeTunerApp.ViewModes.LedCircle:
                    case StrobeTunerApp.ViewModes.LedCircleWithData:
                        // Circular pulser
                        double incr = Math.PI * 2d / numBars;
                        int cx = marginX + (strobeWidth / 2);
                        int cy = strobeY + (strobeHeight / 2);
                        // LED size is worked out twice: first from the full circle, then again
                        // after pulling the radius in by half an LED so the LEDs stay inside the
                        // area. Example: 400x400 with 32 LEDs gives rad 200 and width 37, then rad
                        // 181.5 and width 33.
                        double rad = (Math.Min(strobeWidth, strobeHeight) / 2d);
                        double len = (Math.PI * 2d * rad);
                        int width = (int)((len / numBars) - 2);
                        rad -= width / 2d; // adjust for led position
                        len = (Math.PI * 2d * rad);
                        width = (int)((len / numBars) - 2);
                        for (int i = 0; i < numBars; i++)
                        {
                            // Angle 0 is at the right of the circle; because screen y grows
                            // downward, the LEDs run clockwise.
                            double angle = i * incr;
                            int cpx = cx + (int)(rad * Math.Cos(angle));
                            int cpy = cy + (int)(rad * Math.Sin(angle));
                            spriteBatch.Draw(textureLed, new Rectangle(cpx - (width / 2), cpy - (width / 2),
                                width, width), m_strobeTints[i]);
                        }

                        if (ViewMode == StrobeTunerApp.ViewModes.LedCircleWithData)
                        {
                            // The frequency list goes in a square of side rad centred on the
                            // circle, inside the ring of LEDs.
                            RenderTopFrequencies(spriteBatch, (int)(cx - rad / 2), (int)rad, (int)(cy - rad / 2), (int)rad);
                        }
                        break;
                }
            }
            // On-screen tip
            if (StrobeTunerApp.m_viewModeCycleCount < 5)
            {
                // The hint disappears once the user has cycled view modes five times.
                spriteBatch.DrawString(tinyFont, "Tap display to change mode", new Vector2(0, 0), Color.White);
            }
        }

        /// <summary>
        /// Scrolls the spectrogram texture up by one row and writes the current spectrum as the new
        /// bottom row, using log-spaced columns.
        /// </summary>
        public void UpdateSpectrogram(AudioAnalyzer adp, GraphicsDevice g)
        {
            if (textureSpectro == null)
            {
                textureSpectro = new Texture2D(g, 150, 50);
            }
            int w = textureSpectro.Width;

            // Do some logarithmic smoothing magic here!
            double maxPower = 0;
            double minPower = 0;
            double[] columnPowers = new double[w];
            // The spectrum data is no longer linear, it goes up to nyquist frequency, but we onl care about low frequencies.
            // So we limit the drawing to 0 .. 10Khz, which is half the data. (other half is pretty much empty)
            double dataLengthForDisplay = 0.5;
            // lastIdx tracks the most recent column filled, so columns skipped between two bins
            // can be interpolated.
            int lastIdx = 0;

            // Only the lower half of the bins is drawn, and bin 0 is skipped.
            for (int j = 1; j < (adp.SpectroData.Length * dataLengthForDisplay); j++)
            {
                // Columns are log spaced: with w = 150 and 1024 bins in play, bin 1 gives
                // log10(1.0088) * 150, which is column 0, and bin 1023 gives log10(9.991) * 150,
                // which is column 149, so idx stays below w.
                int idx = (int)(Math.Log10(1 + (j) * 9 / (adp.SpectroData.Length * dataLengthForDisplay)) * w);
                columnPowers[idx] += adp.SpectroData[j];
                // At low frequencies a bin can jump several columns; the gap is filled linearly
                // between the previous and the current column's power.
                for (int i = lastIdx + 1; i < idx; i++)
                {
                    double ratio = (((double)i - lastIdx) / ((double)idx - lastIdx));
                    columnPowers[i] = columnPowers[lastIdx] + ratio * (columnPowers[idx] - columnPowers[lastIdx]);
                }
                lastIdx = idx;
                // Several bins can add into the same column, so the peak is rechecked after each
                // addition.
                maxPower = Math.Max(maxPower, columnPowers[idx]);
                minPower = Math.Min(minPower, columnPowers[idx]);
            }
            Color[] cols = new Color[textureSpectro.Width * textureSpectro.Height];
            textureSpectro.GetData<Color>(cols);
            // Shifts every row up by one, dropping the top row; the bottom row keeps its old
            // content until it is overwritten.
            Array.Copy(cols, textureSpectro.Width, cols, 0, textureSpectro.Width * textureSpectro.Height - textureSpectro.Width);
            // With a flat spectrum there is no range to scale by, so the previous bottom row is
            // repeated.
            if (maxPower > minPower)
            {
                for (int i = 0; i < w; i++)
                {
                    double d = (columnPowers[i] - minPower) / (maxPower - minPower);
                    // log10(1 + 9d) maps 0 to 0 and 1 to 1 but lifts quiet values: d = 0.1 becomes
                    // about 0.28.
                    d = Math.Log10(1 + d * 9);
                    Color col = SpectrogramGradient.GetColor(d);
                    cols[textureSpectro.Width * textureSpectro.Height - textureSpectro.Width + i] = col;
                }
            }
            textureSpectro.Dispose();
            textureSpectro = new Texture2D(g, textureSpectro.Width, textureSpectro.Height);
            textureSpectro.SetData<Color>(cols);
        }

        // Update all moving parts of the strobe
        private void UpdateAll(AudioAnalyzer adp, GraphicsDevice g)
        {
            // Each part is refreshed only when its data exists; the rolling spectrogram is updated
            // only in Roll mode.
            if (adp != null)
            {
                if (adp.SpectroData != null)
                {
                    if (StrobeTunerApp.SpectrogramMode == SpectrogramDisplayMode.Roll)
                        this.UpdateSpectrogram(adp, g);
                }
                if (adp.StrobeData != null)
                {
                    this.UpdateStrobe(adp, g);
                }
            }
        }

        public void RenderAll(AudioAnalyzer adp, GraphicsDevice g, AudioAnalyzer.NoteNames noteName, double noteFrequency, double outOfTuneAmount, SpriteBatch spriteBatch, int currentOctave, Rectangle rectStrobe, Rectangle rectTunerDisplay, Rectangle rectNoteName, Rectangle rectFrequency)
        {
            // Textures and tints are refreshed before anything is drawn, so this frame shows the
            // current analysis.
            UpdateAll(adp, g);

            // The spectrogram band takes the top 100 px of the strobe area unless it is turned
            // off.
            int yOffsetSpectro = StrobeTunerApp.SpectrogramMode == SpectrogramDisplayMode.None ? 0 : 100;

            if (textureSpectro != null && StrobeTunerApp.SpectrogramMode == SpectrogramDisplayMode.Roll)
            {
                spriteBatch.Draw(textureSpectro, new Rectangle(rectStrobe.X, rectStrobe.Y, rectStrobe.Width, yOffsetSpectro), Color.White);
            }
            else if (StrobeTunerApp.SpectrogramMode == SpectrogramDisplayMode.Chart)
            {
                DrawSpectrogramChart(adp, g, spriteBatch, rectStrobe.X, rectStrobe.Y, rectStrobe.Width, yOffsetSpectro);
            }


            // The strobe gets what remains of the strobe area below the band.
            RenderStrobe(spriteBatch, rectStrobe.X, rectStrobe.Width, rectStrobe.Y + yOffsetSpectro, rectStrobe.Height - yOffsetSpectro);


            // Text strings at the bottom
            DrawNoteName(noteName, noteFrequency, rectNoteName, rectFrequency, spriteBatch, currentOctave);

            // Draw the tuner dial
            DrawTuner(outOfTuneAmount, rectTunerDisplay, spriteBatch);
        }

        /// <summary>
        /// Shows the in-tune badge inside a ±0.06 dead zone; outside it, a meter is revealed on the
        /// flat or sharp side in proportion to how far the value is past the zone.
        /// </summary>
        private void DrawTuner(double outOfTuneAmount, Rectangle rectTunerDisplay, SpriteBatch spriteBatch)
        {
            // InTune
            int screenY = rectTunerDisplay.Y + 5;
            int screenX = rectTunerDisplay.X + (rectTunerDisplay.Width / 2 - textureInTune.Width / 2);
            if (Math.Abs(outOfTuneAmount) < 0.06)
            {
                spriteBatch.Draw(textureInTune, new Vector2(screenX, rectTunerDisplay.Y), Color.White);
            }
            if (outOfTuneAmount < -0.06)
            {
                // Example: -0.30 becomes -0.24 past the zone; with a 200 px meter, 48 px of its
                // right end are drawn so the meter grows leftward from the badge.
                outOfTuneAmount += 0.06;
                // left meter
                int meterWidth = textureLeftMeter.Width;
                int left = screenX - meterWidth;
                int amountToShow = (int)(Math.Min(1, Math.Abs(outOfTuneAmount)) * meterWidth);
                int right = left + (meterWidth - amountToShow);
                // Draw Meter
                spriteBatch.Draw(textureLeftMeter, new Vector2(right, screenY), new Rectangle(meterWidth - amountToShow, 0, amountToShow, textureLeftMeter.Height), Color.White);
            }
            else if (outOfTuneAmount > 0.06)
            {
                outOfTuneAmount -= 0.06;
                // right meter
                int meterWidth = textureRightMeter.Width;
                int left = screenX + textureInTune.Width;
                // The sharp meter is drawn from its left edge, so it grows rightward from the
                // badge's right edge; anything past 1.0 shows the whole meter.
                int amountToShow = (int)(Math.Min(1, outOfTuneAmount) * meterWidth);
                // Draw Meter
                spriteBatch.Draw(textureRightMeter, new Vector2(left, screenY), new Rectangle(0, 0, amountToShow, textureRightMeter.Height), Color.White);
            }
            // The debug readout prints the value after the dead-zone shift.
            if (StrobeTunerApp.ShowDebugInfo)
            {
                spriteBatch.DrawString(smallFont, outOfTuneAmount.ToString("F2"), new Vector2(0, 0), Color.White);
            }
        }

        private void DrawNoteName(AudioAnalyzer.NoteNames noteName, double noteFrequency,
            Rectangle rectNoteName, Rectangle rectFrequency,
            SpriteBatch spriteBatch, int currentOctave)
        {
            // The background texture is tinted with TextColor, the same colour as the text.
            spriteBatch.Draw(textureUiBackground, new Vector2(rectNoteName.X, rectNoteName.Y), this.TextColor);

            int noteX = rectNoteName.X + 3;
            // The note letter sits in a 144 px column; the sharp sign and the octave are
            // right-aligned to that column's edge.
            int charWidth = 144;
            int noteY = rectNoteName.Y - 40;
            string noteString = AudioAnalyzer.NoteNameToString(noteName);
            // The sharp is removed from the giant letter and drawn in the medium font at the
            // column's right edge.
            spriteBatch.DrawString(giantFont, noteString.Replace("#", ""), new Vector2(noteX, noteY), this.TextColor);
            if (noteString.Contains("#"))
            {
                Vector2 size = mediumFont.MeasureString("#");
                spriteBatch.DrawString(mediumFont, "#", new Vector2(noteX + charWidth - size.X, noteY + 40), this.TextColor);
            }
            string octaveString = currentOctave.ToString();
            Vector2 o = mediumFont.MeasureString(octaveString);
            // The octave number goes 120 px below the top of the note text.
            spriteBatch.DrawString(mediumFont, octaveString, new Vector2(noteX + charWidth - o.X, noteY + 120), this.TextColor);

            string noteFreqString = string.Format("{0:F2} Hz", noteFrequency);
            Vector2 stringDimensions = smallFont.MeasureString(noteFreqString);
            // The frequency is centred horizontally in its rectangle with two decimals.
            spriteBatch.DrawString(smallFont, noteFreqString, new Vector2(rectFrequency.X + (rectFrequency.Width / 2 - stringDimensions.X / 2), rectFrequency.Y), this.TextColor);
        }

        /// <summary>
        /// Draws the spectrum as a line strip, with log-spaced x and log-scaled y, inside the given
        /// band.
        /// </summary>
        private void DrawSpectrogramChart(AudioAnalyzer adp, GraphicsDevice gd, SpriteBatch spriteBatch, int X, int Y, int Width, int Height)
        {
            // The effect and vertices are built once and rebuilt when the band width changes;
            // there is one vertex per viewport pixel column.
            if (m_effect == null || m_vpca == null || lastWidth != Width)
            {
                // Init effect
                m_effect = new BasicEffect(gd);
                // The orthographic projection maps viewport pixels with y pointing down, matching
                // SpriteBatch coordinates; the -0.5 translation shifts by half a pixel.
                m_effect.Projection = Matrix.CreateTranslation(-0.5f, -0.5f, 0f) * Matrix.CreateOrthographicOffCenter(gd.Viewport.Bounds.Left, gd.Viewport.Bounds.Right, gd.Viewport.Bounds.Bottom, gd.Viewport.Bounds.Top, -1f, 1f);
                // Init date VPCA
                m_vpca = new VertexPositionColor[gd.Viewport.Width];
                for (int i = 0; i < m_vpca.Length; i++)
                {
                    // X / Y will be set at each 'frame'
                    m_vpca[i] = new VertexPositionColor(new Vector3(), Color.White);
                }
                lastWidth = Width;
            }

            double[] data = adp.SpectroData;
            if (data != null)
            {
                // data[0] is skipped, so amt counts the bins from 1 onward that fit the vertex
                // array.
                int amt = Math.Min(m_vpca.Length, data.Length - 1); // For some reason; data[0] is always double.epsilon...
                double max = double.MinValue;
                for (int n = 0; n < amt; n++)
                {
                    max = Math.Max(max, data[n + 1]);
                }
                // for 4096; skip 4.
                // for 2048; skip 2
                int packSize = 1;
                // Large spectra average neighbouring bins: more than 4096 bins average 4 per
                // point, more than 2048 average 2. Example: 4097 bins and an 800 px viewport give
                // 800 points, each averaging 4 bins.
                if (data.Length > 2048) packSize = 2;
                if (data.Length > 4096) packSize = 4;
                amt = Math.Min(amt, (data.Length - 1) / packSize);
                for (int i = 0; i < amt; i++)
                {
                    // Effective average of data for 2 or 4 contiguous frames
                    double d = 0;
                    for (int wn = 0; wn < packSize; wn++)
                    {
                        d += data[(i * packSize) + 1 + wn];
                    }
                    d /= packSize;

                    // Compute output range
                    float y = (float)((Math.Log10(1 + d * 9 / max)) * Height);
                    // x runs from 0 at i = 0 toward Width as i nears amt, giving low frequencies
                    // more room.
                    float x = (float)(Math.Log10(1 + i * 9d / amt) * Width);

                    // Update VPCA
                    m_vpca[i].Position.X = X + x;
                    // y is flipped so stronger power rises toward the top of the band; a value
                    // equal to max reaches the top edge.
                    m_vpca[i].Position.Y = Y + Height - y;
                }
            }

            // Draw what we have
            if (m_vpca != null)
            {
                // The whole array is drawn; vertices past amt keep their earlier positions.
                m_effect.CurrentTechnique.Passes[0].Apply();
                gd.DrawUserPrimitives(PrimitiveType.LineStrip, m_vpca, 0, m_vpca.Length - 1);
            }
        }
    }
}

/*
 * AudioAnalyzer as StrobeTunerApp.Update joins it: a capturer hands it 16-bit PCM of a sine, then
 * GuessFrequency, FindNearestNoteFrequency and GetOutOfTuneAmount run as Update runs them. Then the
 * rules these rest on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Xunit;
using static StrobeTuner.AudioAnalyzer;

namespace StrobeTuner.Tests
{
    public class AnalyzerTests
    {
        /// <summary>
        /// Hands out 100 ms frames of 16-bit PCM at the program's microphone rate: a sine of the
        /// given frequencies, the first the loudest.
        /// </summary>
        class ToneCapturer : AudioCapturer
        {
            private double[] m_frequencies;
            /// <summary>
            /// Running sample index, kept across calls so each frame continues the sine where the
            /// last one stopped instead of restarting its phase.
            /// </summary>
            private long m_sample;

            public ToneCapturer(params double[] frequencies)
            {
                m_frequencies = frequencies;
                // SampleSize is in bits: NewAnalyzer divides it by 8 for bytes per sample, and
                // OnlySixteenBitSamplesAreAccepted sets it to 8 after this constructor has run.
                m_samplesPerSecond = Stubs.PhoneMicrophone.SampleRate;
                SampleSize = 16;
                RawDataReady = true;
            }

            public override List<byte[]> GetRawWaveformData()
            {
                // Two bytes per 16-bit sample for a tenth of a second: 2 * 16000 / 10 = 3200
                // bytes, or 1600 samples.
                byte[] frame = new byte[2 * SamplesPerSecond / 10];
                for (int i = 0; i < frame.Length; i += 2, m_sample++)
                {
                    double value = 0;
                    for (int f = 0; f < m_frequencies.Length; f++)
                    {
                        // The f-th frequency gets amplitude 1 / (f + 1), so (220, 110) sums 220 Hz
                        // at 1 and 110 Hz at 0.5.
                        value += Math.Sin(2 * Math.PI * m_frequencies[f] * m_sample / SamplesPerSecond) / (f + 1);
                    }
                    // 12000 keeps the sum inside a short: one sine peaks at 12000, and two at most
                    // at 18000, below 32767.
                    short sample = (short)(12000 * value);
                    // Little-endian PCM, low byte first: 12000 is 0x2EE0, written as 0xE0 then
                    // 0x2E.
                    frame[i] = (byte)sample;
                    frame[i + 1] = (byte)(sample >> 8);
                }
                return new List<byte[]> { frame };
            }

            public override void GetAlignedWaveformData(out byte[] outData) { outData = null; }
            public override void Stop() { }
            public override void Start() { }
            public override void UpdateBuffers() { }
        }

        /// <summary>
        /// Holds its frame inside the analyzer's lock until it is let go.
        /// </summary>
        class HeldCapturer : ToneCapturer
        {
            public ManualResetEventSlim Entered = new ManualResetEventSlim(), Release = new ManualResetEventSlim();

            public HeldCapturer() : base(440) { }

            public override List<byte[]> GetRawWaveformData()
            {
                // Entered is set before the wait, so the test knows this call has begun; the frame
                // is produced only once Release is set.
                Entered.Set();
                Release.Wait();
                return base.GetRawWaveformData();
            }
        }

        private static AudioAnalyzer NewAnalyzer(AudioCapturer capturer)
        {
            // NotifySize is in bytes, so dividing by SampleSize / 8 (2 for these capturers) turns
            // it into samples.
            return new AudioAnalyzer(capturer.SamplesPerSecond, 1, 32, 440.0, 1, capturer.NotifySize / (capturer.SampleSize / 8));
        }

        /// <summary>
        /// StrobeTunerApp.Update's auto tuning: frames go to the analyzer until its window is full,
        /// then the nearest note becomes the wheel.
        /// </summary>
        private static double Tune(AudioAnalyzer analyzer, AudioCapturer capturer, bool equal, NoteNames root, out NoteNames note, out int octave)
        {
            do
            {
                // Each call hands over one 100 ms frame; SpectroData stays null until enough
                // frames have filled the analyzer's window.
                analyzer.ProcessUnalignedWaveformData(capturer);
            }
            while (analyzer.SpectroData == null);
            // The guess is sought near the current wheel frequency, the nearest note then becomes
            // the wheel, and the out-of-tune amount is measured against that new wheel.
            KeyValuePair<double, double> actual = analyzer.GuessFrequency(analyzer.WheelFrequency);
            analyzer.WheelFrequency = FindNearestNoteFrequency(actual.Key, out note, out octave, equal, root);
            return analyzer.GetOutOfTuneAmount(analyzer.WheelFrequency);
        }

        [Fact]
        public void ToneALittleAboveE4ReadsE4Sharp()
        {
            // 335 Hz lies between E4 (329.63) and F4 (349.23); 12 * log2(335 / 329.63) is about
            // 0.28 semitone, so it reads E4 with an amount inside 0.1 to 0.5.
            ToneCapturer capturer = new ToneCapturer(335);
            double outOfTune = Tune(NewAnalyzer(capturer), capturer, true, NoteNames.C, out NoteNames note, out int octave);
            Assert.Equal(NoteNames.E, note);
            Assert.Equal(4, octave);
            Assert.InRange(outOfTune, 0.1, 0.5);
        }

        [Theory]
        [InlineData((int)NoteNames.C, 327.03)]
        [InlineData((int)NoteNames.A, 330.0)]
        [InlineData((int)NoteNames.E, 329.63)]
        public void JustIntonationTargetFollowsTheRootKey(int root, double expected)
        {
            // 329 Hz reads E4 under every root; the expected just E4 is 5/4 over C4 (261.63 * 1.25
            // = 327.03), 3/2 over A3 (220 * 1.5 = 330), and with root E the equal-tempered E4
            // itself.
            ToneCapturer capturer = new ToneCapturer(329);
            AudioAnalyzer analyzer = NewAnalyzer(capturer);
            Tune(analyzer, capturer, false, (NoteNames)root, out NoteNames note, out int octave);
            Assert.Equal(NoteNames.E, note);
            Assert.Equal(expected, analyzer.WheelFrequency, 2);
        }

        [Fact]
        public void StrongSecondHarmonicStillReadsTheFundamental()
        {
            // 220 Hz is the louder component and 110 Hz has half its amplitude, yet the reading
            // must be A2, the 110 Hz fundamental, not A3.
            ToneCapturer capturer = new ToneCapturer(220, 110);
            Tune(NewAnalyzer(capturer), capturer, true, NoteNames.C, out NoteNames note, out int octave);
            Assert.Equal(NoteNames.A, note);
            Assert.Equal(2, octave);
        }

        [Fact]
        public void LowWheelWaitsForTheLongWindow()
        {
            ToneCapturer capturer = new ToneCapturer(82.41);
            AudioAnalyzer analyzer = NewAnalyzer(capturer);
            // With the wheel at E2 the window is long: five frames (8000 samples) leave
            // SpectroData null, and the sixth (9600) fills the 8192-sample window.
            analyzer.WheelFrequency = 82.41;
            for (int frame = 0; frame < 5; frame++)
            {
                analyzer.ProcessUnalignedWaveformData(capturer);
                Assert.Null(analyzer.SpectroData);
            }
            analyzer.ProcessUnalignedWaveformData(capturer);
            Assert.Equal(8192, analyzer.SpectroData.Length);
            Assert.Equal(82.41, analyzer.GuessFrequency(82.41).Key, 0);
        }

        [Fact]
        public void GuessFrequencyWaitsForAFrameOnAnotherThreadThatStartsANewWindow()
        {
            HeldCapturer capturer = new HeldCapturer();
            // Release is set first so the warm-up Tune is not held and fills a window; the frame
            // held afterwards is the next one.
            capturer.Release.Set();
            AudioAnalyzer analyzer = NewAnalyzer(capturer);
            Tune(analyzer, capturer, true, NoteNames.C, out NoteNames note, out int octave);
            capturer.Release.Reset();
            capturer.Entered.Reset();
            Thread frame = new Thread(() => analyzer.ProcessUnalignedWaveformData(capturer));
            frame.Start();
            // Waiting for Entered ensures the frame thread is inside GetRawWaveformData before
            // GuessFrequency is called.
            capturer.Entered.Wait();
            KeyValuePair<double, double> guess = new KeyValuePair<double, double>(-1, -1);
            Exception error = null;
            Thread ui = new Thread(() =>
            {
                try { guess = analyzer.GuessFrequency(440); } catch (Exception e) { error = e; }
            });
            ui.Start();
            // Spins until the UI thread is blocked, so GuessFrequency is known to wait on the held
            // frame rather than run before or after it.
            while ((ui.ThreadState & ThreadState.WaitSleepJoin) == 0)
            {
                Thread.Sleep(10);
            }
            capturer.Release.Set();
            frame.Join();
            ui.Join();
            Assert.Null(error);
            Assert.Null(analyzer.SpectroData);
            // With a new window started, GuessFrequency must give a key of 0 and must not throw.
            Assert.Equal(0, guess.Key);
        }

        [Fact]
        public void OnlySixteenBitSamplesAreAccepted()
        {
            ToneCapturer capturer = new ToneCapturer(440) { SampleSize = 8 };
            Assert.Throws<NotSupportedException>(() => NewAnalyzer(capturer).ProcessUnalignedWaveformData(capturer));
        }

        [Fact]
        public void NoteNamesParseAndFormat()
        {
            foreach (NoteNames note in Enum.GetValues<NoteNames>())
            {
                Assert.Equal(note, ParseNoteName(NoteNameToString(note)));
            }
            Assert.Equal("C#", NoteNameToString(NoteNames.Cs));
            Assert.Equal("A#", NoteNameToString(NoteNames.As));
            Assert.Equal(NoteNames.Fs, ParseNoteName("f#"));
            Assert.Equal(NoteNames.C, ParseNoteName("Db"));
        }

        [Fact]
        public void OctavesFoldAndTheSignTellsSharpFromFlat()
        {
            // Amounts fold by octaves and count semitones: 880 against 440 is 0, 222.5 is 445 an
            // octave down and so sharp, 0 gives 0, and 440 / 2^(1/12) is one semitone flat, -1.
            Assert.Equal(0.0, GetOutOfTuneAmount(880, 440));
            Assert.True(GetOutOfTuneAmount(445, 440) > 0);
            Assert.True(GetOutOfTuneAmount(435, 440) < 0);
            Assert.True(GetOutOfTuneAmount(222.5, 440) > 0);
            Assert.Equal(0.0, GetOutOfTuneAmount(0, 440));
            Assert.Equal(-1.0, GetOutOfTuneAmount(440 / 1.0594630943593, 440), 6);

            Assert.Equal(440.0, FindNearestNoteFrequency(445, out NoteNames note, out int octave, true, NoteNames.C), 6);
            Assert.Equal((NoteNames.A, 4), (note, octave));
            // 31.9 Hz is 0.43 semitone below C1 (32.70) and 0.57 above B0 (30.87), so it snaps to
            // C1; an input of 0 gives 0.
            Assert.Equal(32.70, FindNearestNoteFrequency(31.9, out note, out octave, true, NoteNames.C), 2);
            Assert.Equal((NoteNames.C, 1), (note, octave));
            Assert.Equal(0.0, FindNearestNoteFrequency(0, out note, out octave, true, NoteNames.C));
        }

        [Fact]
        public void JustRatiosCountFromTheRoot()
        {
            // Results are in octave 0, the root's equal-tempered frequency times the interval's
            // ratio, halved when the note comes before the root: C under root A is 27.5 * 6/5 / 2
            // = 16.5.
            Assert.Equal(27.5, GetJustTemperamentFrequency(NoteNames.A, NoteNames.A), 6);
            Assert.Equal(16.5, GetJustTemperamentFrequency(NoteNames.C, NoteNames.A), 6);
            Assert.Equal(C0Frequency * 3 / 2, GetJustTemperamentFrequency(NoteNames.G, NoteNames.C), 6);
            Assert.Equal(27.5 * 15 / 8 / 2, GetJustTemperamentFrequency(NoteNames.Gs, NoteNames.A), 6);
            Assert.Equal(27.5, GetEqualTemperamentFrequency(NoteNames.A), 6);
        }

        [Fact]
        public void StrobeBandsRepeatTheirSegmentAndALockedToneStandsStill()
        {
            ToneCapturer capturer = new ToneCapturer(440);
            AudioAnalyzer analyzer = NewAnalyzer(capturer);
            analyzer.HarmonicCount = 2;
            // StrobeData is read after a single frame, without waiting for SpectroData.
            analyzer.ProcessUnalignedWaveformData(capturer);
            double[] octaveBand = analyzer.StrobeData[0];
            double[] fundamentalBand = analyzer.StrobeData[1];
            // Band 0 holds a 16-value segment twice: values 0 to 14 equal 16 to 30, and 14 equals
            // 15.
            Assert.Equal(32, octaveBand.Length);
            for (int i = 0; i < 15; i++)
            {
                Assert.Equal(octaveBand[i], octaveBand[16 + i]);
            }
            Assert.Equal(octaveBand[14], octaveBand[15]);
            int brightest = Array.IndexOf(fundamentalBand, fundamentalBand.Max());
            // The fundamental band needs contrast, its darkest below half its brightest, or the
            // brightest index compared below would mark no position.
            Assert.True(fundamentalBand.Min() < fundamentalBand.Max() / 2);

            analyzer.ProcessUnalignedWaveformData(capturer);
            // After another 100 ms of the same 440 Hz tone the brightest value must stay at the
            // same index: a locked tone stands still.
            Assert.Equal(brightest, Array.IndexOf(analyzer.StrobeData[1], analyzer.StrobeData[1].Max()));
        }
    }

    /// <summary>
    /// The microphone capturer on the microphone stand-in, in the tuner's collection as both read
    /// the tone.
    /// </summary>
    [Collection("Tuner")]
    public class CapturerTests
    {
        [Fact]
        public void StartingAgainKeepsCapturing()
        {
            Tone.Start();
            using (XnaMicrophoneAudioCapturer capturer = new XnaMicrophoneAudioCapturer())
            {
                // Calling Start twice must leave it capturing; the loop polls up to 40 times at 50
                // ms, two seconds in all, calling UpdateBuffers until raw data is ready.
                capturer.Start();
                capturer.Start();
                for (int wait = 0; wait < 40 && !capturer.RawDataReady; wait++)
                {
                    Thread.Sleep(50);
                    capturer.UpdateBuffers();
                }
                Assert.True(capturer.Capturing);
                Assert.NotEmpty(capturer.GetRawWaveformData());
            }
        }
    }
}

/*
 * Turns captured 16-bit audio into strobe patterns and a spectrum, then into note and tuning
 * readings. ProcessUnalignedWaveformData holds the static internalDataLock while it converts the
 * capturer's buffers to samples and runs two steps. UpdateFft collects samples until the window
 * picked by WheelFrequency is full, then filters the spectrum. UpdateStrobe folds the samples into
 * one phase buffer per harmonic band. GuessFrequency and GetOutOfTuneAmount read that spectrum
 * later, and the static note helpers map frequencies to equal or just tempered notes counted up
 * from C0Frequency.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace StrobeTuner
{
    // ********************************************************************
    internal class AudioAnalyzer
    {
        /// <summary>
        /// Ratio of the calibrated A4 to 440 Hz, e.g. 442 gives about 1.0045; UpdateStrobe
        /// multiplies WheelFrequency by it, so calibration shifts the strobe's reference pitch.
        /// </summary>
        public static double CalibrationFactor
        {
            get { return CalibratedA4Frequency / 440.0; }
        }
        /// <summary>
        /// OnOff turns each DC-corrected sample into 1 when positive and 0 otherwise; Variable
        /// keeps positive values and clips negatives to 0 (see UpdateStrobe).
        /// </summary>
        public enum StrobeLightTypes
        {
            OnOff,
            Variable,
        }
        public enum NoteNames
        {
            C, Cs, D, Ds, E, F, Fs, G, Gs, A, As, B
        }
        /// <summary>
        /// Chooses each band's divisor in GetHarmonicDivisor: Octave gives 1, 2, 4, 8 for bands 0
        /// to 3, Overtone gives 1, 2, 3, 4.
        /// </summary>
        public enum HarmonicBandModes
        {
            Octave,
            Overtone,
        }


        // ------------------------------------------------------
        private const double m_filterCutoffFrequency = 150;       // Hz
        private const double m_filterOrder = 10;                  // order
        private const double m_filterScale = 100;

        // ------------------------------------------------------
        // Public data
        public double[] WaveformData
        {
            // Replaced by a fresh array on every converted frame; before the first frame it is the
            // zeroed samplesPerFrame buffer from the constructor.
            get { return m_waveformData; }
        }
        public List<double[]> StrobeData
        {
            // Element 0 holds the band with the largest divisor and the last element the divisor-1
            // band, because UpdateStrobe writes band h at HarmonicCount - 1 - h; it is null after
            // StrobeWidth or HarmonicCount changes until the next frame.
            get { return m_strobeData; }
        }

        public double[] SpectroData
        {
            // Null whenever UpdateFft is still collecting samples for its window.
            get { return m_spectr; }
        }

        public List<KeyValuePair<double, double>> TopFrequencies
        {
            get
            {
                // Pairs of interpolated peak frequency and log10 magnitude, strongest first;
                // GuessFrequency replaces the whole list rather than editing it, so the lock only
                // guards reading the reference. Null until GuessFrequency has run on a spectrum.
                List<KeyValuePair<double, double>> result;
                lock (internalDataLock)
                {
                    result = m_topFrequencies;
                }
                return result;
            }
        }

        // ------------------------------------------------------
        public int StrobeWidth
        {
            get { return m_strobeWidth; }
            set
            {
                // Update strobewidth and readjust
                lock (internalDataLock)
                {
                    // Done under the same lock that ProcessUnalignedWaveformData holds for a whole
                    // frame, so a frame never sees the buffers half-replaced; they are reallocated
                    // at the new width on the next frame.
                    m_strobeWidth = value;
                    WidthChanged();
                }
            }
        }
        public int HarmonicCount
        {
            get { return m_harmonicCount; }
            set
            {
                lock (internalDataLock)
                {
                    m_harmonicCount = value;
                    WidthChanged();
                }
            }
        }

        /// <summary>
        /// Reference frequency in Hz: UpdateStrobe derives the wheel period from it and UpdateFft
        /// uses it to pick the FFT window size.
        /// </summary>
        public double WheelFrequency
        {
            get { return m_wheelFrequency; }
            set
            {
                lock (internalDataLock)
                {
                    m_wheelFrequency = value;
                }
            }
        }

        /// <summary>
        /// Number of extra adjacent cells each sample is added to in the divisor-1 band; other
        /// bands use StrobeTickWidth / divisor extra cells.
        /// </summary>
        public int StrobeTickWidth
        {
            get { return m_strobeTickWidth; }
            set
            {
                lock (internalDataLock)
                {
                    m_strobeTickWidth = value;
                }
            }
        }

        /// <summary>
        /// Number of reference periods per wheel revolution in UpdateStrobe; 4 by default.
        /// </summary>
        public double WheelMultiplier { get; set; }
        public StrobeLightTypes StrobeLightType { get; set; }
        public HarmonicBandModes HarmonicBandMode { get; set; }
        /// <summary>
        /// Peak search range: GuessFrequencyFft scans buckets up to 4800 Hz and drops interpolated
        /// peaks below 65 Hz, and ApplySpectrumFilters zeroes the gain below 65 Hz.
        /// </summary>
        private double m_maxUsefulFreq = 4800;
        private double m_minUsefulFreq = 65;

        /// <summary>
        /// Window sizes in samples that UpdateFft picks from by WheelFrequency: 2048 above 200 Hz,
        /// 4096 above 100 Hz, otherwise 8192. A bucket spans samplesPerSecond / spectrum length Hz,
        /// so longer windows give finer buckets but take longer to fill.
        /// </summary>
        private int m_fftWindowUltraLowFreq = 8192;
        private int m_fftWindowLowFreq = 4096;
        private int m_fftWindowHighFreq = 2048;
        private int m_fftWindowCrossover = 200; // Hz

        // At ultra low freq, we need to use a different bucket size 
        // because of leakage. The crossover is so we only add a little
        // latency (.1 sec) at low freqs.
        private int m_fftWindowUltraLowCrossover = 100; // Hz

        public AudioAnalyzer(
            int samplesPerSecond,
            int inHarmonicCount,
            int inStrobeWidth,
            double initialWheelFrequency,
            int initialStrobeTickWidth,
            int samplesPerFrame)
        {
            WheelMultiplier = 4;
            StrobeLightType = StrobeLightTypes.Variable;
            HarmonicBandMode = HarmonicBandModes.Octave;

            m_samplesPerSecond = samplesPerSecond;
            HarmonicCount = inHarmonicCount;
            m_strobeWidth = inStrobeWidth;
            StrobeTickWidth = initialStrobeTickWidth;
            WheelFrequency = initialWheelFrequency;
            // The HarmonicCount setter nulls m_strobeData and m_strobeWidth is assigned directly,
            // so this call must come after both to allocate buffers of the right count and size.
            ResetStrobeData();
            m_waveformData = new double[samplesPerFrame];
            // Sized for the largest window, 8192 samples, so UpdateFft can collect any of the
            // three window sizes in it.
            m_accumulatedWaveformData = new double[Math.Max(m_fftWindowUltraLowFreq, m_fftWindowHighFreq)];
        }

        private void WidthChanged()
        {
            // invalidate m_strobeData
            m_strobeData = null;
        }

        /// <summary>
        /// Reallocates when the buffers were invalidated or the band count differs, then zeroes
        /// every cell so each UpdateStrobe call accumulates from empty. Reused buffers keep their
        /// old length, which is why width changes go through WidthChanged.
        /// </summary>
        private void ResetStrobeData()
        {
            if (m_strobeData == null || (m_strobeData.Count != HarmonicCount))
            {
                m_strobeData = new List<double[]>(HarmonicCount);
                for (int i = 0; i < HarmonicCount; i++)
                {
                    m_strobeData.Add(new double[m_strobeWidth]);
                }
            }

            double[] buffer;
            for (int i = 0; i < HarmonicCount; i++)
            {
                buffer = m_strobeData[i];
                int length = buffer.Length;
                for (int j = 0; j < length; j++)
                {
                    buffer[j] = 0.0;
                }
            }
        }

        /// <summary>
        /// True when some multiple fund * i, for i from 1 to maxPartial, lies strictly within
        /// partial * (1 ± tolerance). Example: fund 110, partial 331, tolerance 0.01, maxPartial 4
        /// tests 110, 220 and 330 and finds 330 inside 327.69 to 334.31. A maxPartial below 1
        /// always gives false.
        /// </summary>
        public static bool IsFundamentalOf(double fund, double partial, double tolerance, int maxPartial)
        {
            for (int i=1;i<=maxPartial;i++)
            {
                double a=fund*i;
                if (a>partial*(1-tolerance))
                {
                    if (a<partial*(1+tolerance))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the frequency (Key) and log10 magnitude (Value) of the lowest-frequency peak
        /// among those scoring above 0.8 on the range between the weakest and strongest kept peaks.
        /// Example: peaks 220 Hz at 3.0, 110 Hz at 2.9, 330 Hz at 2.5 and 440 Hz at 1.0 give a
        /// range of 2.0; 110 Hz scores 0.95 and is lower than 220 Hz, so it is taken; 330 Hz scores
        /// 0.75 and ends the scan; the result is (110, 2.9). With no spectrum or no peaks it
        /// returns (0, 0).
        /// </summary>
        public KeyValuePair<double, double> GuessFrequency(double hintFreq)
        {
            double chosenMagnitude = 0;
            lock (internalDataLock)
            {
                // When there is no spectrum, m_topFrequencies keeps its previous contents. Checked
                // under the lock, as a frame processed meanwhile can set the spectrum to null.
                if (m_spectr == null || m_spectr.Length == 0)
                {
                    return new KeyValuePair<double, double>(0, 0);
                }
                m_topFrequencies = GuessFrequencyFft(m_spectr, m_maxUsefulFreq,m_minUsefulFreq, m_samplesPerSecond, 20);
            }
            if (m_topFrequencies.Count == 0)
            {
                return new KeyValuePair<double, double>(0, 0);
            }

            // Key is a peak frequency and Value its log10 magnitude: the chosen peak starts as the
            // strongest one.
            double chosenFrequency=m_topFrequencies.First().Key;
            double maxMagnitude =m_topFrequencies.First().Value;
            double minMagnitude=m_topFrequencies.Last().Value;
            // Spread of log magnitudes used to score each peak from 0 to 1. When all peaks share
            // one magnitude it is 0, each score is 0/0 = NaN, the comparison below fails and every
            // peak stays a candidate.
            double magnitudeRange=maxMagnitude-minMagnitude;
            chosenMagnitude=maxMagnitude;

            if (m_topFrequencies.Count>1)
            {
                foreach (KeyValuePair<double,double> a in m_topFrequencies.Skip(1))
                {
                    double score=(a.Value-minMagnitude)/magnitudeRange;

                    double requiredScore=0.8;
                    if (m_topFrequencies.First().Key<=400)
                    {
                        if (m_topFrequencies.First().Key>1500)
                        {
                            requiredScore = 0.9;
                        }
                    }

                    // The list is sorted by descending magnitude, so the first peak scoring 0.8 or
                    // less ends the scan; no later peak scores higher.
                    if (score<=requiredScore)
                    {
                        break;
                    }
                    else
                    {
                        // Among strong peaks the lowest frequency wins, so a lower strong peak
                        // replaces a louder higher one.
                        if (a.Key<chosenFrequency)
                        {
                            chosenFrequency=a.Key;
                            chosenMagnitude=a.Value; 
                        }
                    }
                }
            }

            return new KeyValuePair<double, double>(
                chosenFrequency, 
                chosenMagnitude);
        }

        /// <summary>
        /// Finds up to resultCount local maxima below maxUsefulFreq, ranked by log10 magnitude, and
        /// returns them as (interpolated frequency, log magnitude) pairs, strongest first, leaving
        /// out those under minUsefulFreq.
        /// </summary>
        private static List<KeyValuePair<double,double>> GuessFrequencyFft(
            double[] spectr,
            double maxUsefulFreq,
            double minUsefulFreq,
            double samplesPerSecond, 
            int resultCount)
        {
            List<KeyValuePair<int, double>> peaks = new List<KeyValuePair<int, double>>(resultCount + 2);
            double weakestKeptValue=double.NegativeInfinity;
            // Bucket bound for maxUsefulFreq; e.g. 4800 Hz with 2048 buckets at 8000 samples per
            // second gives 1228 + 1 = 1229, so buckets 1 to 1228 are scanned.
            int maxBucketIndex = Math.Min(spectr.Length,(int)((maxUsefulFreq * spectr.Length) / samplesPerSecond)+1);

            for (int bucket = 1; bucket < maxBucketIndex; bucket++)
            {
                // If the frequency bucket is a local peak, then scan it
                if ((spectr[bucket] > spectr[bucket - 1]) && (spectr[bucket] > spectr[bucket + 1]))
                {
                    // add each bucket that is minimum as big as the biggest so far
                    double spectrumValue = spectr[bucket];
                    // Positive magnitudes are ranked by log10; zero or negative ones keep their
                    // raw value.
                    if (spectrumValue > 0)
                    {
                        spectrumValue = Math.Log10(spectrumValue);
                    }
                    // Once the list has been trimmed, only peaks stronger than the weakest kept one
                    // are added; before that every peak is added.
                    if (spectrumValue > weakestKeptValue)
                    {
                        peaks.Add(new KeyValuePair<int, double>(bucket, spectrumValue));
                    }

                    // If buckets are added, remove the smallest items from the list
                    if (peaks.Count > resultCount)
                    {
                        // Sorts descending by value and drops everything past resultCount, so
                        // after this step the list holds at most resultCount entries.
                        peaks.Sort((b, a) => a.Value.CompareTo(b.Value));
                        while (peaks.Count > resultCount)
                        {
                            peaks.RemoveAt(resultCount);
                        }
                        weakestKeptValue = peaks.ElementAt(resultCount - 1).Value;
                    }

                    // Increment additionnaly
                    bucket++;
                }
            }

            // sort them numerically
            peaks.Sort((b, a) => a.Value.CompareTo(b.Value));
            List<KeyValuePair<double, double>> returnResult = 
                new List<KeyValuePair<double, double>>();
            foreach (KeyValuePair<int, double> kvp in peaks)
            {
                double freq = GetFrequencyOfPeak(
                    spectr, 
                    minUsefulFreq,
                    samplesPerSecond,
                    kvp.Key);
                // GetFrequencyOfPeak returns 0 for peaks that interpolate below minUsefulFreq, so
                // they are dropped here while the strongest-first order is kept.
                if (freq >= minUsefulFreq)
                {
                    returnResult.Add(new KeyValuePair<double, double>(freq, kvp.Value));
                }
            }
            return returnResult;
        }

        /// <summary>
        /// Converts a bucket index to Hz and moves it by up to half a bucket toward the stronger
        /// neighbour. Example with 10 Hz buckets: index 44 gives 440 Hz; with neighbours 2 and 6
        /// the shift is 5 * (1 - 2/6) ≈ 3.33, giving about 443.3 Hz. Equal neighbours leave it
        /// unchanged, and bucket 0 and the last two buckets are not refined.
        /// </summary>
        private static double GetFrequencyOfPeak(double[] spectr, double minUsefulFreq, 
            double samplesPerSecond, int peakIndex)
        {
            double freq = (samplesPerSecond * peakIndex) / spectr.Length;
            if ((peakIndex > 0) && (peakIndex < (spectr.Length - 2)))
            {
                // find the bin to the left and to the right
                var left = (samplesPerSecond * (peakIndex - 1.0)) / spectr.Length;
                var right = (samplesPerSecond * (peakIndex + 1.0)) / spectr.Length;

                // correct the bin frequency based on the neighboring intensities
                if (spectr[(peakIndex + 1)] > spectr[(peakIndex - 1)])
                {
                    var binSize = 0.5*(right - freq);
                    var delta = binSize * (1.0 - spectr[(peakIndex - 1)] / spectr[(peakIndex + 1)]);
                    freq = freq + delta;
                }
                else if (spectr[(peakIndex - 1)] > spectr[(peakIndex + 1)])
                {
                    var binSize = 0.5*(freq - left);
                    var delta = binSize * (1.0 - spectr[(peakIndex + 1)] / spectr[(peakIndex - 1)]);
                    freq -= delta;
                }
            }

            // It's significant if it's within a range of what we care about
            if (freq < minUsefulFreq)
            {
                // Frequencies below the useful range become 0, which callers treat as no usable
                // peak.
                freq = 0;
            }

            return freq;
        }

        /// <summary>
        /// Ratio of one equal-tempered semitone, 2^(1/12) ≈ 1.05946.
        /// </summary>
        static double ToneStep = Math.Pow(2.0, 1.0 / 12.0);
        /// <summary>
        /// Semitones above C0: log base ToneStep of frequency / C0Frequency. Example: 440 Hz gives
        /// 12 * log2(440 / 16.3516) ≈ 57.0, i.e. four octaves plus 9 semitones. A frequency of 0
        /// gives negative infinity.
        /// </summary>
        private static double GetToneStep(double frequency)
        {
            return Math.Log(frequency / GetEqualTemperamentFrequency(NoteNames.C), ToneStep);
        }

        public static double CalibratedA4Frequency = 440.0; /* ~440Hz for A4.  This is adjusted during calibration */
        public static double C0Frequency = 16.351597831287414; /* C0 in scientific pitch notation */

        /// <summary>
        /// Returns the nearest note's frequency in the octave chosen below, with its name and
        /// octave. Example: 445 Hz gives a tone step of about 57.2, reduced to 9.2 and rounded to 9
        /// (A); A in octave 0 is 27.5 Hz, and doubling while 445 exceeds 1.5 times the current
        /// value goes 55, 110, 220, 440 and stops, returning 440 with octave 4. Zero frequency
        /// returns 0 with C and octave 0.
        /// </summary>
        public static double FindNearestNoteFrequency(
            double actualFreq, 
            out NoteNames guessedName,
            out int guessedOctave,
            bool equalTemperament,
            NoteNames justRoot)
        {
            guessedName = NoteNames.C;
            guessedOctave = 0;
            double toneStep = GetToneStep(actualFreq);
            if (double.IsNegativeInfinity(toneStep) || double.IsPositiveInfinity(toneStep))
            {
                return 0;
            }
            while (toneStep < 0)
            {
                toneStep += 12;
            }
            while (toneStep >= 12)
            {
                toneStep -= 12;
            }

            // Rounding can reach 12: 31.9 Hz has a step of about 11.57, which wraps to C; the
            // octave loop then starts from 16.35 Hz, doubles once to 32.70 because 31.9 > 24.5,
            // and returns C in octave 1.
            int integerSteps = (int)(toneStep+0.5);
            while (integerSteps >= 12)
            {
                integerSteps -= 12;
            }

            double nearestStep = 0;

            guessedName = (NoteNames)integerSteps;
            // Both helpers return an octave-0 frequency below 32.70 Hz, which the doubling loop
            // then raises.
            if (equalTemperament)
            {
                nearestStep = GetEqualTemperamentFrequency(guessedName);
            }
            else
            {
                nearestStep = GetJustTemperamentFrequency(guessedName, justRoot);
            }
            // The octave comes from this 1.5x threshold rather than from the tone step: the result
            // is the first doubling that is at least actualFreq / 1.5.
            while (actualFreq>nearestStep+(nearestStep*0.5))
            {
                guessedOctave += 1;
                nearestStep *= 2.0;
            }
            return nearestStep;
        }

        private List<double[]> m_strobeData;
        private int m_harmonicCount;
        private double[] m_waveformData;
        private double[] m_spectr;
        private int m_samplesPerSecond;
        /// <summary>
        /// Running sample counter for the strobe phase; it is decremented once per sample and never
        /// reset, so the phase carries on from one frame to the next.
        /// </summary>
        private uint m_sampleStep;
        private int m_strobeWidth;
        /// <summary>
        /// Mean of the last converted frame; UpdateStrobe subtracts it from each sample to remove a
        /// DC offset.
        /// </summary>
        private double m_waveformZeroCorrection;
        // When guessing frequency use accumulated data and reallocate this Array when needed
        private double[] m_accumulatedWaveformData;
        /// <summary>
        /// Number of samples already collected in m_accumulatedWaveformData toward the current FFT
        /// window.
        /// </summary>
        private int m_accumulatedCount;
        private double m_wheelFrequency;
        private int m_strobeTickWidth = 1;
        private List<KeyValuePair<double, double>> m_topFrequencies;
        /// <summary>
        /// Static, so every AudioAnalyzer instance shares one lock.
        /// </summary>
        private static object internalDataLock = new object();
        public string m_SpectrumCsv;

        /// <summary>
        /// Merges the capturer's byte buffers into one array of samples scaled by 1/32767 and
        /// records their mean. Only 16-bit samples are accepted; any other size throws
        /// NotSupportedException. Example: bytes 0xFF, 0x7F give 32767, i.e. 1.0, and 0x00, 0x80
        /// give -32768, about -1.00003.
        /// </summary>
        private void ConvertRawWaveformData(List<byte[]> rawwaveformData, int SampleSize)
        {
            int bytesPerSample = SampleSize / 8;

            int sampleCount = 0;
            foreach (byte[] buffer in rawwaveformData)
            {
                sampleCount += buffer.Length;
            }

            sampleCount = sampleCount / bytesPerSample;

            double total = 0;

            m_waveformData = new double[sampleCount];

            if (SampleSize == 16)
            {
                int sampleIndex = 0;
                foreach (byte[] buffer in rawwaveformData)
                {
                    for (int j = 0; j < buffer.Length / 2; j++)
                    {
                        // Little-endian: low byte first; the cast to short restores the sign.
                        double tmp = (short)((buffer[j * 2] & 0xff) | ((buffer[j * 2 + 1] << 8) & 0xff00));
                        m_waveformData[sampleIndex] = tmp / (Int16.MaxValue);
                        total += m_waveformData[sampleIndex];

                        sampleIndex++;
                    }
                }
            }
            else
                throw new NotSupportedException();

            m_waveformZeroCorrection = total / m_waveformData.Length;
        }

        public void ProcessUnalignedWaveformData(AudioCapturer ac)
        {
            List<byte[]> waveformData;
            // The whole frame runs under the lock, so the setters and GuessFrequency's list update
            // cannot interleave with it; when the capturer returns null nothing is recomputed and
            // earlier results stay.
            lock (internalDataLock)
            {
                waveformData = ac.GetRawWaveformData();
                if (waveformData != null)
                {
                    ConvertRawWaveformData(waveformData, ac.SampleSize);

                    // Taken from the capturer each frame so bucket-to-frequency conversions follow
                    // the actual rate; the conversion must come first because both updates read
                    // m_waveformData.
                    m_samplesPerSecond = ac.SamplesPerSecond;
                    UpdateFft();
                    UpdateStrobe(ac);
                }
            }
        }

        /// <summary>
        /// Folds the frame into circular strobe buffers, one per band. Each band revolves once
        /// every WheelMultiplier periods of WheelFrequency * CalibrationFactor, divided by its
        /// divisor, and each sample is added at the cell for the current phase. A signal locked to
        /// that period lands on the same cells every frame and the pattern stands still, while an
        /// off-pitch one drifts.
        /// </summary>
        private void UpdateStrobe(AudioCapturer ac)
        {
            ResetStrobeData();

            // Example: 4 / (440 * 1.0) ≈ 0.00909; at 8000 samples per second one divisor-1
            // revolution takes 8000 * 0.00909 ≈ 72.7 samples, and the divisor-2 band takes about
            // 36.4.
            double wheelFrequencyMultiplier = WheelMultiplier / (WheelFrequency * CalibrationFactor);

            for (int i = 0; i < m_waveformData.Length; i++)
            {
                double sample = m_waveformData[i] - m_waveformZeroCorrection;

                if (StrobeLightType == StrobeLightTypes.OnOff)
                {
                    if (sample > 0)
                        sample = 1;
                    else
                        sample = 0;
                }
                else
                {
                    if (sample < 0)
                    {
                        sample = 0;
                    }
                }

                for (int h = 0; h < HarmonicCount; h++)
                {
                    double divisor = GetHarmonicDivisor(h);
                    double harmonicStrobeWidth = m_strobeWidth / divisor;
                    // A band of one cell or less is skipped and stays zero, e.g. strobe width 8
                    // with divisor 8.
                    if (harmonicStrobeWidth <= 1)
                    {
                        continue;
                    }
                    double harmonicWheelFrequency = ac.SamplesPerSecond * wheelFrequencyMultiplier / divisor;
                    // The fractional part of the sample counter divided by samples per revolution
                    // is the phase from 0 to 1, scaled to a cell index in the band's first
                    // segment.
                    double phase = m_sampleStep / harmonicWheelFrequency;
                    phase -= (ulong)phase;

                    double harmonicPhase = phase * harmonicStrobeWidth;

                    // Writes 1 + StrobeTickWidth / divisor cells, a fractional bound: tick width 2
                    // writes 3 cells at divisor 1 and 2 cells at divisor 4, wrapping at the
                    // segment end.
                    for(int t=0;t<1+StrobeTickWidth/divisor;t++)
                    {
                        while (harmonicPhase > harmonicStrobeWidth)
                        {
                            harmonicPhase -= harmonicStrobeWidth;
                        }
                        if (((int)harmonicPhase >= 0) && ((int)harmonicPhase < m_strobeData[HarmonicCount - 1 - h].Length))
                        {
                            m_strobeData[HarmonicCount - 1 - h][(int)harmonicPhase] += sample;
                        }
                        harmonicPhase += 1.0;
                    }
                }

                m_sampleStep--;
            }

            // Repeats each band's first segment divisor times across its buffer so every band
            // spans the full strobe width. Example: width 100 and divisor 4 give 25-cell segments
            // copied to 0, 25, 50 and 75; divisor 3 gives 33-cell copies at 0, 33 and 66. A copy
            // that would run past the end is shortened.
            for (int h = 0; h < HarmonicCount; h++)
            {
                double divisor = GetHarmonicDivisor(h);
                double harmonicStrobeWidth = m_strobeWidth / divisor;
                if (harmonicStrobeWidth <= 1)
                {
                    continue;
                }

                for (int i = 0; i < divisor; ++i)
                {
                    long len = (long)Math.Round(harmonicStrobeWidth);
                    if ((long)i * harmonicStrobeWidth < m_strobeData[HarmonicCount - 1 - h].Length)
                    {
                        if ((i * harmonicStrobeWidth) + len > m_strobeData[HarmonicCount - 1 - h].Length)
                        {
                            len = m_strobeData[HarmonicCount - 1 - h].Length - (int)(i * harmonicStrobeWidth);
                        }
                        Array.Copy(m_strobeData[HarmonicCount - 1 - h], 0, m_strobeData[HarmonicCount - 1 - h], (int)((long)i * harmonicStrobeWidth), (int)len);

                        // When segments are wider than two cells, the last cell of each copy takes
                        // the value of the one before it, e.g. cells 24, 49, 74 and 99 copy 23,
                        // 48, 73 and 98.
                        if ((harmonicStrobeWidth > 2) && ((long)(i + 1) * harmonicStrobeWidth) - 1 < m_strobeData[HarmonicCount - 1 - h].Length)
                        {
                            m_strobeData[HarmonicCount - 1 - h][(long)((i + 1) * harmonicStrobeWidth) - 1] =
                                m_strobeData[HarmonicCount - 1 - h][(long)((i + 1) * harmonicStrobeWidth) - 2];
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Octave mode doubles per band (1, 2, 4, 8 ...) and overtone mode counts up (1, 2, 3, 4
        /// ...); band 0 is always 1.
        /// </summary>
        private double GetHarmonicDivisor(int harmonicIndex)
        {
            if (HarmonicBandMode == HarmonicBandModes.Octave)
            {
                return (1 << harmonicIndex);
            }
            else
            {
                return harmonicIndex + 1;
            }
        }

        /// <summary>
        /// Picks the window size from WheelFrequency and produces a filtered spectrum once a full
        /// window of samples is available, otherwise sets m_spectr to null. Example: a 4096 window
        /// fed 1024-sample frames yields a spectrum every fourth frame.
        /// </summary>
        private void UpdateFft()
        {
            int fftWindowSize;

            if (WheelFrequency > m_fftWindowCrossover)
            {
                fftWindowSize = m_fftWindowHighFreq;
            }
            else if (WheelFrequency > m_fftWindowUltraLowCrossover)
            {
                fftWindowSize = m_fftWindowLowFreq;
            }
            else
            {
                fftWindowSize = m_fftWindowUltraLowFreq;
            }
            // A frame at least one window long is used directly, and any samples collected so far
            // are discarded.
            if (m_waveformData.Length >= fftWindowSize)
            {
                m_spectr = FftAlgorithm.Calculate(m_waveformData, fftWindowSize);
                ApplySpectrumFilters();
                m_accumulatedCount = 0;
            }
            else
            {
                // If the window shrank while samples were being collected this can be zero or
                // negative; nothing is copied, the count already meets the window, and the
                // collected samples are transformed at once.
                int accumulateCount = Math.Min(fftWindowSize - m_accumulatedCount, m_waveformData.Length);
                if (accumulateCount > 0)
                {
                    Array.Copy(m_waveformData, 0, m_accumulatedWaveformData, m_accumulatedCount, accumulateCount);
                    m_accumulatedCount += accumulateCount;
                }
                if (m_accumulatedCount >= fftWindowSize)
                {
                    m_spectr = FftAlgorithm.Calculate(m_accumulatedWaveformData, fftWindowSize);
                    ApplySpectrumFilters();
                    m_accumulatedCount = 0;
                }
                else
                {
                    m_spectr = null;
                }
            }
        }

        /// <summary>
        /// Butterworth low-pass magnitude 1 / sqrt(1 + (X / Cutoff)^(2 * Order)): 1 at 0, about
        /// 0.707 at the cutoff, and with order 10 about 0.001 at twice the cutoff.
        /// </summary>
        private double Butterworth(double X, double Cutoff, double Order)
        {
            return Math.Sqrt(1 / (1 + Math.Pow(X / Cutoff, 2 * Order)));
        }

        /// <summary>
        /// Inverse of FrequencyToBucketIndex; both read m_spectr.Length and so need a current
        /// spectrum. Example: 8000 samples per second and 2048 buckets put bucket 100 at about
        /// 390.6 Hz.
        /// </summary>
        public double BucketIndexToFrequency(int bucketIndex)
        {
            return m_samplesPerSecond * bucketIndex / (m_spectr.Length * 1.0);
        }

        public double FrequencyToBucketIndex(double frequency)
        {
            return (frequency * m_spectr.Length) / m_samplesPerSecond;
        }

        /// <summary>
        /// Cached gain per bucket, rebuilt only when the spectrum length changes.
        /// </summary>
        private double[] m_filter;
        /// <summary>
        /// Gains for the first range fraction of buckets, each scaleOffset + scale * Butterworth(i
        /// - 1, ...); with 2048 buckets and range 0.1 that is 204 entries.
        /// </summary>
        private double[] BuildFilter(double cutoffBucket, double order, double scaleOffset, double scale, double range)
        {
            int len = (int)(m_spectr.Length * range);
            double[] result = new double[len];

            for (int i = 0; i < len; i++)
            {
                result[i] = (scaleOffset + scale * Butterworth(i - 1, cutoffBucket, order));
            }

            return result;
        }

        private void ApplySpectrumFilters()
        {
            if ((m_filter == null) || (m_filter.Length != (int)(m_spectr.Length * 0.1)))
            {
                m_filter = BuildFilter(FrequencyToBucketIndex(m_filterCutoffFrequency),
                                        m_filterOrder, 1.0, m_filterScale, 0.1);

                // Zero out (throw away) the frequency response below our preferred range
                int minIndex = (int)FrequencyToBucketIndex(m_minUsefulFreq);
                // Zeroes entries 0 to minIndex - 2; e.g. 65 Hz at 8000 samples per second and 2048
                // buckets is bucket 16.64, truncated to 16, so entries 0 to 14 get gain 0.
                for (int i = 0; i < minIndex - 1; i++)
                {
                    m_filter[i] = 0;
                }
            }

            // Only buckets covered by the filter are scaled; bucket 0 and buckets past the
            // filter's 10% span keep their values.
            for (int i = Math.Min(m_spectr.Length, m_filter.Length) - 1; i > 0; i--)
            {
                m_spectr[i] *= m_filter[i];
            }
        }

        // ********************************************************************
        public static string NoteNameToString(NoteNames n)
        {
            // Enum names mark sharps with 's', so Cs becomes C# and As becomes A#.
            return n.ToString().Replace('s', '#');
        }

        public static NoteNames ParseNoteName(string s)
        {
            // Case-insensitive, so c# parses as Cs; flats such as Db and any unknown text fall
            // back to C.
            switch (s.ToUpper())
            {
                case "C": return NoteNames.C;
                case "C#": return NoteNames.Cs;
                case "D": return NoteNames.D;
                case "D#": return NoteNames.Ds;
                case "E": return NoteNames.E;
                case "F": return NoteNames.F;
                case "F#": return NoteNames.Fs;
                case "G": return NoteNames.G;
                case "G#": return NoteNames.Gs;
                case "A": return NoteNames.A;
                case "A#": return NoteNames.As;
                case "B": return NoteNames.B;
                default: return NoteNames.C;
            }
        }

        // ********************************************************************
        // problem here:
        // this doesn't work for temperaments in parallel
        public static double GetOutOfTuneAmount(double frequency, double targetFrequency)
        {
            // Example: target 440 Hz and 445 Hz give 5 / (466.16 - 440) ≈ 0.19; 435 Hz gives -5 /
            // (440 - 415.30) ≈ -0.20; 880 Hz is halved to 440 and gives 0. Results past a semitone
            // are not clamped to ±1.
            if (frequency == 0.0 || targetFrequency == 0.0)
            {
                return 0.0;
            }

            double f = frequency;

            // make sure our actual fits somewhere in the octave range of the
            // target frequency
            while (f < (targetFrequency / 1.5))
                f *= 2.0;
            // After these loops f lies between targetFrequency / 1.5 and targetFrequency * 1.5, so
            // a reading an octave off counts against the same target.
            while (f > (targetFrequency * 1.5))
                f /= 2.0;

            // Each side scales by its own semitone, since the one below is narrower in Hz than the
            // one above.
            double freqUp = targetFrequency * ToneStep;
            double freqDown = targetFrequency / ToneStep;

            // return in-tuneness similar to way a tuning meter would work
            // IE, zero (for in tune) to 1 or -1, at which point its a half
            // step away or more
            if (f == targetFrequency)
            {
                return 0.0;
            }
            if (f < targetFrequency)
            {
                var mod = targetFrequency - freqDown;
                double change = targetFrequency - f;
                return -1.0 * (change / mod);
            }
            else
            {
                // The frequency is above the target frequnce so it is no compared to the high side.
                var mod = freqUp - targetFrequency;
                double change = f - targetFrequency;
                return (change / mod);
            }
        }

        /// <summary>
        /// Checks up to the six strongest peaks and keeps the deviation closest to zero. It stops
        /// at the first peak more than 1.5 log10 units (about 31.6 times) weaker than the
        /// strongest, or as soon as an improving peak lies within a semitone of the target. With no
        /// peaks it returns double.MaxValue. Example with target 440: a 447 Hz peak gives 7 / 26.16
        /// ≈ 0.27 and lies within 415.3 to 466.2 Hz, so a following 660 Hz peak is never checked.
        /// </summary>
        public double GetOutOfTuneAmount(double targetFrequency)
        {
            List<KeyValuePair<double, double>> topFrequencies = TopFrequencies;
            double minDeviation = double.MaxValue;
            if (topFrequencies.Count > 0)
            {
                double mainMag = topFrequencies.First().Value;
                double freqUp = targetFrequency * ToneStep;
                double freqDown = targetFrequency / ToneStep;
                foreach (KeyValuePair<double, double> kvp in topFrequencies.Take(6))
                {
                    double ratio = mainMag - kvp.Value;
                    if (ratio > 1.5)
                    {
                        break;
                    }
                    double deviation = GetOutOfTuneAmount(kvp.Key, targetFrequency);
                    if (Math.Abs(deviation) < Math.Abs(minDeviation))
                    {
                        minDeviation = deviation;
                        if(kvp.Key<freqUp && kvp.Key>freqDown)
                        {
                            break;
                        }
                    }
                }
            }
            return minDeviation;
        }

        public void DebugDumpSpectrum()
        {
        }

        /// <summary>
        /// Throws a plain Exception when test is true, as a minimal assertion.
        /// </summary>
        public static void ThrowIf(bool test)
        {
            if (test)
            {
                throw new Exception();
            }
        }

        public static void TestGetOctaveNumber()
        {
            ;
        }

        /// <summary>
        /// Counts the C octaves at or below frequency, comparing values rounded to two decimals,
        /// and returns 0 below C1. Example, equal temperament: 440 Hz passes C1 32.70, C2 65.41, C3
        /// 130.81 and C4 261.63 but not C5 523.25, giving 4.
        /// </summary>
        public static int GetOctaveNumber(double frequency, bool isEqualTempered, NoteNames justRoot)
        {
            double test = isEqualTempered?GetEqualTemperamentFrequency(NoteNames.C):GetJustTemperamentFrequency(NoteNames.C, justRoot);
            int result = 0;

            test = test * 2;
            while(Math.Round(frequency, 2) >= Math.Round(test, 2))
            {
                result++;
                test = test * 2;
            }
            return result;
        }

        /// <summary>
        /// Octave-0 frequency of the note, C0Frequency * 2^(n/12); e.g. A gives 16.3516 * 2^(9/12)
        /// = 27.5 Hz.
        /// </summary>
        public static double GetEqualTemperamentFrequency(NoteNames noteName)
        {
            double power = (int)noteName / 12.0;
            return C0Frequency * Math.Pow(2, power);
        }

        /// <summary>
        /// The interval of note above key indexes the ratio table, which is applied to the key's
        /// equal-tempered octave-0 frequency and then halved until below 2 * C0 (32.70 Hz).
        /// Example: C in the key of A is 3 semitones up, so 27.5 * 6/5 = 33.0, halved to 16.5 Hz.
        /// </summary>
        public static double GetJustTemperamentFrequency(NoteNames note, NoteNames key)
        {
            // Just intonation ratios of each note relative to the key
            double[] ratios = { 1.0 / 1.0, 16.0 / 15.0, 9.0 / 8.0, 6.0 / 5.0, 5.0 / 4.0, 4.0 / 3.0, 7.0 / 5.0, 3.0 / 2.0, 8.0 / 5.0, 5.0 / 3.0, 7.0 / 4.0, 15.0 / 8.0 };
            int n = (int)note;
            int k = (int)key;
            int base_inx = (n + 12 - k) % 12;
            double frequency = GetEqualTemperamentFrequency(key);
            var answer = frequency * ratios[base_inx];
            while (answer >= (2.0 * C0Frequency))
                answer /= 2.0;
            return answer;
        }
    }
}

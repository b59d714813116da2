/*
 * Defines the common shape of an audio source: capture settings, status flags, a Start/Stop pair,
 * buffer polling through UpdateBuffers, and waveform retrieval. Disposing through Dispose calls
 * Stop, but the finalizer path passes false and skips it.
 */
using System;
using System.Collections.Generic;


namespace StrobeTuner
{
    internal abstract class AudioCapturer : IDisposable
    {
        /// <summary>
        /// The base class starts with 44100 samples per second and a notify size of 2048, and a
        /// subclass may overwrite either.
        /// </summary>
        protected int m_samplesPerSecond = 44100;
        protected int m_notifySize = 2048;

        public bool AlignedDataReady { get; set; }
        public bool RawDataReady { get; set; }
        public int SamplesPerSecond { get { return m_samplesPerSecond; } }
        public int NotifySize { get { return m_notifySize; } }
        public int DroppedFrames { get; set; }
        public bool Capturing { get; set; }
        public string StatusMessage { get; set; }
        public int SampleSize { get; set; }

        protected AudioCapturer()
        {

        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~AudioCapturer()
        {
            Dispose(false);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                Stop();
            }
        }

        public abstract void GetAlignedWaveformData(out byte[] outData);
        public abstract List<byte[]> GetRawWaveformData();
        public abstract void Stop();
        public abstract void Start();
        public abstract void UpdateBuffers();
    }
}

/*
 * Records from an XNA microphone and hands its audio to the app as a queue of byte buffers. Start
 * picks a microphone, sets a 100 ms buffer duration and subscribes BufferReady. Each BufferReady
 * event or UpdateBuffers call copies the pending data into a new array and queues it under
 * waveformDataLock, and GetRawWaveformData drains that queue on the caller's thread. A
 * NoMicrophoneConnectedException from any device call unsubscribes the handler and clears
 * Capturing.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using Microsoft.Xna.Framework.Audio;

namespace StrobeTuner
{
    internal class XnaMicrophoneAudioCapturer : AudioCapturer
    {
        /// <summary>
        /// The id is the hash of the microphone's name, which is the value
        /// PickFirstConnectedMicrophone compares against.
        /// </summary>
        public struct MicrophoneInfo
        {
            public int deviceId;
            public string deviceFriendlyName;

            public MicrophoneInfo(int id, string n)
            {
                deviceId = id;
                deviceFriendlyName = n;
            }
        }

        private Microphone activeMicrophone;

        int m_microphoneId;
        /// <summary>
        /// This lock is static, so every capturer shares one lock.
        /// </summary>
        private static object waveformDataLock = new object();

        private AutoResetEvent notificationEvent;
        private AutoResetEvent stopEvent;
        
        /// <summary>
        /// GetData fills this scratch buffer. Each chunk is copied out before it is queued, so the
        /// buffer can be reused on the next call.
        /// </summary>
        private byte[] m_waveformData;
        private Queue<byte[]> m_alignedBufferQueue;
        private Queue<byte[]> m_rawBufferQueue;

        private byte[] m_remainder;
        private int m_remainderLen;

        private static bool bigEndian = !BitConverter.IsLittleEndian;

        public XnaMicrophoneAudioCapturer()
        {
            m_microphoneId = 0;
            stopEvent = new AutoResetEvent(false);
            notificationEvent = new AutoResetEvent(false);
            m_alignedBufferQueue = new Queue<byte[]>();
            m_rawBufferQueue = new Queue<byte[]>();
            m_remainderLen = 0;

            SampleSize = 16;
            m_notifySize = 2048;
        }
        
        /// <summary>
        /// An id of 0 selects the default microphone, and any other id must be a name hash from
        /// EnumerateDevices. Unlike the other constructor, this one leaves SampleSize at 0.
        /// </summary>
        public XnaMicrophoneAudioCapturer(int desiredMicrophoneId)
        {
            m_microphoneId = desiredMicrophoneId;

            stopEvent = new AutoResetEvent(false);
            notificationEvent = new AutoResetEvent(false);
            m_alignedBufferQueue = new Queue<byte[]>();
            m_rawBufferQueue = new Queue<byte[]>();
        }

        public override void Start()
        {
            if (Capturing)
            {
                Stop();
            }

            // InitAudio only sets Capturing again while a microphone is already held, so repeated
            // Start calls keep the microphone chosen first.
            InitAudio();
            StartMicrophone();
        }

        public override void Stop()
        {
            Capturing = false;
            StopMicrophone();
        }
        
        private void DisposeAudioObjects()
        {
            Capturing = false;
        }
        
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }
        
        protected void InitAudio()
        {
            if (activeMicrophone != null)
            {
                Capturing = true;
                return;
            }

            AlignedDataReady = false;

            try
            {
                // If no matching microphone is connected, the result is null, and both
                // StartMicrophone and BufferReady then return at once.
                activeMicrophone = PickFirstConnectedMicrophone(m_microphoneId);

                if (activeMicrophone != null)
                {
                    m_samplesPerSecond = activeMicrophone.SampleRate;
                    activeMicrophone.BufferDuration = TimeSpan.FromMilliseconds(100);
                    // The scratch buffer holds twice the byte size of 100 ms. For example, a 16000
                    // Hz, 16-bit mono microphone needs 3200 bytes per 100 ms, so the array holds
                    // 6400 bytes.
                    m_waveformData = new byte[activeMicrophone.GetSampleSizeInBytes(activeMicrophone.BufferDuration) * 2];
                    activeMicrophone.BufferReady += BufferReady;
                }
            }
            catch (NoMicrophoneConnectedException)
            {
                HandleMicrophoneDisconnected();
            }

            Capturing = activeMicrophone != null;
        }

        /// <summary>
        /// Dropping the microphone reference lets a later Start choose a microphone again through
        /// InitAudio.
        /// </summary>
        private void HandleMicrophoneDisconnected()
        {
            Capturing = false;
            if (activeMicrophone != null)
            {
                activeMicrophone.BufferReady -= BufferReady;
                activeMicrophone = null;
            }
        }

        public override void GetAlignedWaveformData(out byte[] outData)
        {
            outData = null;
        }

        public override List<byte[]> GetRawWaveformData()
        {
            var rawWaveformList = new List<byte[]>();

            // NOTE: the raw buffer queue is written by BufferReady
            // (which runs on an asynchronous thread) and read by GetRawWaveformData
            // (which runs on the main thread), so read/write operations need to be synchronized
            lock (waveformDataLock)
            {
                while(m_rawBufferQueue.Count > 0)
                {
                    rawWaveformList.Add(m_rawBufferQueue.Dequeue());
                }

                RawDataReady = false;
            }

            return rawWaveformList;
        }

        /// <summary>
        /// Runs the BufferReady handler directly on the caller's thread. The handler runs for one
        /// caller at a time, so it cannot overlap with the event.
        /// </summary>
        public override void UpdateBuffers()
        {
            BufferReady(null, null);
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        private void BufferReady(object sender, EventArgs e)
        {
            if (!Capturing || activeMicrophone == null) return;

            try
            {
                // GetData returns the number of bytes it copied. A result of 0 means nothing is
                // queued and nothing is counted as dropped.
                var bufferSize = activeMicrophone.GetData(m_waveformData, 0, m_waveformData.Length);
                var expectedBuffers = m_samplesPerSecond / (double)m_notifySize;

                // The lock wait is 500 ms divided by the expected number of notifications per
                // second. At 16000 samples per second that is 16000 / 2048 = 7.8125, which gives a
                // wait of 64 ms. If the lock is not free in time, the chunk is counted as dropped.
                if (bufferSize > 0 && Monitor.TryEnter(waveformDataLock, (int)(500 / expectedBuffers)))
                {
                    try
                    {
                        // The queue is trimmed to five buffers before the new one is added, so it
                        // never holds more than six. Every discarded buffer is counted in
                        // DroppedFrames.
                        while (m_rawBufferQueue.Count > 5)
                        {
                            m_rawBufferQueue.Dequeue();
                            DroppedFrames++;
                        }

                        // Only the filled bytes are copied, into a new array, because
                        // m_waveformData is overwritten on the next call.
                        var outputBuffer = new byte[bufferSize];
                        Array.Copy(m_waveformData, outputBuffer, bufferSize);

                        m_rawBufferQueue.Enqueue(outputBuffer);
                        RawDataReady = m_rawBufferQueue.Count > 0;
                        AlignedDataReady = m_alignedBufferQueue.Count > 0;
                    }
                    finally
                    {
                        Monitor.Exit(waveformDataLock);
                    }
                }
                else if (bufferSize > 0)
                {
                    DroppedFrames++;
                }
            }
            catch (NoMicrophoneConnectedException)
            {
                HandleMicrophoneDisconnected();
            }
        }

        /// <summary>
        /// Returns the connected input devices
        /// </summary>
        public static MicrophoneInfo[] EnumerateDevices()
        {
            var enumeratedDevices = new List<MicrophoneInfo>();

            foreach (var microphone in Microphone.All)
            {
                if (microphone.IsConnected())
                {
                    // Two microphones with the same name get the same id, and selection then
                    // returns the first connected one.
                    enumeratedDevices.Add(new MicrophoneInfo(microphone.Name.GetHashCode(), microphone.Name));
                }
            }

            return enumeratedDevices.ToArray();
        }

        /// <summary>
        /// A disconnect during Start or Stop goes to HandleMicrophoneDisconnected and is not passed
        /// on to the caller.
        /// </summary>
        private void StartMicrophone()
        {
            if (activeMicrophone == null)
                return;

            try
            {
                activeMicrophone.Start();
            }
            catch (NoMicrophoneConnectedException)
            {
                HandleMicrophoneDisconnected();
            }
        }

        private void StopMicrophone()
        {
            if (activeMicrophone == null)
                return;

            try
            {
                activeMicrophone.Stop();
            }
            catch (NoMicrophoneConnectedException)
            {
                HandleMicrophoneDisconnected();
            }
        }

        private Microphone PickFirstConnectedMicrophone(int microphoneId)
        {
            // An id of 0 means the default microphone only. If the default is absent or unplugged,
            // the method returns null and never falls back to another microphone.
            if (microphoneId == 0)
            {
                if (Microphone.Default != null && Microphone.Default.IsConnected())
                {
                    return Microphone.Default;
                }
            }
            else
            {
                foreach (var mic in Microphone.All)
                {
                    if (microphoneId == mic.Name.GetHashCode() && mic.IsConnected())
                    {
                        return mic;
                    }
                }
            }

            return null;
        }
    }
}

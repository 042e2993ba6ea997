//
// Stand-in for NAudio's WaveOut: the real one plays through winmm.dll, a Windows sound
// device these machines lack. Play starts a background thread that pulls DesiredLatency
// milliseconds of audio from the provider once every DesiredLatency milliseconds, as a sound
// card would, so the ticks run in real time. Where the environment variable MODTEST_WAVEOUT
// names a file, what is pulled is written there as a WAV file; else it is dropped.
//
using System;
using System.Diagnostics;
using System.Threading;

namespace NAudio.Wave
{
    public class WaveOut : IDisposable
    {
        private IWaveProvider m_waveProvider;
        private Thread m_thread;
        private ManualResetEventSlim m_stopEvent = new ManualResetEventSlim(false);

        public int DesiredLatency { get; set; } = 300;

        public void Init(IWaveProvider waveProvider)
        {
            m_waveProvider = waveProvider;
        }

        //
        // start pulling the audio on a thread of its own
        //
        public void Play()
        {
            m_stopEvent.Reset();
            m_thread = new Thread(playThread);
            m_thread.IsBackground = true;
            m_thread.Start();
        }

        //
        // end the thread, which closes the file
        //
        public void Stop()
        {
            m_stopEvent.Set();
            if (m_thread != null)
            {
                m_thread.Join();
                m_thread = null;
            }
        }

        public void Dispose()
        {
            Stop();
        }

        private void playThread()
        {
            WaveFormat waveFormat = m_waveProvider.WaveFormat;
            byte[] buffer = new byte[waveFormat.ConvertLatencyToByteSize(DesiredLatency)];
            string fileName = Environment.GetEnvironmentVariable("MODTEST_WAVEOUT");
            WaveFileWriter writer = string.IsNullOrEmpty(fileName) ? null : new WaveFileWriter(fileName, waveFormat);
            Stopwatch clock = Stopwatch.StartNew();
            long due = 0;
            try
            {
                // one buffer each DesiredLatency, waiting until the next one is due
                while (!m_stopEvent.Wait((int)Math.Max(0, due - clock.ElapsedMilliseconds)))
                {
                    int count = m_waveProvider.Read(buffer, 0, buffer.Length);
                    writer?.Write(buffer, 0, count);
                    due += DesiredLatency;
                }
            }
            finally
            {
                writer?.Dispose();
            }
        }
    }
}

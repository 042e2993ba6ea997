using NAudio.Wave;

namespace MODTest.Modplayer
{
    public class MODMixer
    {
        // reference to the one provided by modplayer
        private IMODChannel[] m_channels;
        private SampleWaveProvider32 m_sampleWaveProvider;
        private IMODTickHook m_tickHook;
        public MODMixer(IMODChannel[] channels, int sampleFrequency, int bpm, IMODTickHook tickHook)
        {
            m_tickHook = tickHook;
            this.setChannels(channels);
            // Order matters: channels and hook must be set before the provider is built from them.
            this.initAudio(sampleFrequency, bpm);
        }

        //
        // get the channels to control them for sampling
        //
        public void setChannels(IMODChannel[] channels)
        {
            m_channels = channels;
        }
        // set the master volume
        public void setMasterVolume(float masterVolume)
        {
            // Valid only after initAudio has run, which the constructor ensures.
            m_sampleWaveProvider.setMasterVolume(masterVolume);
        }
        // mute a channel
        public void muteChannel(int channel, bool mute)
        {
            m_sampleWaveProvider.muteChannel(channel, mute);
        }

        //
        // stop and release the audio output
        //
        public void cleanup()
        {
            // After this waveOut is null, so a second cleanup call would throw.
            waveOut.Stop();
            waveOut.Dispose();
            waveOut = null;

        }

        //
        // change speed on the fly, we are updating the represented value in the waveprovider class
        //
        public void setBPM(int bpm)
        {
            m_sampleWaveProvider.setBPM(bpm);
        }

        NAudio.Wave.WaveOut waveOut;
        private void initAudio(int sampleFrequency, int bpm)
        {
            // create sample player
            m_sampleWaveProvider = new SampleWaveProvider32(m_channels, m_tickHook, sampleFrequency, bpm);
            
            // set sample frequeny
            m_sampleWaveProvider.SetWaveFormat(sampleFrequency, 2);
            
            waveOut = new WaveOut();
            // Latency in milliseconds for WaveOut's output buffers.
            waveOut.DesiredLatency = 300;

            // init the wave out object
            waveOut.Init(m_sampleWaveProvider);
            // start hearing the sound
            waveOut.Play();

        }
    }
}

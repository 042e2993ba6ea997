//
// some sound providing wraper
//
namespace MODTest.Modplayer
{
    /// <summary>
    /// Mixes four channels into interleaved stereo and calls the tick hook at a rate set by the
    /// BPM.
    /// </summary>
    public class SampleWaveProvider32 : WaveProvider32
    {
        private IMODChannel[] m_channels;
        private IMODTickHook m_tickHook;
        private int m_sampleFrequency;
        private float m_masterVolume;
        private long m_bigCounter;
        private int m_bpm = 125;
        /// <summary>
        /// Exactly four entries, so muteChannel accepts channel indexes 0 to 3 only.
        /// </summary>
        private bool[] muteCX = new bool[4] { false, false, false, false };


        //
        // Modul is creating an instance of this class with given parameters
        // e.g. channels to handle, samples to play, delegates for tick and 
        // some audio DSP specifics like sample rate (frequency) and so on
        //
        public SampleWaveProvider32(IMODChannel[] channels, IMODTickHook tickHook, int sampleFrequency, int bpm)
        {
            m_sampleFrequency = sampleFrequency;
            m_channels = channels;
            m_tickHook = tickHook;
            m_bigCounter = 0;
            m_bpm = bpm;
            m_masterVolume = 1.0f;
            this.muteCX[0] = this.muteCX[1] = this.muteCX[2] = this.muteCX[3] = false;
        }
        //
        // set the internal volume (not the volume what goes to the modplayer)
        //
        public void setMasterVolume(float masterVolume)
        {
            m_masterVolume = masterVolume;
        }
        //
        // mute extern access
        //
        public void muteChannel(int channel, bool mute)
        {
            this.muteCX[channel] = mute;
        }
        //
        // change the speed on the fly
        //
        public void setBPM(int bpm)
        {
            m_bpm = bpm;
        }


        //
        //
        // i think we need another provider to convert this to 16 bit ...
        //
        public override int Read(float[] buffer, int offset, int sampleCount)
        {
            //
            // mix the 4 channels into 2 stereo channels, left and right,
            // scaled down into the float range
            //

            float div16 = 65536; 
            
            // Steps by two because each frame writes a left and a right value; an odd count leaves
            // the last slot unwritten.
            for (int i = 0; i + 1 < sampleCount; i += 2 )
            {
                float valueLeft = 0;
                // Channels 0 and 3 go left, 1 and 2 go right.
                valueLeft += this.muteCX[0] ? 0 : m_channels[0].getValueInc() / div16;
                valueLeft += this.muteCX[3] ? 0 : m_channels[3].getValueInc() / div16;

                float valueRight = 0;
                valueRight += this.muteCX[1] ? 0 : m_channels[1].getValueInc() / div16;
                valueRight += this.muteCX[2] ? 0 : m_channels[2].getValueInc() / div16;

                buffer[i + offset + 0] = valueLeft * m_masterVolume;
                buffer[i + offset + 1] = valueRight * m_masterVolume;

                // adjust this according to log speed
                if (m_bigCounter >= m_sampleFrequency / ((2*m_bpm)/ 5))
                {
                    m_bigCounter = 0;
                    if (m_tickHook != null)
                    {
                        m_tickHook.tick();
                    }
                }
                // The counter is per stereo frame, not per float written.
                m_bigCounter++;

                

            }
            // Always reports the full count, so the stream never ends by itself.
            return sampleCount;
           
        }

        
    }
}

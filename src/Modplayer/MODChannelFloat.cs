using System;

namespace MODTest.Modplayer
{
    /// <summary>
    /// Channel that keeps the position as a float, so fractional steps accumulate without
    /// fixed-point rounding.
    /// </summary>
    public class MODChannelFloat : IMODChannel, IPrint
    {
        //
        // internal vars for floating point sample creation
        //
        private float m_currentPosition;
        private int m_sampleFrequency;
        private float m_increment;
        private float m_repeatStart;
        private float m_repeatLength;
        private uint m_hwVolume;
        private uint m_hwSampleLength;
        private float m_currentValue;
        private IPrint m_iPrint;

        //
        // constructor for initializing the members
        //
        public MODChannelFloat(IPrint iprint, int sampleFrequency)
        {
            m_currentPosition = 0;
            m_increment = 0;
            m_iPrint = iprint;
            m_sampleFrequency = sampleFrequency;
            m_hwVolume = 0;
            m_hwSampleLength = 0;
            m_repeatStart = 0;
            m_repeatLength = 0;
            print("Create MODChannelFloat\n");
        }

        //
        // return the value calculated by the last getValueInc call
        //
        public override int getValue()
        {
            return (int)this.m_currentValue;
        }
        //
        // return the value at the correct position and inc the position after that
        //
        public override int getValueInc()
        {
            m_currentValue = 0;
            try
            {
                if (data != null)
                {
                    // order matters here!
                    if (this.m_repeatLength > 2 && this.m_currentPosition >= this.m_repeatLength + this.m_repeatStart)
                    {
                        // Subtracting the loop length rather than resetting to the loop start
                        // keeps the fractional part of the position.
                        this.m_currentPosition -= this.m_repeatLength;
                    }
                    // Compared against n_length, not the hardware length set through
                    // setHWSampleLength.
                    if (this.m_currentPosition < n_length)
                    {
                        m_currentValue = data[(int)this.m_currentPosition];
                        m_currentValue *= this.m_hwVolume;
                        this.m_currentPosition += this.m_increment;
                    }
                }
            }
            catch (Exception) { }
            return (int)m_currentValue;
        }

        //
        // (latch) set the start of the current sample position
        //
        public override void setHWSampleStart(uint start)
        {
            m_currentPosition = start;
        }
        //
        // (latch) set the repeat start of the current sample position
        //
        public override void setRepeatStart(uint start)
        {
            m_repeatStart = start;
        }
        //
        // (latch) set the repeat length in samples 
        //
        public override void setRepeatLength(uint length)
        {
            m_repeatLength = length;
        }
        //
        // set hardware (or amiga) volume
        //
        public override void setHWVolume(uint volume)
        {
            m_hwVolume = volume;
        }
        //
        // set hardware (or amiga) periode
        // this influences the inc value and so the speed of the sample
        //
        public override void setHWPeriode(int periode)
        {
            // this constant needs to change in accordance to PAL/NTSC and firmware dependencies
            //
            int frequency = (int)(7093789f / (periode * 2f));
            this.m_increment = (float)frequency / m_sampleFrequency;
            // A zero period makes the float division give infinity, which the int cast does not
            // turn into a usable frequency, so callers should avoid it.
            if (this.m_increment < 0)
                this.m_increment = 0;
        }
        //
        // set hardware (or amiga) sample latch length
        //
        public override void setHWSampleLength(uint length)
        {
            m_hwSampleLength = length;
        }


        public void print(string txt)
        {
            if (m_iPrint != null)
            {
                m_iPrint.print(txt);
            }
        }
        public void dprint(string txt)
        {
            if (m_iPrint != null)
            {
                m_iPrint.dprint(txt);
            }
        }
    }
}

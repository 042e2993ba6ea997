using System;
using System.Linq;

namespace MODTest.Modplayer
{
    //
    // class for generating samples with integers (16 bit) (fast)
    //
    public class MODChannelInteger : IMODChannel, IPrint
    {
        //
        // internal vars for integer sample creation
        //
        private int m_currentValue;        // last calculated value
        private UInt16 m_repeatStart; // latch repeat start for looping
        private UInt16 m_repeatLength; // latch repeat length for looping
        private UInt16 m_increment; // the memory position inc (by periode) this one is a bit dangerous
        private Int16 m_volume;      // output volume multiplyer
        private UInt32 m_currentPosition; // current position in memory
        private UInt16 m_sampleLength; // set length for this sample
        private IPrint m_iPrint;
        private longDivision m_udiv = new longDivision();

        //
        // constructor for initializing the members
        //
        public MODChannelInteger(IPrint iprint, int sampleFrequency)
        {
            m_currentPosition = 0;
            m_increment = 0;
            m_iPrint = iprint;
            m_volume = 0;
            m_sampleLength = 0;
            m_repeatStart = 0;
            m_repeatLength = 0;
            print("Create MODChannelInteger\n");
        }

        //
        // return the value calculated by the last getValueInc call
        //
        public override int getValue()
        {
            return m_currentValue;
        }
        //
        // return the value at the correct position and inc the position after that
        //
        public override int getValueInc()
        {
            m_currentValue = 0;

            if (data != null)
            {
                // The position is 16.16 fixed point; the upper 16 bits are the sample index.
                if ((this.m_currentPosition >> 16) >= this.m_repeatLength + this.m_repeatStart)
                {
                    // Unlike the float channel this drops the fraction and restarts exactly at the
                    // loop start.
                    this.m_currentPosition = ((uint)this.m_repeatStart) << 16;
                }
                if ((this.m_currentPosition >> 16) < this.m_sampleLength)
                {
                    m_currentValue = data[this.m_currentPosition >> 16] * m_volume;
                    // The increment is added twice, so each output step moves two increments.
                    this.m_currentPosition += this.m_increment;
                    this.m_currentPosition += this.m_increment;
                }
            }

            return m_currentValue;

        }

        //
        // set hardware (or amiga) sample latch start, in the position's 16.16 fixed point
        //
        public override void setHWSampleStart(uint start)
        {
            m_currentPosition = start << 16;
        }
        //
        // set repeat start cause we are looping this sample
        //
        public override void setRepeatStart(uint start)
        {
            m_repeatStart = (UInt16)start;
        }
        //
        // set repeat length, short loops are treated as no loop
        //
        public override void setRepeatLength(uint length)
        {
            // A loop of two samples or less becomes 0xFFFF, which pushes the wrap test past any
            // 16-bit length, so the sample plays once.
            m_repeatLength = (UInt16)((length <= 2) ? 0xFFFF : length);
        }
        //
        // set the volume for this sample as output volume, not the player volume
        //
        public override void setHWVolume(uint volume)
        {
            m_volume = (Int16)volume;
        }

        // 
        // yes you must change the calculation if you change the sample frequency 
        // otherwhise your song will go fast or slow :)
        // this magic number should be moved into a variable I think
        //
        public override void setHWPeriode(int periode)
        {
            // this constant needs to change in accordance to PAL/NTSC and firmware dependencies
            //
            // long divide routine
            // we are looking for a value here not for the remainder
            if (periode == 0)
            {
                m_increment = 0;
                return;
            }
            uint dividend = 3631996;
            uint divider = (uint)periode;
            // now divide 21 bits so we have "normal" fixed point
            m_udiv.init(dividend, divider, 21);
            for (int i = 0; i < 22; i++) // no upper bit is set in our dividend so we can start from zero
                m_udiv.step();
            // put it into the increment
            m_increment = (UInt16)m_udiv.quotient;
        }

        //
        // set the latched (hardware) length of the sample in bytes or (in this player) in 16 bit words
        //
        public override void setHWSampleLength(uint length)
        {
            m_sampleLength = (UInt16)length;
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
    //
    // some division algorithm (maybe remove this into a test module)
    // 
    public class longDivision
    {
        //
        // internal members
        //
        private uint m_remainder;
        private uint m_quotient;
        private uint m_bitCounter;
        private uint m_dividend;
        private uint m_divider;

        //
        // gateway
        //
        public uint remainder
        {
            get { return m_remainder; }
        }

        public uint quotient
        {
            get { return m_quotient; }
        }

        //
        // constructor
        //
        public longDivision()
        {
            m_remainder = 0;
            m_quotient = 0;
            init(0,0,0);
        }

        //
        // init the routine
        // call step until bitCounter == 0
        //
        public void init(uint idividend, uint idivider, uint ibitCount)
        {
            m_dividend = idividend;
            m_divider = idivider;
            // Bits are read from this index down to zero, so step must run ibitCount + 1 times.
            m_bitCounter = ibitCount;
            m_remainder = 0;
            m_quotient = 0;

        }

        //
        // step algorithm by one bit
        //
        public void step()
        {
            //
            // remainder is shifted on the left while the dividend bits are taken from the top down
            //
            // move the remainder up
            m_remainder <<= 1;
            // clear the lowest bit
            m_remainder &= ~1u;

            // add bit from divdend
            m_remainder |= (m_dividend >> (int)m_bitCounter) & 1;

            // A divider of zero always passes this test, setting every quotient bit.
            if (m_remainder >= m_divider)
            {
                // remove divider
                m_remainder -= m_divider;
                // adjust quotient
                m_quotient |= (uint)1 << (int)m_bitCounter;
            }
            // After the last step at bit zero this wraps the unsigned counter; init must be called
            // before stepping again.
            m_bitCounter--;
            
        }
    }
}

/*
 * Holds one sample's name, length, fine tune, volume, repeat start, repeat length and Int16 data,
 * each behind a plain get/set property with no checks between them, so setting length leaves data
 * untouched.
 */
using System;

namespace MODTest
{
    public class MODSample
    {
        private string m_name;
        private uint m_length;
        private ushort m_fineTune;
        private ushort m_volume;
        private uint m_repeatStart;
        private uint m_repeatLength;
        private Int16[] m_data;

        public MODSample()
        {
            m_name = "";
            m_length = 0;
            m_fineTune = 0;
            m_volume = 0;
            m_repeatStart = 0;
            m_repeatLength = 0;
            // data starts as a one-element array rather than null, so reading index 0 of a fresh
            // sample yields zero instead of throwing.
            m_data = new Int16[1];
        }
        
        public string name
        {

            get { return m_name; }
            set { m_name = value; }
        }
        public uint length
        {

            get { return m_length; }
            set { m_length = value; }
        }
        public ushort fineTune
        {

            get { return m_fineTune; }
            set { m_fineTune = value; }
        }
        public ushort volume
        {

            get { return m_volume; }
            set { m_volume = value; }
        }

        public uint repeatStart
        {

            get { return m_repeatStart; }
            set { m_repeatStart = value; }
        }
        public uint repeatLength
        {

            get { return m_repeatLength; }
            set { m_repeatLength = value; }
        }

        /// <summary>
        /// The getter and setter pass the array reference itself, so writes through one holder are
        /// seen by every other.
        /// </summary>
        public Int16[] data
        {

            get { return m_data; }
            set { m_data = value; }
        }
    }
}

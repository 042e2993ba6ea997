using NAudio.Wave;
using System.Linq;

namespace MODTest.Modplayer
{
    //
    // this class uses a more effective way to copy the not anymore bytes but floats into a buffer
    // result is cleaner as well cause we get this builtin converter from IEEE to PCM
    //
    public abstract class WaveProvider32 : IWaveProvider
    {
        private WaveFormat waveFormat;

        #region IWaveProvider Members


        //
        // creates Fp32 wave in 44100 1 
        //
        public WaveProvider32()
            : this(44100, 1)
        {
            
        }

        public WaveProvider32(int sampleRate, int channels)
        {
            this.SetWaveFormat(sampleRate,channels);
        }

        public void SetWaveFormat(int sampleRate, int channels)
        {
            // this is in fact a float32bit 
            this.waveFormat = WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, channels);
        }
        
        //
        // read the data as bytes and return it with float32 values
        // also calculte the acttual sample count
        //
        public int Read(byte[] buffer, int offset, int count)
        {
            // WaveBuffer lays a float view over the same byte array, so no copy is made.
            WaveBuffer waveBuffer = new WaveBuffer(buffer);
            // we have 4 bytes per sample
            // convert it into float
            int sampleCount = count / (sizeof(float));
            // calc byte count again cause we use float not bytes
            int bytesWritten = Read(waveBuffer.FloatBuffer, offset / 4, sampleCount) * (sizeof(float));
            return bytesWritten;

        }

        public WaveFormat WaveFormat
        {
            get { return this.waveFormat; }
        }

        //
        // call this
        //
        public abstract int Read(float[] buffer, int offset, int sampleCount);

        #endregion
    }
}

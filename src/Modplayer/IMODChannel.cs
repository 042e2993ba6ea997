/*
 * Abstract base for one playback channel. Its public n_ properties hold per-channel player state,
 * and the constructor zeroes all of them. Its abstract methods let each subclass turn latched
 * start, length, repeat, volume and period settings into output values. The mixer in this program
 * calls getValueInc once per output sample, which reads the current value and then advances the
 * position.
 */
using System;

namespace MODTest.Modplayer
{
    //
    // note we could use a interface replacing most functions with properties
    public abstract class IMODChannel
    {
        public IMODChannel()
        {
            n_loopCount = 0;
            n_loopPos = 0;
            n_tremolocmd = 0;
            n_vibratocmd = 0;
            n_glissfunk = 0;
            n_toneportspeed = 0;
            n_toneportdirec = 0;
            n_wantPeriode = 0;
            n_start = 0;
            n_cmd = 0;
            n_length = 0;
            n_realLength = 0;
            n_repeatLength = 0;
            n_repeatStart = 0;
            n_volume = 0;
            n_fineTune = 0;
            n_sampleNumber = 0;
            n_periode = 0;
            n_note = 0;
            n_wavecontrol = 0;
            n_vibratopos = 0;
            n_tremolopos = 0;
            // data starts null; both channel subclasses check for null and output zero until a
            // sample array is assigned.
            data = null;

        }
        //
        // protracker variables
        //
        public uint n_loopCount { get; set; }
        public uint n_loopPos { get; set; }
        public uint n_tremolocmd { get; set; }
        public uint n_vibratocmd { get; set; }
        public uint n_glissfunk { get; set; }
        public int n_toneportspeed { get; set; }
        public uint n_toneportdirec { get; set; }
        public int n_wantPeriode { get; set; }
        public uint n_start { get; set; }
        public uint n_cmd { get; set; }
        public uint n_length { get; set; }
        public uint n_realLength { get; set; }
        public uint n_repeatLength { get; set; }
        public uint n_repeatStart { get; set; }
        public uint n_volume { get; set; }
        public uint n_fineTune { get; set; }
        public uint n_sampleNumber { get; set; }
        public int n_periode { get; set; }
        public uint n_note { get; set; }
        public uint n_wavecontrol { get; set; }
        public uint n_vibratopos { get; set; }
        public uint n_tremolopos { get; set; }
        public Int16[] data { get; set; }

        /// <summary>
        /// getValueInc reads and then advances; getValue only repeats the last value getValueInc
        /// produced, without moving.
        /// </summary>
        public abstract int getValueInc();
        public abstract int getValue();

        public abstract void setRepeatStart(uint start);
        public abstract void setRepeatLength(uint length);
        public abstract void setHWVolume(uint volume);
        /// <summary>
        /// Takes a signed period; the integer channel turns zero into a zero increment, so its
        /// position stops advancing.
        /// </summary>
        public abstract void setHWPeriode(int periode);
        public abstract void setHWSampleLength(uint length);
        public abstract void setHWSampleStart(uint start);

    }
}

/*
 * MODTest.cs
 *
 * This class is called MOD in this version to make clear
 * the capability of the class.
 * 
 * MOD loads and plays MOD music.
 * 
 */

using System;
using System.IO;
using System.Linq;
using System.Text;
using MODTest.Modplayer;

namespace MODTest
{
    /// <summary>
    /// Keeps one loaded song (header, 31 samples, song position list and pattern cells) and plays
    /// it on four channels. It reads a new row every m_speed calls to tick() and runs per-tick
    /// effects on the calls in between. The object hands itself to each channel and to the mixer.
    /// Playback state (position, row, speed, delay) lives in these fields, and per-channel state
    /// lives in the channel objects.
    /// </summary>
    public class MOD : MODTools, IPrint, IMODTickHook
    {
        /// <summary>
        /// The (i)Print Interface
        /// </summary>
        IPrint m_iPrint;

        /// <summary>
        /// Name of the song
        /// </summary>
        string m_songName = "";

        /// <summary>
        /// Number of the last pattern
        /// </summary>
        ushort m_songLength;

        /// <summary>
        /// Sort of "End mark"???
        /// </summary>
        ushort m_dummy;

        /// <summary>
        /// Sort of "Programm" of the song
        /// </summary>
        ushort[] m_songPositions;

        /// <summary>
        /// Marker for a MOD song
        /// </summary>
        uint m_marker;

        /// <summary>
        /// The pattern collection
        /// </summary>
        uint[, , ] m_patterns;

        /// <summary>
        /// Number of loaded patterns
        /// </summary>
        int m_maxPatterns;

        /// <summary>
        /// The song samples collection
        /// </summary>
        MODSample[] m_samples;

        /// <summary>
        /// The Channels
        /// </summary>
        IMODChannel[] m_channels;

        /// <summary>
        /// Mixer control unit
        /// </summary>
        MODMixer m_mixer;

        /// <summary>
        /// Sample frequency of the MOD file
        /// </summary>
        const int c_sampleFrequency = 32000;

        /// <summary>
        /// Enumeration of channel type
        /// </summary>
        public enum e_channelType { C_FLOAT, C_INTEGER };

        /// <summary>
        /// Is the MOD playing right now?
        /// </summary>
        bool m_isPlaying;

        /// <summary>
        /// Smallest periode
        /// </summary>
        const uint c_minimalPeriode = 56;

        /// <summary>
        /// Largest periode
        /// </summary>
        const uint c_maximalPeriode = 1079;

        // internal variables
        /// <summary>
        /// Position in the song
        /// </summary>
        int m_currentSongPosition;

        /// <summary>
        /// Note in the pattern
        /// </summary>
        int m_currentRowPosition;

        /// <summary>
        /// Saved note position for set position jump
        /// </summary>
        int m_currentRowPositionStore;

        /// <summary>
        /// Saved pattern for use
        /// </summary>
        int m_currentPatternStore;

        /// <summary>
        /// Speed of the MOD in ticks per note
        /// </summary>
        ushort m_speed;

        /// <summary>
        /// BPM (ticks per minute) of the song
        /// </summary>
        ushort m_bpm;

        /// <summary>
        /// Wait for SongPosition+1
        /// </summary>
        ushort m_patDelayTime;

        /// <summary>
        /// Count ticks until next note
        /// </summary>
        int m_tickCounter;

        /// <summary>
        /// Get current song position
        /// </summary>
        public int currentSongPosition
        {
            get
            {
                return m_currentSongPosition;
            }
            set
            {
                // Any value at or past songLength, or past the 128-entry position list, wraps to
                // position 0, so a caller can step forward without range checks. With songLength
                // 10, setting 10 gives 0 and setting 9 keeps 9.
                if (value >= songLength || value >= m_songPositions.Length)
                {
                    m_currentSongPosition = 0;
                }
                else
                {
                    m_currentSongPosition = value;
                }
            }
        }

        /// <summary>
        /// the modfile   finetune vibratotable
        /// </summary>
        int[] vibratoTable = new int[] {
                            0x00,0x18,0x31,0x4A,0x61,0x78,0x8D,0xA1,
                            0xB4,0xC5,0xD4,0xE0,0xEB,0xF4,0xFA,0xFD,
                            0xFF,0xFD,0xFA,0xF4,0xEB,0xE0,0xD4,0xC5,
                            0xB4,0xA1,0x8D,0x78,0x61,0x4A,0x31,0x18
                        };

        /// <summary>
        /// Create a Mod Object
        /// </summary>
        /// <param name="iprint">The iprinter object</param>
        public MOD(IPrint iprint)
        {
            // The print target may be null; print and dprint then drop their text.
            m_iPrint = iprint;
            // Builds the samples, channels and mixer so the object can be ticked before any file
            // is loaded; tick stays idle until load assigns patterns.
            init();
        }

        /// <summary>
        /// Cleanup function
        /// </summary>
        public void cleanup()
        {
            // Delegates teardown to the mixer created in init; the object's own arrays are left as
            // they are.
            m_mixer.cleanup();
        }

        /// <summary>
        /// Getter for songname
        /// </summary>
        public string songName
        {
            get
            {
                return m_songName;
            }
        }

        /// <summary>
        /// Getter for mixer
        /// </summary>
        public MODMixer mixer
        {
            get
            {
                return m_mixer;
            }
        }

        /// <summary>
        /// Getter for the channel list
        /// </summary>
        public IMODChannel[] channels
        {
            get
            {
                return m_channels;
            }
        }

        /// <summary>
        /// Getter for speed
        /// </summary>
        public uint speed
        {
            get
            {
                return m_speed;
            }
        }

        /// <summary>
        /// Getter for bpm
        /// </summary>
        public uint bpm
        {
            get
            {
                return m_bpm;
            }
        }

        /// <summary>
        /// Getter for currentRowPosition
        /// </summary>
        public int currentRowPosition
        {
            get
            {
                return m_currentRowPosition;
            }
        }

        /// <summary>
        /// Getter for samples
        /// </summary>
        public MODSample[] samples
        {
            get
            {
                return m_samples;
            }
        }

        /// <summary>
        /// Getter for isPlaying
        /// </summary>
        public bool isPlaying
        {
            get
            {
                return m_isPlaying;
            }
        }

        /// <summary>
        /// Getter for patterns
        /// </summary>
        public uint[, , ] patterns
        {
            get
            {
                return m_patterns;
            }
        }

        /// <summary>
        /// Getter for songpositions
        /// </summary>
        public ushort[] songPositions
        {
            get
            {
                return m_songPositions;
            }
        }

        /// <summary>
        /// Getter for songLength
        /// </summary>
        public ushort songLength
        {
            get
            {
                return m_songLength;
            }
        }

        /// <summary>
        /// Getter for maxPatterns
        /// </summary>
        public int maxPatterns
        {
            get
            {
                return m_maxPatterns;
            }
        }

        /// <summary>
        /// Initialize module
        /// </summary>
        private void init()
        {
            // There are always 31 sample slots, matching the 31 headers load reads. Each slot gets
            // an empty object so load can write into it in place.
            m_samples = new MODSample[31];
            for (int i = 0; i < 31; i++)
                m_samples[i] = new MODSample();
            m_songPositions = new ushort[128];
            // The array must exist before setChannelType fills its four slots and before the mixer
            // is built from it.
            m_channels = new IMODChannel[4];
            // Float channels are the default; setChannelType can swap them later.
            setChannelType(e_channelType.C_FLOAT);
            // With m_maxPatterns at 0 and m_patterns still null, tick and traceModData touch no
            // pattern data before a load.
            m_maxPatterns = 0;
            m_isPlaying = false;
            // The tempo is set before the mixer is built so the mixer starts with 125 BPM;
            // clearRuntimeVars sets the same value again.
            m_bpm = 125;
            // The mixer gets the channel array, the fixed 32000 Hz rate, the initial tempo and
            // this object. It has to exist before clearRuntimeVars runs, because that method calls
            // m_mixer.setBPM.
            m_mixer = new MODMixer(m_channels, c_sampleFrequency, m_bpm, this);
            clearRuntimeVars();
        }

        /// <summary>
        /// Set the channel type.
        /// </summary>
        /// <param name="channelType">The channel type</param>
        public void setChannelType(e_channelType channelType)
        {
            // There are always four channels. Each call puts a new channel object into every slot
            // of the existing array, so state held in the old objects is dropped. An enum value
            // outside the two cases leaves the old channels in place.
            for (int i = 0; i < 4; i++)
            {
                switch (channelType)
                {
                    case e_channelType.C_FLOAT:
                        m_channels[i] = new MODChannelFloat(this, c_sampleFrequency);
                        break;
                    case e_channelType.C_INTEGER:
                        m_channels[i] = new MODChannelInteger(this, c_sampleFrequency);
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Clear runtime variables
        /// </summary>
        public void clearRuntimeVars()
        {
            // Resets to the start of the song with the default tempo of 6 ticks per row at 125 BPM
            // and passes that BPM to the mixer. Any pending pattern delay is dropped.
            m_currentSongPosition = 0;
            m_currentRowPosition = 0;
            m_speed = 6;
            m_bpm = 125;
            m_tickCounter = 0;
            m_mixer.setBPM(m_bpm);
            m_patDelayTime = 0;
        }

        /// <summary>
        /// Start to play the song
        /// </summary>
        public void play()
        {
            // Every call restarts from position 0, row 0, and only then enables tick processing.
            clearRuntimeVars();
            m_isPlaying = true;
        }

        /// <summary>
        /// End playing the song
        /// </summary>
        public void stop()
        {
            // Clearing the flag first makes tick() ignore further calls. The one-second pause on
            // the calling thread comes before the sample data of all four channels is detached.
            m_isPlaying = false;
            System.Threading.Thread.Sleep(1000);
            for (int ch = 0; ch < 4; ch++)
            {
                m_channels[ch].data = null;
            }
        }

        /// <summary>
        /// Tick count callback
        /// </summary>
        public void tick()
        {
            // Does nothing until play() has set the flag and load has produced patterns.
            if (m_isPlaying && m_patterns != null)
            {
                m_isPlaying = true;
                // The counter counts up from 0, and a row is read when it reaches m_speed. With
                // speed 6 after play(), calls 1 to 5 run effects and the sixth call reads row 0;
                // the counter then restarts at 0.
                m_tickCounter++;
                // Using >= rather than == means that if effect F lowers the speed below the
                // current count, a row is still read on the next call.
                if (m_tickCounter >= m_speed)
                {
                    m_tickCounter = 0;
                    // While a pattern delay (EEy) is pending, each row boundary only counts it
                    // down. No new row is read, and the stored commands of the current row keep
                    // running on the ticks in between.
                    if (m_patDelayTime == 0)
                    {
                        getNote();
                    }
                    else
                    {
                        m_patDelayTime--;
                    }
                }
                else
                {
                    // Effects that change over time (slides, vibrato, arpeggio, retrigger, cut,
                    // delay) run only on ticks that do not read a row.
                    pt_CheckEffects();
                }
            }
        }

        /// <summary>
        /// This routine is called each tick to set the registers for the right values
        /// </summary>
        private void getNote()
        {
            // Resolves the pattern number through the position list. It also stores the row before
            // any jump, break or loop effect below changes m_currentRowPosition, because
            // pt_JumpLoop reads the stored row.
            m_currentPatternStore = m_songPositions[m_currentSongPosition];
            m_currentRowPositionStore = m_currentRowPosition;
            for (uint chn = 0; chn < 4; chn++)
            {
                IMODChannel currentChannel = m_channels[chn];
                // Each 32-bit cell packs four fields. The top nibble together with bits 12-15
                // forms the sample number, bits 16-27 hold the note periode and bits 0-11 hold the
                // command.
                uint rawNote = m_patterns[m_currentPatternStore, m_currentRowPositionStore, chn];
                // Example: rawNote 0x11AC3C20 gives sample (1 << 4) | 3 = 19, note 0x1AC = 428 and
                // command 0xC20.
                uint sampleNumber = (((rawNote >> 28) << 4) | ((rawNote >> 12) & 0xf));
                uint note = (rawNote >> 16) & 0xfff;
                uint command = rawNote & 0xfff;
                // The command and note are stored on the channel even for empty cells, so
                // pt_CheckEffects on later ticks sees this row's command; a zero command switches
                // those effects off.
                currentChannel.n_cmd = command;
                currentChannel.n_note = note;
                // An empty cell, whatever its sample bits, restarts nothing. It only re-sends the
                // unmodulated periode, which drops any vibrato or arpeggio offset left on the
                // hardware.
                if (command == 0 && note == 0)
                {
                    currentChannel.setHWPeriode(currentChannel.n_periode);
                }
                else
                {

                    // Sample numbers are 1-based: 0 keeps the current instrument and values above
                    // 31 are ignored. Loading a sample resets the start offset, volume and loop
                    // settings to the sample's values and attaches its data. The hardware start is
                    // only set later, by pt_SetPeriod.
                    if (sampleNumber > 0 && sampleNumber <= m_samples.Length)
                    {
                        currentChannel.n_sampleNumber = sampleNumber;
                        MODSample sample = m_samples[sampleNumber - 1];
                        currentChannel.n_start = 0;
                        currentChannel.n_length = sample.length;
                        currentChannel.n_realLength = sample.length;
                        currentChannel.n_fineTune = sample.fineTune;
                        currentChannel.n_volume = sample.volume;
                        currentChannel.n_repeatStart = sample.repeatStart;
                        currentChannel.n_repeatLength = sample.repeatLength;

                        currentChannel.data = sample.data;
                    }

                    // Without a note the periode is left alone, and only the once-per-row effects
                    // (offset, jump, break, E commands, speed, volume) are applied.
                    if (note == 0)
                    {
                        pt_CheckMoreEffects(currentChannel);
                    }
                    else if (effect(command) == 0x3 || effect(command) == 0x5)
                    {
                        // With tone portamento (3 or 5) the note becomes the slide target instead
                        // of a new periode, so the sample is not restarted.
                        pt_ChkTonePorta(currentChannel);
                    }
                    else if (effect(command) == 0x9)
                    {
                        // Effect 9 runs first so pt_SampleOffset sets n_start before pt_SetPeriod
                        // sends it to the hardware. pt_SetPeriod then runs the same effect again
                        // with the same result.
                        pt_CheckMoreEffects(currentChannel);
                        pt_SetPeriod(currentChannel);
                    }
                    else if (effect(command) == 0xE && effect_ext(command) == 0x5)
                    {
                        // Effect E5 replaces the finetune before the note is looked up, so the new
                        // tuning already applies to this note.
                        pt_DoSetFineTune(currentChannel);
                        pt_SetPeriod(currentChannel);
                    }
                    else
                    {
                        // A normal note looks up the tuned periode and restarts the sample.
                        pt_SetPeriod(currentChannel);
                    }
                }
                // Volume goes to the hardware after the effects, so a C, EA or EB effect in this
                // row is heard on the same tick.
                currentChannel.setHWVolume(currentChannel.n_volume);
            }
            // The row advances only after all four channels are done, which is why jumps, breaks
            // and loops set m_currentRowPosition to one less than their target row.
            m_currentRowPosition++;
            // Patterns always have 64 rows; after row 63, play moves on to the next song position.
            if (m_currentRowPosition >= 64)
            {
                m_currentRowPosition = 0;
                m_currentSongPosition++;
            }
            // Wraps to position 0 at the end of the song or past the 128-entry list. This also
            // catches a position jump or pattern break that pointed beyond the song.
            if (m_currentSongPosition >= m_songLength || m_currentSongPosition >= m_songPositions.Length)
            {
                m_currentSongPosition = 0;
            }
        }

        /// <summary>
        /// Set the periode for the current channel
        /// </summary>
        /// <param name="currentChannel">current channel</param>
        private void pt_SetPeriod(IMODChannel currentChannel)
        {
            // n_note holds the untuned periode from the cell. searchPeriode maps it to the
            // channel's finetune, or returns it unchanged if it is not a table note.
            currentChannel.n_periode = searchPeriode(
                                            currentChannel.n_note,
                                            currentChannel.n_fineTune
                                       );
            // n_cmd >> 4 is the top eight bits of the 12-bit command, so 0xED matches a note delay
            // EDy. The sample restart is then left to pt_NoteDelay at tick y; with y 0 that
            // happens in the pt_CheckMoreEffects call below.
            if (currentChannel.n_cmd >> 4 != 0xED)
            {
                // Bit 2 of n_wavecontrol (set by E4) and bit 6 (set by E7) decide whether a new
                // note resets the vibrato and tremolo phase to 0.
                if (((currentChannel.n_wavecontrol >> 2) & 0x1) != 0)
                {
                    currentChannel.n_vibratopos = 0;
                }
                if (((currentChannel.n_wavecontrol >> 6) & 0x1) != 0)
                {
                    currentChannel.n_tremolopos = 0;
                }
                // Restarts the sample at n_start (0 or the 9xy offset) with its loop settings; the
                // same five calls appear in pt_RetrigNote and pt_NoteDelay.
                currentChannel.setHWSampleStart(currentChannel.n_start);
                currentChannel.setHWSampleLength(currentChannel.n_length);
                currentChannel.setHWPeriode(currentChannel.n_periode);
                currentChannel.setRepeatStart(currentChannel.n_repeatStart);
                currentChannel.setRepeatLength(currentChannel.n_repeatLength);
            }
            // The once-per-row effects are applied after the note is set, so an effect C overrides
            // the sample's default volume.
            pt_CheckMoreEffects(currentChannel);
        }

        /// <summary>
        /// Checl the effects for the current row
        /// </summary>
        void pt_CheckEffects()
        {
            // Runs on every tick that does not read a row, for all four channels.
            for (int chn = 0; chn < 4; chn++)
            {
                IMODChannel currentChannel = m_channels[chn];

                // Command 0 means no effect at all rather than an arpeggio with zero offsets, so
                // the channel only gets its volume re-sent.
                if (currentChannel.n_cmd > 0)
                {
                    // The first switch handles periode effects. Any other effect, including 7 and
                    // A, re-sends n_periode, which clears a leftover vibrato or arpeggio offset.
                    switch (effect(currentChannel.n_cmd))
                    {
                        case 0x0:
                            pt_Arpeggio(currentChannel);
                            break;
                        case 0x1:
                            pt_PortaUp(currentChannel);
                            break;
                        case 0x2:
                            pt_PortaDown(currentChannel);
                            break;
                        case 0x3:
                            pt_TonePortamento(currentChannel);
                            break;
                        case 0x4:
                            pt_Vibrato(currentChannel);
                            break;
                        case 0x5:
                            pt_TonePlusVolSlide(currentChannel);
                            break;
                        case 0x6:
                            pt_VibratoPlusVolSlide(currentChannel);
                            break;
                        case 0xE:
                            pt_ECommands(currentChannel);
                            break;
                        default:
                            currentChannel.setHWPeriode(currentChannel.n_periode);
                            break;
                    }

                    // The second switch handles volume effects. Tremolo writes its modulated
                    // volume to the hardware itself, so continue skips the n_volume write that
                    // would undo it.
                    switch (effect(currentChannel.n_cmd))
                    {
                        case 0x7:
                            pt_Tremolo(currentChannel);
                            continue;
                        case 0xA:
                            pt_VolumeSlide(currentChannel);
                            break;
                    }
                }
                currentChannel.setHWVolume(currentChannel.n_volume);
            }
        }

        /// <summary>
        /// More direct effects to check while a row may not
        /// contain any effects
        /// </summary>
        /// <param name="currentChannel"></param>
        private void pt_CheckMoreEffects(IMODChannel currentChannel)
        {
            // Called only from the row-reading path, where m_tickCounter is 0, so these effects
            // act once per row. The default case re-sends n_periode.
            switch (effect(currentChannel.n_cmd))
            {
                case 0x9:
                    pt_SampleOffset(currentChannel);
                    break;
                case 0xB:
                    pt_PositionJump(currentChannel);
                    break;
                case 0xD:
                    pt_PatternBreak(currentChannel);
                    break;
                case 0xE:
                    pt_ECommands(currentChannel);
                    break;
                case 0xF:
                    pt_SetSpeed(currentChannel);
                    break;
                case 0xC:
                    pt_VolumeChange(currentChannel);
                    break;
                default:
                    currentChannel.setHWPeriode(currentChannel.n_periode);
                    break;
            }
        }

        /// <summary>
        /// E-Commands (sub effects)
        /// </summary>
        /// <param name="currentChannel"></param>
        private void pt_ECommands(IMODChannel currentChannel)
        {
            // Reached on the row tick through pt_CheckMoreEffects and on every other tick through
            // pt_CheckEffects. That is why handlers meant to act once check m_tickCounter, while
            // the setter handlers simply write the same value again each tick.
            switch (effect_ext(currentChannel.n_cmd))
            {
                case 0x0:
                    pt_FilterOnOff(currentChannel);
                    break;
                case 0x1:
                    pt_FinePortaUp(currentChannel);
                    break;
                case 0x2:
                    pt_FinePortaDown(currentChannel);
                    break;
                case 0x3:
                    pt_SetGlissControl(currentChannel);
                    break;
                case 0x4:
                    pt_SetVibratoControl(currentChannel);
                    break;
                case 0x5:
                    pt_SetFineTune(currentChannel);
                    break;
                case 0x6:
                    pt_JumpLoop(currentChannel);
                    break;
                case 0x7:
                    pt_SetTremoloControl(currentChannel);
                    break;
                case 0x8:
                    pt_KarplusStrong(currentChannel);
                    break;
                case 0x9:
                    pt_RetrigNote(currentChannel);
                    break;
                case 0xA:
                    pt_VolumeFineUp(currentChannel);
                    break;
                case 0xB:
                    pt_VolumeFineDown(currentChannel);
                    break;
                case 0xC:
                    pt_NoteCut(currentChannel);
                    break;
                case 0xD:
                    pt_NoteDelay(currentChannel);
                    break;
                case 0xE:
                    pt_PatternDelay(currentChannel);
                    break;
                case 0xF:
                    pt_FunkIt(currentChannel);
                    break;
            }
        }

        /// <summary>
        /// Effects of pattern row
        /// </summary>
        /// <param name="currentChannel"></param>
        private void pt_Arpeggio(IMODChannel currentChannel)
        {
            // Cycles through the base note, x table steps up and y table steps up on counter
            // values 0, 1 and 2 modulo 3. With speed 6, ticks 1 to 5 play x, y, base, x, y.
            int newPeriode = 0;
            switch (m_tickCounter % 3)
            {
                case 1:
                    // The offset counts table steps from the already tuned periode, so the lookup
                    // searches the channel's own finetune row. If portamento has moved n_periode
                    // off the table, the lookup prints a message and returns the periode
                    // unchanged.
                    newPeriode = searchPeriodeWithFineTune(
                                    currentChannel.n_periode,
                                    currentChannel.n_fineTune,
                                    effect_x(currentChannel.n_cmd)
                                );
                    break;
                case 2:
                    newPeriode = searchPeriodeWithFineTune(
                                    currentChannel.n_periode,
                                    currentChannel.n_fineTune,
                                    effect_y(currentChannel.n_cmd)
                                );
                    break;
                default:
                    newPeriode = currentChannel.n_periode;
                    break;

            }

            // Only the hardware periode changes; n_periode keeps the base note for the next cycle.
            currentChannel.setHWPeriode(newPeriode);
        }

        /// <summary>
        /// Portamento up
        /// </summary>
        /// <param name="currentChannel"></param>
        private void pt_PortaUp(IMODChannel currentChannel)
        {
            // A lower periode is a higher pitch. Example: periode 428 with xy 0x10 gives 412, and
            // the slide stops at 113.
            int newPeriode = currentChannel.n_periode - (int)effect_xy(currentChannel.n_cmd);
            if (newPeriode < 113)
            {
                newPeriode = 113;
            }
            currentChannel.n_periode = newPeriode;
            currentChannel.setHWPeriode(newPeriode);
        }

        /// <summary>
        /// Portamento down
        /// </summary>
        /// <param name="currentChannel"></param>
        private void pt_PortaDown(IMODChannel currentChannel)
        {
            // Raises the periode by xy on each effect tick and stops at 856.
            int newPeriode = currentChannel.n_periode + (int)effect_xy(currentChannel.n_cmd);
            if (newPeriode > 856)
            {
                newPeriode = 856;
            }
            currentChannel.n_periode = newPeriode;
            currentChannel.setHWPeriode(newPeriode);
        }

        /// <summary>
        /// Portarmento for n_wantPeriode
        /// </summary>
        /// <param name="currentChannel"></param>
        private void pt_TonePortamento(IMODChannel currentChannel)
        {
            // A zero parameter keeps the speed from an earlier 3xy. Effect 5xy always relies on
            // this, since pt_TonePlusVolSlide goes straight to pt_TonePortNoChange.
            uint cmd = effect_xy(currentChannel.n_cmd);
            if (cmd != 0)
            {
                currentChannel.n_toneportspeed = (int)cmd;
            }
            pt_TonePortNoChange(currentChannel);
        }

        /// <summary>
        /// Tone portamento with specified speed and without changing the speed
        /// </summary>
        /// <param name="currentChannel"></param>
        private void pt_TonePortNoChange(IMODChannel currentChannel)
        {
            // n_wantPeriode 0 means there is no target. It is cleared on arrival, so a finished
            // slide stays where it ended.
            if (currentChannel.n_wantPeriode != 0)
            {
                // Direction 0 means the target periode is larger. Example: periode 400, target 428
                // and speed 8 give 408, 416, 424, then 432 is clamped to 428 and the target is
                // cleared.
                if (currentChannel.n_toneportdirec == 0)
                {
                    currentChannel.n_periode += currentChannel.n_toneportspeed;
                    if (currentChannel.n_periode > currentChannel.n_wantPeriode)
                    {
                        currentChannel.n_periode = currentChannel.n_wantPeriode;
                        currentChannel.n_wantPeriode = 0;
                    }
                }
                else
                {
                    currentChannel.n_periode -= currentChannel.n_toneportspeed;
                    if (currentChannel.n_periode < currentChannel.n_wantPeriode)
                    {
                        currentChannel.n_periode = currentChannel.n_wantPeriode;
                        currentChannel.n_wantPeriode = 0;
                    }
                }
                currentChannel.setHWPeriode(currentChannel.n_periode);
            }
        }

        /// <summary>
        /// Tone portamento
        /// </summary>
        /// <param name="currentChannel"></param>
        private void pt_ChkTonePorta(IMODChannel currentChannel)
        {
            // Sets the target from the note and then runs the row's once-per-row effects. The
            // periode itself is not changed, so the slide starts from wherever the channel
            // currently is.
            pt_SetTonePorta(currentChannel);
            pt_CheckMoreEffects(currentChannel);
        }

        /// <summary>
        /// Set the tone portamento
        /// </summary>
        /// <param name="currentChannel"></param>
        private void pt_SetTonePorta(IMODChannel currentChannel)
        {
            // The target is tuned with the channel's current finetune.
            int newPeriode = searchPeriode(currentChannel.n_note, currentChannel.n_fineTune);
            currentChannel.n_wantPeriode = newPeriode;
            // Equal periodes get direction 1; the first slide step then goes below the target, is
            // clamped back to it and ends the slide.
            if (newPeriode > currentChannel.n_periode)
            {
                currentChannel.n_toneportdirec = 0;
            }
            else
            {
                currentChannel.n_toneportdirec = 1;
            }
        }

        /// <summary>
        /// Set vibrato
        /// </summary>
        /// <param name="currentChannel"></param>
        private void pt_Vibrato(IMODChannel currentChannel)
        {
            // The low nibble of the parameter sets depth and the high nibble sets speed. A zero
            // nibble keeps the stored value, so 4x0 changes only the speed and 40y only the depth.
            uint cmd = effect_xy(currentChannel.n_cmd);
            if (cmd != 0)
            {
                if ((cmd & 0xF) != 0)
                {
                    currentChannel.n_vibratocmd &= 0xF0;
                    currentChannel.n_vibratocmd |= cmd & 0xF;
                }
                if ((cmd & 0xF0) != 0)
                {
                    currentChannel.n_vibratocmd &= 0x0F;
                    currentChannel.n_vibratocmd |= (cmd & 0xF0);
                }
            }
            pt_Vibrato2(currentChannel);
        }

        /// <summary>
        /// Vibrato without setting the vibrato command
        /// </summary>
        /// <param name="currentChannel"></param>
        private void pt_Vibrato2(IMODChannel currentChannel)
        {

            // The phase runs from 0 to 63. The low five bits index the 32-entry half-wave table,
            // and bit 5 selects the negative half.
            uint vibratoPosTab = currentChannel.n_vibratopos & 31;
            bool minus = (currentChannel.n_vibratopos & 32) != 0;
            int vibratoValueFromTable = 0;
            // The low two bits of n_wavecontrol pick the wave: 0 reads the table, 1 builds a ramp,
            // and 2 or 3 give no offset.
            switch (currentChannel.n_wavecontrol & 3)
            {
                case 0:
                    vibratoValueFromTable = vibratoTable[vibratoPosTab];
                    vibratoValueFromTable = minus ? -vibratoValueFromTable : vibratoValueFromTable;
                    break;
                case 1:
                    if (minus)
                    {
                        // Ramp example: phase 4 gives 255 - 32 = 223, while phase 36 (negative
                        // half, index 4) gives -32.
                        vibratoValueFromTable = 0 - ((int)currentChannel.n_vibratopos & 31) * 8;
                    }
                    else
                    {
                        vibratoValueFromTable = 255 - (((int)currentChannel.n_vibratopos & 31) * 8);
                    }
                    break;
                case 2:
                case 3:
                    break;
            }
            // Scales by depth and divides by 128. A ramp value of 223 with depth 8 gives 1784 >> 7
            // = 13, which is added to the periode. The shift rounds negative values down, so -256
            // >> 7 is -2.
            vibratoValueFromTable *= (int)currentChannel.n_vibratocmd & 0xF;
            vibratoValueFromTable >>= 7;
            int newPeriod = currentChannel.n_periode + vibratoValueFromTable;
            // The phase advances by the speed nibble on each effect tick; only its low six bits
            // are ever used.
            currentChannel.n_vibratopos += currentChannel.n_vibratocmd >> 4;
            // Only the hardware periode is offset; n_periode stays as the centre value.
            currentChannel.setHWPeriode(newPeriod);
        }

        /// <summary>
        /// Tone portamento and volume slide
        /// </summary>
        /// <param name="currentChannel"></param>
        private void pt_TonePlusVolSlide(IMODChannel currentChannel)
        {
            // Continues the slide with its stored speed and target; the xy of 5xy drives only the
            // volume slide.
            pt_TonePortNoChange(currentChannel);
            pt_VolumeSlide(currentChannel);
        }

        /// <summary>
        /// Vibrato and volume slide
        /// </summary>
        /// <param name="currentChannel"></param>
        private void pt_VibratoPlusVolSlide(IMODChannel currentChannel)
        {
            // Vibrato keeps its stored depth and speed; the xy of 6xy drives only the volume
            // slide.
            pt_Vibrato2(currentChannel);
            pt_VolumeSlide(currentChannel);
        }

        /// <summary>
        /// Tremolo
        /// </summary>
        /// <param name="currentChannel"></param>
        private void pt_Tremolo(IMODChannel currentChannel)
        {
            // Same nibble rules as pt_Vibrato: the low nibble is depth, the high nibble is speed,
            // and a zero nibble keeps the stored value.
            uint cmd = effect_xy(currentChannel.n_cmd);
            if (cmd != 0)
            {
                if ((cmd & 0xF) != 0)
                {
                    currentChannel.n_tremolocmd &= 0xF0;
                    currentChannel.n_tremolocmd |= (cmd & 0xF);
                }
                if ((cmd & 0xF0) != 0)
                {
                    currentChannel.n_tremolocmd &= 0x0F;
                    currentChannel.n_tremolocmd |= (cmd & 0xF0);
                }
            }
            pt_Tremolo2(currentChannel);
        }

        /// <summary>
        /// Tremolo without setting the command (E) - helper function to Tremolo
        /// </summary>
        /// <param name="currentChannel"></param>
        private void pt_Tremolo2(IMODChannel currentChannel)
        {
            // Uses the same 64-step phase layout as vibrato, with its own position and command.
            uint tremoloPosTab = currentChannel.n_tremolopos & 31;
            bool minus = (currentChannel.n_tremolopos & 32) != 0;
            int tremoloValueFromTable = 0;
            // Case 0 reads the shared table, case 1 builds a ramp, and cases 2 and 3 leave the
            // volume unchanged.
            switch (currentChannel.n_wavecontrol & 3)
            {
                case 0:
                    tremoloValueFromTable = vibratoTable[tremoloPosTab];
                    tremoloValueFromTable = minus ? -tremoloValueFromTable : tremoloValueFromTable;
                    break;
                case 1:
                    if (minus)
                    {
                        tremoloValueFromTable = 0 - ((int)currentChannel.n_tremolopos & 31) * 8;
                    }
                    else
                    {
                        tremoloValueFromTable = 255 - (((int)currentChannel.n_tremolopos & 31) * 8);
                    }
                    break;
                case 2:
                case 3:
                    break;
            }
            // Scales by depth and divides by 64, truncating toward zero. A ramp value of 223 with
            // depth 8 gives 27, so volume 40 becomes 67 and is clamped to 64.
            tremoloValueFromTable *= (int)currentChannel.n_tremolocmd & 0xF;
            tremoloValueFromTable /= 64;

            int newVolume = (int)currentChannel.n_volume + tremoloValueFromTable;
            currentChannel.n_tremolopos += currentChannel.n_tremolocmd >> 4;
            // n_volume is not changed; only the hardware volume is modulated.
            currentChannel.setHWVolume((uint)clamp(newVolume, 0, 64));
        }

        /// <summary>
        /// Sample offset
        /// </summary>
        /// <param name="currentChannel"></param>
        private void pt_SampleOffset(IMODChannel currentChannel)
        {
            // The offset counts in units of 256 samples, so xy 0x10 starts at sample 4096. An
            // offset at or past the sample length is ignored and n_start keeps its value.
            uint offset = effect_xy(currentChannel.n_cmd) * 256;
            if (offset < currentChannel.n_length)
            {
                currentChannel.n_start = (ushort)offset;
            }
        }

        /// <summary>
        /// Slide for x steps
        /// </summary>
        /// <param name="currentChannel"></param>
        private void pt_VolumeSlide(IMODChannel currentChannel)
        {
            // x raises and y lowers the volume by that amount on each effect tick.
            uint newXValue = effect_x(currentChannel.n_cmd);
            uint newYValue = effect_y(currentChannel.n_cmd);

            // The sum is computed in unsigned arithmetic and then cast to int, so a result below
            // zero still comes out negative. For example, volume 2 with y = 5 wraps to 4294967293,
            // casts to -3 and clamps to 0.
            int newVolume = (int)(currentChannel.n_volume + newXValue - newYValue);
            currentChannel.n_volume = (uint)clamp(newVolume, 0, 64);
        }

        /// <summary>
        /// Jump to xy in song
        /// </summary>
        /// <param name="currentChannel"></param>
        private void pt_PositionJump(IMODChannel currentChannel)
        {
            // Acts once per row. The target position is used as given, and getNote wraps it to 0
            // if it lies past the song.
            if (m_tickCounter == 0)
            {
                m_currentSongPosition = (ushort)effect_xy(currentChannel.n_cmd);
                m_currentRowPosition = -1; // current+1 = 0 but -1 => 0 not -1
            }
        }

        /// <summary>
        /// Volume change
        /// </summary>
        /// <param name="currentChannel"></param>
        private void pt_VolumeChange(IMODChannel currentChannel)
        {
            // Volume is capped at 64; the hardware receives it at the end of the row tick.
            ushort volume = (ushort)effect_xy(currentChannel.n_cmd);
            if (volume > 64)
            {
                volume = 64;
            }
            currentChannel.n_volume = volume;
        }

        /// <summary>
        /// So called pattern break
        /// </summary>
        /// <param name="currentChannel"></param>
        private void pt_PatternBreak(IMODChannel currentChannel)
        {
            // Moves to the next position and starts at the row given in decimal by the two digits.
            // With x = 3 and y = 2 this sets 31, and the advance in getNote makes it row 32.
            if (m_tickCounter == 0)
            {
                m_currentSongPosition++;
                // A target above 63 pushes the row past 63, so getNote's advance wraps it to row 0
                // and moves one more position. With x = 6 and y = 4 the row becomes 63, then 64,
                // then row 0 of the position after next.
                m_currentRowPosition = (int)((effect_x(currentChannel.n_cmd) * 10) + effect_y(currentChannel.n_cmd)) - 1;
            }
        }

        /// <summary>
        /// Set song speed
        /// </summary>
        /// <param name="currentChannel"></param>
        private void pt_SetSpeed(IMODChannel currentChannel)
        {
            // Values 1 to 31 set ticks per row, 32 and above set BPM, and 0 is ignored. Example:
            // F06 gives 6 ticks per row and F7D gives 125 BPM.
            ushort speed = (ushort)effect_xy(currentChannel.n_cmd);
            if (speed != 0)
            {
                if (speed < 32)
                {
                    m_speed = speed;
                }
                else
                {
                    // m_bpm is kept for the bpm getter, and the mixer receives the new value
                    // directly.
                    m_bpm = speed;
                    m_mixer.setBPM(speed);
                }
            }
        }

        /// <summary>
        /// Filter On/Off
        /// </summary>
        /// <param name="currentChannel"></param>
        private void pt_FilterOnOff(IMODChannel currentChannel)
        {
        }

        /// <summary>
        /// Fine n_periode up
        /// </summary>
        /// <param name="currentChannel"></param>
        private void pt_FinePortaUp(IMODChannel currentChannel)
        {
            // Applies y once per row, on the row tick, with the same 113 floor as effect 1.
            if (m_tickCounter == 0)
            {
                currentChannel.n_periode -= (int)effect_y(currentChannel.n_cmd);
                if (currentChannel.n_periode < 113)
                {
                    currentChannel.n_periode = 113;
                }
                currentChannel.setHWPeriode(currentChannel.n_periode);
            }
        }

        /// <summary>
        /// Fine n_periode down
        /// </summary>
        /// <param name="currentChannel"></param>
        private void pt_FinePortaDown(IMODChannel currentChannel)
        {
            // Works like pt_FinePortaUp but downward, with the 856 ceiling of effect 2.
            if (m_tickCounter == 0)
            {
                currentChannel.n_periode += (int)effect_y(currentChannel.n_cmd);
                if (currentChannel.n_periode > 856)
                {
                    currentChannel.n_periode = 856;
                }
                currentChannel.setHWPeriode(currentChannel.n_periode);
            }
        }

        /// <summary>
        /// Set gliss control (B?)
        /// </summary>
        /// <param name="currentChannel"></param>
        private void pt_SetGlissControl(IMODChannel currentChannel)
        {
            // Only the low nibble is replaced; the high nibble is kept.
            currentChannel.n_glissfunk &= 0xF0;
            currentChannel.n_glissfunk |= effect_y(currentChannel.n_cmd);
        }

        /// <summary>
        /// Set vibrato control 
        /// </summary>
        /// <param name="currentChannel"></param>
        private void pt_SetVibratoControl(IMODChannel currentChannel)
        {
            // In the low nibble, bits 0 and 1 pick the vibrato wave in pt_Vibrato2, and bit 2
            // makes pt_SetPeriod reset the vibrato phase on each new note.
            currentChannel.n_wavecontrol &= 0xF0;
            currentChannel.n_wavecontrol |= effect_y(currentChannel.n_cmd);
        }

        /// <summary>
        /// Set fine tune value
        /// </summary>
        /// <param name="currentChannel"></param>
        private void pt_SetFineTune(IMODChannel currentChannel)
        {
            // For a row with a note, E5 has already been applied before the lookup in getNote, so
            // this call writes the same value again.
            pt_DoSetFineTune(currentChannel);
        }

        /// <summary>
        /// Helper function to set fine tune value
        /// </summary>
        /// <param name="currentChannel"></param>
        private void pt_DoSetFineTune(IMODChannel currentChannel)
        {
            // The finetune becomes the raw y nibble, 0 to 15, which selects the finetune row used
            // by the periode lookups.
            currentChannel.n_fineTune = effect_y(currentChannel.n_cmd);
        }

        /// <summary>
        /// Jump to y-pattern in current song pos
        /// </summary>
        /// <param name="currentChannel"></param>
        private void pt_JumpLoop(IMODChannel currentChannel)
        {
            // Acts once per row: E60 marks the loop start and E6y with y above 0 loops back to it.
            if (m_tickCounter == 0)
            {
                ushort pos = (ushort)effect_y(currentChannel.n_cmd);
                if (pos == 0)
                {
                    // Uses the row stored at the start of getNote, which is the row that carries
                    // E60.
                    currentChannel.n_loopPos = (ushort)m_currentRowPositionStore;
                }
                else
                {
                    // The first arrival arms the counter with y, later arrivals count it down, and
                    // the jump happens while the count is above 0. With E62 the counter goes 2, 1,
                    // 0, so the marked rows play three times and the counter is back at 0 for the
                    // next use.
                    if (currentChannel.n_loopCount == 0)
                    {
                        currentChannel.n_loopCount = pos;
                    }
                    else
                    {
                        currentChannel.n_loopCount--;
                    }
                    if (currentChannel.n_loopCount > 0)
                    {
                        // Sets the row one below the loop start because getNote advances the row
                        // afterwards.
                        m_currentRowPosition = (int)currentChannel.n_loopPos - 1;
                    }
                }
            }
        }

        /// <summary>
        /// Set tremolo wave control 
        /// </summary>
        /// <param name="currentChannel"></param>
        private void pt_SetTremoloControl(IMODChannel currentChannel)
        {
            // Keeps the vibrato nibble and stores y in the high nibble. Bit 6, which is bit 2 of
            // y, makes pt_SetPeriod reset the tremolo phase on each new note.
            currentChannel.n_wavecontrol &= 0xF;
            currentChannel.n_wavecontrol |= (effect_y(currentChannel.n_cmd) << 4);
        }

        /// <summary>
        /// Karplus Strong (not supported)
        /// </summary>
        /// <param name="currentChannel"></param>
        private void pt_KarplusStrong(IMODChannel currentChannel)
        {
            // Only prints a message, on every tick the command is active.
            print("effect E8X currently not supported\n");
        }

        /// <summary>
        /// Retrigger Note at current tick +y
        /// </summary>
        /// <param name="currentChannel"></param>
        private void pt_RetrigNote(IMODChannel currentChannel)
        {
            // A zero y does nothing, which also keeps the modulo below from dividing by zero.
            if (effect_y(currentChannel.n_cmd) != 0)
            {
                // Restarts the sample every y ticks within the row, counting from the row tick.
                // With speed 6 and E93 the sample starts at ticks 0 and 3.
                if (m_tickCounter % effect_y(currentChannel.n_cmd) == 0)
                {
                    currentChannel.setHWSampleStart(currentChannel.n_start);
                    currentChannel.setHWSampleLength(currentChannel.n_length);
                    currentChannel.setHWPeriode(currentChannel.n_periode);
                    currentChannel.setRepeatStart(currentChannel.n_repeatStart);
                    currentChannel.setRepeatLength(currentChannel.n_repeatLength);
                }
            }
        }

        /// <summary>
        /// Slide volume up for y steps at start
        /// </summary>
        /// <param name="currentChannel"></param>
        private void pt_VolumeFineUp(IMODChannel currentChannel)
        {
            // Raises the volume by y once per row, capped at 64.
            if (m_tickCounter == 0)
            {
                int newVolume = (int)(currentChannel.n_volume + effect_y(currentChannel.n_cmd));
                currentChannel.n_volume = (uint)clamp(newVolume, 0, 64);
            }
        }

        /// <summary>
        /// Slide volume down for y steps at start
        /// </summary>
        /// <param name="currentChannel"></param>
        private void pt_VolumeFineDown(IMODChannel currentChannel)
        {
            if (m_tickCounter == 0)
            {
                // Unsigned subtraction below zero wraps and casts back to a negative int, which
                // the clamp turns into 0.
                int newVolume = (int)(currentChannel.n_volume - effect_y(currentChannel.n_cmd));
                currentChannel.n_volume = (uint)clamp(newVolume, 0, 64);
            }
        }

        /// <summary>
        /// Cut volume to y
        /// </summary>
        /// <param name="currentChannel"></param>
        private void pt_NoteCut(IMODChannel currentChannel)
        {
            // The volume drops to 0 on tick y of the row; with y 0 this happens on the row tick
            // itself. If y is at or above the speed, that tick never comes and the note is not
            // cut.
            if (effect_y(currentChannel.n_cmd) == m_tickCounter)
            {
                currentChannel.n_volume = 0;
            }
        }

        /// <summary>
        /// Delay yth tick before playing
        /// </summary>
        /// <param name="currentChannel"></param>
        private void pt_NoteDelay(IMODChannel currentChannel)
        {
            // The restart that pt_SetPeriod skipped for EDy happens here on tick y. If the row
            // never reaches tick y, the sample is not restarted.
            if (m_tickCounter == effect_y(currentChannel.n_cmd))
            {
                currentChannel.setHWSampleStart(currentChannel.n_start);
                currentChannel.setHWSampleLength(currentChannel.n_length);
                currentChannel.setHWPeriode(currentChannel.n_periode);
                currentChannel.setRepeatStart(currentChannel.n_repeatStart);
                currentChannel.setRepeatLength(currentChannel.n_repeatLength);
            }
        }

        /// <summary>
        /// Wait for ySongPosition+1 ticks until continuing
        /// </summary>
        /// <param name="currentChannel"></param>
        private void pt_PatternDelay(IMODChannel currentChannel)
        {
            // The delay is armed only on the row tick and only when no delay is already running.
            // EE2 sets 3, which tick() counts down to 0 over the next three row boundaries, and
            // the fourth boundary reads the next row.
            if (m_tickCounter == 0 && m_patDelayTime == 0)
            {
                m_patDelayTime = (ushort)(effect_y(currentChannel.n_cmd) + 1);
            }
        }

        /// <summary>
        /// Funk repeat (not supported)
        /// </summary>
        /// <param name="currentChannel"></param>
        private void pt_FunkIt(IMODChannel currentChannel)
        {
            // Only prints a message, on every tick the command is active.
            print("effect EFX currently not supported\n");
        }

        /// <summary>
        /// Search a specific note/periode
        /// </summary>
        /// <param name="periode">The searching note/periode</param>
        /// <param name="finetune">Addition finetune offset</param>
        /// <returns>The finetuned periode, the given periode if not found</returns>
        int searchPeriode(uint periode, uint finetune)
        {
            // 65535 marks "not found". Row 0 of the table is searched because the periodes in
            // cells are untuned.
            uint periodeIndex = 65535;
            // Only the first 36 entries of the row are searched; a match gives the note's index.
            for (uint i = 0, len = 36; i < len; i++)
            {
                if (periode == MODPeriodTable.periodesFineTune[0, i])
                {
                    periodeIndex = i;
                    break;
                }
            }

            if (periodeIndex == 65535)
            {
                print(string.Format("illegal periode {0} at finetune {1} -> searchPeriode\n", periode, finetune));
                // Values not in the table, such as a cell periode outside it, are reported and
                // played as they are.
                return (int)periode;
            }
            else
            {
                // Looks up the same index in the row for the given finetune.
                return MODPeriodTable.getPeriodeFromFineTune(periodeIndex, finetune);
            }
        }

        /// <summary>
        /// Does the same like searchPeriode but with an offset
        /// </summary>
        /// <param name="periode">The searching note/periode</param>
        /// <param name="finetune">Addition finetune offset</param>
        /// <param name="periodeAddOffset">Periode offset</param>
        /// <returns>The finetuned periode, the given periode if not found</returns>
        int searchPeriodeWithFineTune(int periode, uint finetune, uint periodeAddOffset = 0)
        {
            uint periodeIndex = 65535;

            // The periode is already tuned, so it is searched in the row of the channel's own
            // finetune.
            for (uint i = 0, len = 36; i < len; i++)
            {
                if (periode == MODPeriodTable.periodesFineTune[finetune, i])
                {
                    periodeIndex = i;
                    break;
                }
            }

            if (periodeIndex == 65535)
            {
                print(string.Format("illegal periode {0} at finetune {1} -> searchPeriodeWithFineTune\n", periode, finetune));
                return periode;
            }
            else
            {
                // The offset is added to the index, so it moves that many entries further along
                // the same finetune row.
                return MODPeriodTable.getPeriodeFromFineTune(periodeIndex + periodeAddOffset, finetune);
            }
        }


        /// <summary>
        /// Load MOD file
        /// </summary>
        /// <param name="fileName">The filename</param>
        /// <returns></returns>
        public bool load(string fileName)
        {
            // Stops playback first so no channel keeps playing the old samples while the fields
            // are overwritten.
            stop();
            try
            {
                using FileStream fileStream = File.OpenRead(fileName);
                using BinaryReader binaryReader = new BinaryReader(fileStream);
                // The header starts with a 20-byte name, followed by 31 sample headers of 30 bytes
                // each.
                m_songName = bytesToString(binaryReader.ReadBytes(20));
                for (int i = 0; i < 31; i++)
                {
                    MODSample currentSample = m_samples[i];
                    currentSample.name = bytesToString(binaryReader.ReadBytes(22));
                    // Length, repeat start and repeat length are stored as word counts; doubling
                    // turns them into byte counts, so a stored 2000 becomes 4000 samples.
                    currentSample.length = ((uint)endian(binaryReader.ReadUInt16())) * 2;
                    currentSample.fineTune = binaryReader.ReadByte();
                    currentSample.volume = binaryReader.ReadByte();
                    currentSample.repeatStart = ((uint)endian(binaryReader.ReadUInt16())) * 2;
                    currentSample.repeatLength = ((uint)endian(binaryReader.ReadUInt16())) * 2;
                }
                // One byte holds the song length and the next is kept in m_dummy, followed by 128
                // position bytes.
                m_songLength = binaryReader.ReadByte();
                m_dummy = binaryReader.ReadByte();
                // the old patterns don't fit the new song positions
                m_patterns = null;
                m_maxPatterns = 0;
                // All 128 entries are scanned, not only the first songLength, so the pattern count
                // covers every pattern referenced anywhere in the list.
                for (int i = 0; i < 128; i++)
                {
                    m_songPositions[i] = binaryReader.ReadByte();
                    // Search the highest value to find the number of patterns
                    if (m_maxPatterns < m_songPositions[i])
                    {
                        m_maxPatterns = m_songPositions[i];
                    }
                }
                // Highest value is last pattern count - 1 => add 1
                m_maxPatterns++;

                // The four-byte marker is read as it is and used only by traceModData.
                m_marker = binaryReader.ReadUInt32();

                // Now read the pattern data itself
                m_patterns = new uint[m_maxPatterns, 64, 4];
                // Each pattern is 64 rows by 4 channels of 32-bit cells, 1024 bytes in all. If the
                // highest position entry is 5, the loop reads 6 patterns.
                for (int pat = 0; pat < m_maxPatterns; pat++)
                {
                    for (int row = 0; row < 64; row++)
                    {
                        for (int ch = 0; ch < 4; ch++)
                        {
                            m_patterns[pat, row, ch] = endian(binaryReader.ReadUInt32());
                        }
                    }
                }

                // Sample data follows the patterns, in the same order as the headers.
                for (int i = 0; i < 31; i++)
                {
                    MODSample currentSample = m_samples[i];

                    print(string.Format("SampleData [{0}] start offset = {1} length = {2}\n",
                            i,
                            fileStream.Position,
                            currentSample.length
                    ));

                    if (currentSample.length > 0)
                    {
                        short[] sampleArray = new short[currentSample.length];

                        // A truncated file returns fewer bytes than requested, so the copy loop
                        // throws. load then returns false, with the fields already read left
                        // holding their new values.
                        byte[] tmpByteArray = binaryReader.ReadBytes((int)currentSample.length);

                        for (int j = 0; j < currentSample.length; j++)
                        {
                            // The bytes are signed 8-bit values; shifting left and then right by 8
                            // inside a short sign-extends them, so 0xFF becomes -1 and 0x7F stays
                            // 127.
                            short tmpShort = tmpByteArray[j];
                            tmpShort <<= 8;
                            tmpShort >>= 8;
                            sampleArray[j] = tmpShort;
                        }
                        currentSample.data = sampleArray;
                    }
                }
                dprint("End position " + fileStream.Position + "\n");
                binaryReader.Close();
                fileStream.Close();
            }
            catch (Exception e)
            {
                // Any read error is reported through print and turned into false; nothing is
                // rethrown.
                print(e.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Build a text dump of the MOD file informations
        /// </summary>
        /// <returns></returns>
        public string traceModData()
        {
            // Dumps the header, each of the 31 samples, the full 128-entry position list and every
            // loaded pattern row. Numbers appear in decimal and hex side by side, and each row
            // shows note text followed by the four raw hex cells.
            StringBuilder sb = new StringBuilder();
            sb.Append("Songname:  '" + m_songName + "'\n");
            for (int i = 0; i < 31; i++)
            {
                MODSample currentSample = m_samples[i];
                sb.Append("Sample:      #" + (i + 1) + "\n");
                sb.Append(" Name         '" + currentSample.name + "'\n");
                sb.Append(string.Format(" Length       {0:D8} = ${0:X4}\n", currentSample.length));
                sb.Append(string.Format(" Finetune     {0:D8} = ${0:X4}\n", currentSample.fineTune));
                sb.Append(string.Format(" Volume       {0:D8} = ${0:X4}\n", currentSample.volume));
                sb.Append(string.Format(" RepeatStart  {0:D8} = ${0:X4}\n", currentSample.repeatStart));
                sb.Append(string.Format(" RepeatLength {0:D8} = ${0:X4}\n", currentSample.repeatLength));
            }

            sb.Append(string.Format("SongLength   {0:D8} = ${0:X4}\n", m_songLength));
            sb.Append(string.Format("SongDummy    {0:D8} = ${0:X4}\n", m_dummy));
            for (int i = 0; i < 128; i++)
            {
                sb.Append(string.Format("SongPosition {0:X2} = {1:X2} words\n", i, m_songPositions[i]));
            }

            sb.Append(string.Format("MaxPatterns  {0}\n", m_maxPatterns));
            sb.Append(string.Format("SongMarker  '{0}'\n", longToString(m_marker)));

            // With no file loaded m_maxPatterns is 0, so the loop writes nothing.
            for (int pat = 0; pat < m_maxPatterns; pat++)
            {
                for (int row = 0; row < 64; row++)
                {
                    sb.Append(
                        string.Format("Pat{0:X2}:{1:X2} {2} {3} {4} {5} ; {6:X8}:{7:X8}:{8:X8}:{9:X8}\n",
                            pat,
                            row,
                            rawChannelToNote(m_patterns[pat, row, 0], e_CellStyle.DOT_STYLE),
                            rawChannelToNote(m_patterns[pat, row, 1], e_CellStyle.DOT_STYLE),
                            rawChannelToNote(m_patterns[pat, row, 2], e_CellStyle.DOT_STYLE),
                            rawChannelToNote(m_patterns[pat, row, 3], e_CellStyle.DOT_STYLE),
                            m_patterns[pat, row, 0],
                            m_patterns[pat, row, 1],
                            m_patterns[pat, row, 2],
                            m_patterns[pat, row, 3]
                        )
                    );
                }
                sb.Append("\n");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Print method for iprint
        /// </summary>
        /// <param name="txt">The text</param>
        public void print(string txt)
        {
            // Text is dropped without notice when the object was built with a null print target.
            if (m_iPrint != null)
            {
                m_iPrint.print(txt);
            }
        }

        /// <summary>
        /// DPrint method for iprint
        /// </summary>
        /// <param name="txt">The text</param>
        public void dprint(string txt)
        {
            // Debug text goes to the target's dprint and is dropped when the target is null.
            if (m_iPrint != null)
            {
                m_iPrint.dprint(txt);
            }
        }
    }
}

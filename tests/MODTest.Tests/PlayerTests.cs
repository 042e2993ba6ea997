/*
 * Tests loading, tracing, playing, stopping, channel output, mixing, position changes and cell
 * text on the demo module. Most tests load through Demo.load, so no audio thread runs and every
 * tick is driven by the test. Some tests tick the player by hand. Others build a
 * SampleWaveProvider32 over the player's channels, so that reading frames both ticks the player
 * and gives the mixed samples.
 */
using System;
using System.Linq;
using MODTest;
using MODTest.Modplayer;
using Xunit;

namespace MODTest.Tests
{
    public class PlayerTests
    {
        [Fact]
        public void load_readsNameSamplesSongAndPatterns()
        {
            MOD mod = Demo.load();
            Assert.Equal("modtest demo", mod.songName);
            MODSample square = mod.samples[0];
            Assert.Equal("square loop", square.name);
            // in order: length, volume, repeat start and repeat length; the square loops over all
            // 32 bytes
            Assert.Equal(new uint[] { 32, 64, 0, 32 }, new uint[] { square.length, square.volume, square.repeatStart, square.repeatLength });
            Assert.Equal(64, square.data[0]);
            Assert.Equal(-64, square.data[16]);
            // the saw has a repeat length of 2, and the channel test below shows that it isn't
            // looped
            Assert.Equal(2u, mod.samples[1].repeatLength);
            Assert.Equal(2, mod.songLength);
            // a position after the song's length reads as pattern 0
            Assert.Equal(new ushort[] { 0, 1, 0 }, mod.songPositions.Take(3));
            Assert.Equal(2, mod.maxPatterns);
            Assert.Equal(Demo.cell(428, 1, 0xF06), mod.patterns[0, 0, 0]);
            // 254 is A-2, the first note of pattern 1
            Assert.Equal(Demo.cell(254, 1, 0), mod.patterns[1, 0, 0]);
        }

        [Fact]
        public void load_missingFileGivesFalseAndAMessage()
        {
            Printer printer = new Printer();
            MOD mod = new MOD(printer);
            // cleanup comes first, as in Demo.load, so no audio thread is left running
            mod.cleanup();
            Assert.False(mod.load("missing.mod"));
            Assert.Contains("missing.mod", printer.text.ToString());
        }

        [Fact]
        public void trace_dumpsSamplesSongAndPatternRows()
        {
            string trace = Demo.load().traceModData();
            Assert.Contains("Songname:  'modtest demo'\n", trace);
            Assert.Contains(" Name         'saw hit'\n Length       00000512 = $0200\n", trace);
            Assert.Contains("SongPosition 01 = 01 words\n", trace);
            Assert.Contains("SongMarker  'M.K.'\n", trace);
            Assert.Contains("Pat00:00 C-2 01 F06 C-2 01 037 C-1 02 ... G-2 02 C20 ;", trace);
            // 3F is row 63, the last row; DOT style writes each empty field as dots
            Assert.Contains("Pat01:3F ... .. ... ... .. ... ... .. ... ... .. ... ;", trace);
        }

        [Fact]
        public void play_ticksEvery640FramesTurnARowIntoPeriodsAndSound()
        {
            MOD mod = Demo.load();
            // as MODMixer builds it
            SampleWaveProvider32 provider = new SampleWaveProvider32(mod.channels, mod, 32000, 125);
            provider.SetWaveFormat(32000, 2);
            // 3840 stereo frames cover ticks at frames 640 through 3200, five in all
            float[] buffer = new float[2 * 3840];
            mod.play();
            // five ticks, at frames 640 .. 3200, and no note yet
            provider.Read(buffer, 0, buffer.Length);
            Assert.Equal(0, mod.currentRowPosition);
            Assert.All(buffer, v => Assert.Equal(0, v));
            // the sixth, at frame 3840, plays row 0
            provider.Read(buffer, 0, 2);
            Assert.Equal(1, mod.currentRowPosition);
            // C-2, C-2 (the base of the arpeggio), C-1 and G-2
            Assert.Equal(new[] { 428, 428, 856, 285 }, mod.channels.Select(c => c.n_periode));
            Assert.Same(mod.samples[0].data, mod.channels[0].data);
            Assert.Same(mod.samples[1].data, mod.channels[2].data);
            // C20 sets volume 0x20 = 32
            Assert.Equal(32u, mod.channels[3].n_volume);
            provider.Read(buffer, 0, 200);
            // even indices are the left side and odd indices the right; both must sound
            Assert.Contains(buffer.Take(200).Where((v, i) => i % 2 == 0), v => v != 0);
            Assert.Contains(buffer.Take(200).Where((v, i) => i % 2 == 1), v => v != 0);
        }

        [Fact]
        public void stop_silencesTheChannelsAndEndsTheTicks()
        {
            MOD mod = Demo.load();
            Demo.playFirstRow(mod);
            mod.stop();
            Assert.False(mod.isPlaying);
            Assert.All(mod.channels, c => Assert.Null(c.data));
            Assert.All(mod.channels, c => Assert.Equal(0, c.getValueInc()));
            // after stop, ticks no longer move the row on
            Demo.ticks(mod, 12);
            Assert.Equal(1, mod.currentRowPosition);
        }

        [Fact]
        public void channels_floatAndIntegerPlayANoteAtOnePitchAndLoop()
        {
            MOD mod = Demo.load();
            int[] crossings = new int[2];
            int type = 0;
            foreach (MOD.e_channelType channelType in new[] { MOD.e_channelType.C_FLOAT, MOD.e_channelType.C_INTEGER })
            {
                // the same player is replayed from row 0 with each channel type
                mod.setChannelType(channelType);
                Demo.playFirstRow(mod);
                // channel 0: the looped square at C-2, channel 2: the saw at C-1, played once
                int[] square = Enumerable.Range(0, 5000).Select(i => mod.channels[0].getValueInc()).ToArray();
                int[] saw = Enumerable.Range(0, 5000).Select(i => mod.channels[2].getValueInc()).ToArray();
                // a square byte of 64 times volume 64
                Assert.Equal(64 * 64, square[0]);
                Assert.All(square, v => Assert.Equal(64 * 64, Math.Abs(v)));
                // counts how often the value changes, which is once every half wave of the square
                crossings[type++] = Enumerable.Range(1, 4999).Count(i => square[i] != square[i - 1]);
                Assert.Equal(mod.samples[1].data[0] * 48, saw[0]);
                Assert.Contains(saw.Skip(3800).Take(100), v => v != 0);
                // C-1 is half of 8287 Hz, so the 512 bytes last about 512 * 32000 / 4144 ≈ 3954
                // outputs and then stay at 0
                Assert.All(saw.Skip(4000), v => Assert.Equal(0, v));
            }
            // C-2 is 8287 Hz: 16 samples a half wave give 5000 * 8287 / 32000 / 16 crossings
            Assert.InRange(crossings[0], 80, 82);
            Assert.InRange(crossings[1], 80, 82);
        }

        [Fact]
        public void muteAndVolume_takeChannelsOutOfTheMixAndScaleIt()
        {
            MOD mod = Demo.load();
            SampleWaveProvider32 provider = new SampleWaveProvider32(mod.channels, mod, 32000, 125);
            provider.SetWaveFormat(32000, 2);
            float[] full = new float[200];
            float[] muted = new float[200];
            Demo.playFirstRow(mod);
            provider.Read(full, 0, 200);
            // replaying starts the notes over, so the second read covers the same output as the
            // first
            Demo.playFirstRow(mod);
            // channels 0 and 3 are the left side
            provider.muteChannel(0, true);
            provider.muteChannel(3, true);
            // halving the master volume gives exactly half on the right side, where nothing is
            // muted
            provider.setMasterVolume(0.5f);
            provider.Read(muted, 0, 200);
            Assert.Contains(full.Where((v, i) => i % 2 == 0), v => v != 0);
            Assert.All(muted.Where((v, i) => i % 2 == 0), v => Assert.Equal(0, v));
            Assert.Equal(full.Where((v, i) => i % 2 == 1).Select(v => v / 2), muted.Where((v, i) => i % 2 == 1));
            // four channels only: the start prints this error for "mute 9"
            Assert.Throws<IndexOutOfRangeException>(() => mod.mixer.muteChannel(9, true));
        }

        [Fact]
        public void pos_jumpsToASongPositionAndWrapsPastTheSong()
        {
            MOD mod = Demo.load();
            mod.play();
            mod.currentSongPosition = 1;
            Demo.ticks(mod, 6);
            Assert.Equal(254, mod.channels[0].n_periode);
            // 2 is the song's length, so the position goes back to 0
            mod.currentSongPosition = 2;
            Assert.Equal(0, mod.currentSongPosition);
            // the song runs off its end back to position 0
            mod.currentSongPosition = 1;
            // 63 rows at speed 6 run past the last row of position 1
            Demo.ticks(mod, 6 * 63);
            Assert.Equal(0, mod.currentSongPosition);
            Assert.Equal(0, mod.currentRowPosition);
        }

        [Fact]
        public void cellStyles_showNotesSamplesAndCommands()
        {
            // a player with no printer and no module is enough to format cells
            MOD mod = new MOD(null);
            mod.cleanup();
            Assert.Equal("C-2 01 F06", mod.rawChannelToNote(Demo.cell(428, 1, 0xF06), MODTools.e_CellStyle.PT_STYLE));
            Assert.Equal("B-3 1F 000", mod.rawChannelToNote(Demo.cell(113, 31, 0), MODTools.e_CellStyle.PT_STYLE));
            Assert.Equal(" -  00 000", mod.rawChannelToNote(0, MODTools.e_CellStyle.PT_STYLE));
            // 427 isn't in the period table, so no note is shown
            Assert.Equal(" -  00 A02", mod.rawChannelToNote(Demo.cell(427, 0, 0xA02), MODTools.e_CellStyle.PT_STYLE));
            // with no style given, dots are used for empty fields
            Assert.Equal("C-1 02 ...", mod.rawChannelToNote(Demo.cell(856, 2, 0)));
            Assert.Equal("... .. ...", mod.rawChannelToNote(0, MODTools.e_CellStyle.DOT_STYLE));
        }
    }
}

/*
 * Tests the player's row effects. Each test edits cells of the demo's pattern 0, plays, and then
 * ticks the player by hand. The test can read back the period and volume the player writes each
 * tick in two ways: RecordingChannel objects put into some slots catch the hardware values, and
 * the other slots are read through their n_ fields. The tests cover arpeggio, setting, sliding and
 * tremolo of volume, speed, pattern break and position jump, and the portamentos.
 */
using System.Collections.Generic;
using System.Linq;
using MODTest;
using MODTest.Modplayer;
using Xunit;

namespace MODTest.Tests
{
    public class EffectTests
    {
        [Fact]
        public void arpeggio_stepsThroughThePeriodTableAndStaysAtB3()
        {
            MOD mod = Demo.load();
            RecordingChannel c1 = new RecordingChannel();
            RecordingChannel c2 = new RecordingChannel();
            // the channels are swapped in before play, so the player writes into these objects
            mod.channels[1] = c1;
            mod.channels[2] = c2;
            // C-2 037 from the demo, and B-3 0FF, whose steps run past the table
            mod.patterns[0, 0, 2] = Demo.cell(113, 1, 0x0FF);
            Demo.playFirstRow(mod);
            List<int> c1Periodes = new List<int>();
            List<int> c2Periodes = new List<int>();
            for (int tick = 1; tick <= 3; tick++)
            {
                mod.tick();
                c1Periodes.Add(c1.hwPeriode);
                c2Periodes.Add(c2.hwPeriode);
            }
            // C-2 037 goes up 3 semitones to 360, up 7 to 285, then back to 428 on the third tick
            Assert.Equal(new[] { 360, 285, 428 }, c1Periodes);
            Assert.Equal(new[] { 113, 113, 113 }, c2Periodes);
        }

        [Fact]
        public void volumeEffects_setSlideAndTremoloHeldFrom0To64()
        {
            MOD mod = Demo.load();
            RecordingChannel c3 = new RecordingChannel();
            mod.channels[3] = c3;
            // C50 asks for volume 80 and gets 64; A0F slides down 15 a tick, AF0 slides up 15, C08
            // sets 8, and 78F is tremolo at speed 8 and depth 15
            mod.patterns[0, 0, 0] = Demo.cell(428, 1, 0xC50);
            mod.patterns[0, 0, 1] = Demo.cell(428, 2, 0xA0F);
            mod.patterns[0, 0, 2] = Demo.cell(428, 2, 0xAF0);
            mod.patterns[0, 0, 3] = Demo.cell(428, 2, 0xC08);
            mod.patterns[0, 1, 3] = Demo.cell(0, 0, 0x78F);
            mod.patterns[0, 2, 3] = Demo.cell(0, 0, 0x78F);
            Demo.playFirstRow(mod);
            Assert.Equal(64u, mod.channels[0].n_volume);
            Demo.ticks(mod, 2);
            // the saw starts at volume 48, and two ticks of -15 give 48 - 30 = 18
            Assert.Equal(18u, mod.channels[1].n_volume);
            Demo.ticks(mod, 4);
            // four more ticks would go below 0, so the volume is held at 0
            Assert.Equal(0u, mod.channels[1].n_volume);
            Assert.Equal(64u, mod.channels[2].n_volume);
            // tremolo around volume 8, depth 15, 8 steps a tick
            List<uint> volumes = new List<uint>();
            for (int tick = 0; tick < 10; tick++)
            {
                mod.tick();
                // loop tick 5 is the tick on which row 2 is read, and its volume is left out of
                // the list
                if (tick % 6 != 5)
                    volumes.Add(c3.hwVolume);
            }
            Assert.Equal(new uint[] { 8, 50, 64, 50, 8, 0, 0, 0, 8 }, volumes);
        }

        [Fact]
        public void speedBreakAndJump_moveTheSongOn()
        {
            MOD mod = Demo.load();
            // F03 sets speed 3, D12 breaks to row 12 of the next position, and B00 jumps back to
            // position 0
            mod.patterns[0, 0, 0] = Demo.cell(0, 0, 0xF03);
            mod.patterns[0, 1, 1] = Demo.cell(0, 0, 0xD12);
            mod.patterns[1, 12, 2] = Demo.cell(0, 0, 0xB00);
            Demo.playFirstRow(mod);
            Assert.Equal(3u, mod.speed);
            // three ticks at speed 3 read row 1, whose break sends the next row to position 1, row
            // 12
            Demo.ticks(mod, 3);
            Assert.Equal(1, mod.currentSongPosition);
            Assert.Equal(12, mod.currentRowPosition);
            Demo.ticks(mod, 3);
            Assert.Equal(0, mod.currentSongPosition);
            Assert.Equal(0, mod.currentRowPosition);
        }

        [Fact]
        public void portamentos_slideAndHoldAtTheirEnds()
        {
            MOD mod = Demo.load();
            // 1FF slides up by 255 a tick: 428 - 255 = 173, then 173 - 255 stops at 113; 2FF stops
            // at 856 the same way
            mod.patterns[0, 0, 0] = Demo.cell(428, 1, 0x1FF);
            mod.patterns[0, 0, 1] = Demo.cell(428, 1, 0x2FF);
            mod.patterns[0, 0, 2] = Demo.cell(428, 1, 0);
            mod.patterns[0, 1, 2] = Demo.cell(339, 0, 0x310);
            mod.patterns[0, 2, 2] = Demo.cell(0, 0, 0x300);
            Demo.playFirstRow(mod);
            Demo.ticks(mod, 2);
            Assert.Equal(113, mod.channels[0].n_periode);
            Assert.Equal(856, mod.channels[1].n_periode);
            // row 1 is read on tick 12 and ticks 13..17 slide it, so 428 - 5 * 16 = 348
            Demo.ticks(mod, 9);
            // tone portamento from C-2 down to E-2 by 16 a tick
            Assert.Equal(348, mod.channels[2].n_periode);
            Demo.ticks(mod, 2);
            // the next step would give 332, so it stops at the target 339 and the target is then
            // cleared
            Assert.Equal(339, mod.channels[2].n_periode);
            Assert.Equal(0, mod.channels[2].n_wantPeriode);
        }
    }
}

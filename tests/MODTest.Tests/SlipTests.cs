/*
 * Tests the sample offset, the bpm side of set speed, finetune and fine portamentos. Each test
 * edits cells of the demo's row 0 and plays up to that row.
 */
using MODTest;
using MODTest.Modplayer;
using Xunit;

namespace MODTest.Tests
{
    public class SlipTests
    {
        [Fact]
        public void sampleOffset_startsBothChannelTypesAtTheOffset()
        {
            MOD mod = Demo.load();
            // the saw from byte 256 on
            mod.patterns[0, 0, 2] = Demo.cell(856, 2, 0x901);
            foreach (MOD.e_channelType channelType in new[] { MOD.e_channelType.C_FLOAT, MOD.e_channelType.C_INTEGER })
            {
                mod.setChannelType(channelType);
                Demo.playFirstRow(mod);
                Assert.Equal(mod.samples[1].data[256] * 48, mod.channels[2].getValueInc());
            }
        }

        [Fact]
        public void setSpeed_from32IsTheBpm()
        {
            MOD mod = Demo.load();
            // F50 is 80, which is 32 or more, so it sets bpm and leaves speed at 6
            mod.patterns[0, 0, 0] = Demo.cell(428, 1, 0xF50);
            Demo.playFirstRow(mod);
            Assert.Equal(0x50u, mod.bpm);
            Assert.Equal(6u, mod.speed);
        }

        [Fact]
        public void setFineTune_onANotePlaysItAtThatFinetune()
        {
            MOD mod = Demo.load();
            mod.patterns[0, 0, 0] = Demo.cell(428, 1, 0xE51);
            Demo.playFirstRow(mod);
            Assert.Equal(1u, mod.channels[0].n_fineTune);
            // finetune 1 moves C-2 from 428 to 425
            Assert.Equal(425, mod.channels[0].n_periode);
        }

        [Fact]
        public void finePortamentos_E1LowersAndE2RaisesThePeriode()
        {
            MOD mod = Demo.load();
            mod.patterns[0, 0, 0] = Demo.cell(428, 1, 0xE14);
            mod.patterns[0, 0, 1] = Demo.cell(120, 1, 0xE1F);
            mod.patterns[0, 0, 2] = Demo.cell(428, 1, 0xE24);
            mod.patterns[0, 0, 3] = Demo.cell(856, 1, 0xE2F);
            Demo.playFirstRow(mod);
            // E14 gives 428 - 4 = 424, and 120 - 15 stops at 113; E24 gives 428 + 4 = 432, and 856
            // + 15 stops at 856
            Assert.Equal(424, mod.channels[0].n_periode);
            Assert.Equal(113, mod.channels[1].n_periode);
            Assert.Equal(432, mod.channels[2].n_periode);
            Assert.Equal(856, mod.channels[3].n_periode);
        }
    }
}

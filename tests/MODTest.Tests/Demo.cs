using System;
using System.IO;
using System.Text;
using MODTest;
using MODTest.Modplayer;
using Xunit;

namespace MODTest.Tests
{
    //
    // keeps what MOD prints
    //
    public class Printer : IPrint
    {
        public StringBuilder text = new StringBuilder();
        public void print(string txt) { lock (text) text.Append(txt); }
        public void dprint(string txt) { }
    }

    //
    // a channel that keeps the last values the player set on its hardware registers
    //
    public class RecordingChannel : IMODChannel
    {
        public int hwPeriode;
        public uint hwVolume;
        public override int getValueInc() { return 0; }
        public override int getValue() { return 0; }
        public override void setRepeatStart(uint start) { }
        public override void setRepeatLength(uint length) { }
        public override void setHWVolume(uint volume) { hwVolume = volume; }
        public override void setHWPeriode(int periode) { hwPeriode = periode; }
        public override void setHWSampleLength(uint length) { }
        public override void setHWSampleStart(uint start) { }
    }

    //
    // tests/data/demo.mod: "modtest demo", sample 1 a looped square (32 bytes, volume 64),
    // sample 2 a saw played once (512 bytes, volume 48), song positions 0 and 1.
    // Pattern 0 row 0: C-2 01 F06 | C-2 01 037 | C-1 02 000 | G-2 02 C20
    //
    public static class Demo
    {
        public static readonly string path = Path.Combine(AppContext.BaseDirectory, "data", "demo.mod");

        // the module loaded into a MOD whose audio thread is stopped, so the test ticks it
        public static MOD load(Printer printer = null)
        {
            MOD mod = new MOD(printer ?? new Printer());
            mod.cleanup();
            Assert.True(mod.load(path));
            return mod;
        }

        public static uint cell(int periode, int sample, int command)
        {
            return (uint)((sample & 0xF0) << 24 | periode << 16 | (sample & 0xF) << 12 | command);
        }

        public static void ticks(MOD mod, int count)
        {
            for (int i = 0; i < count; i++)
                mod.tick();
        }

        // play, then tick until the first row (row 0 at speed 6) is set on the channels
        public static void playFirstRow(MOD mod)
        {
            mod.play();
            ticks(mod, 6);
        }
    }
}

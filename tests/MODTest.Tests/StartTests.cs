/*
 * Runs Program.Main twice on scripted console input and checks the printed text, then puts back
 * the real console in finally. The first run loads the demo by path. The second run gets no
 * argument and no input, and so must load the module the first run saved in the settings.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using MODTest;
using Xunit;

namespace MODTest.Tests
{
    public class StartTests
    {
        [Fact]
        public void start_runsTypedCommandsAndRemembersTheModule()
        {
            TextReader consoleIn = Console.In;
            TextWriter consoleOut = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                // rows at positions 0 and 1, a bad channel, a bad volume, the command list, then
                // quit, so the last "row" is never read
                Console.SetIn(new StringReader("row\nmute 9\nvolume x\npos 1\nrow\nhelp\nquit\nrow\n"));
                Program.Main(new[] { Demo.path });
                // no argument: the module loaded before
                Console.SetIn(new StringReader(""));
                Program.Main(new string[0]);
            }
            finally
            {
                Console.SetIn(consoleIn);
                Console.SetOut(consoleOut);
            }
            string text = output.ToString();
            Assert.Contains("position 0 pattern 0 row 0 speed 6 bpm 125 | C-2 01 F06 | C-2 01 037 | C-1 02 000 | G-2 02 C20 |\n", text);
            Assert.Contains("position 1 pattern 1 row 0 speed 6 bpm 125 | A-2 01 000 |", text);
            Assert.Contains("Index was outside the bounds of the array.\n", text);
            Assert.Contains("'x'", text);
            Assert.Contains("commands: load FILE", text);
            // only two rows are printed, because the line after quit isn't run
            Assert.Equal(2, Regex.Matches(text, "position ").Count);
            // one load for each run; the second one comes from the saved path
            Assert.Equal(2, Regex.Matches(text, "loaded 'modtest demo'\n").Count);
        }
    }
}

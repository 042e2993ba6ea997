/*
 * Runs a console front end for one MOD player. Main makes the player with this class as its print
 * sink and loads the module named by the first argument, or else the one saved in the settings. It
 * then hands each line from standard input to command until input ends or a quit comes. A command
 * is one word with an optional argument, and any exception it throws is printed while the loop
 * goes on. A module that loads has its full path saved, so a later start with no argument opens it
 * again.
 */
using System;
using System.Globalization;
using System.IO;
using MODTest.Modplayer;
using MODTest.Properties;

namespace MODTest
{
    //
    // the console start: loads a module and plays it by typed commands, one a line
    //
    public class Program : IPrint
    {
        /// <summary>
        /// printed by the default branch for any word not matched, an empty line included
        /// </summary>
        const string c_commands = "commands: load FILE, play, stop, trace, float, integer, mute N, unmute N (N 0..3), volume V (V 0..1), pos N, row, quit\n";

        /// <summary>
        /// set in Main before load or command use it
        /// </summary>
        private MOD m_mod;

        public static void Main(string[] args)
        {
            Program program = new Program();
            // the player is given this object as its IPrint, so its messages reach the console
            program.m_mod = new MOD(program);
            program.load(args.Length > 0 ? args[0] : Settings.Default.moduleSourceFileName);
            string line;
            // the && stops reading once command returns false, so lines after quit are never run;
            // end of input also ends the loop
            while ((line = Console.ReadLine()) != null && program.command(line))
            {
            }
            // reached on quit and on end of input alike
            program.m_mod.stop();
            program.m_mod.cleanup();
        }

        //
        // load a module; one that loads is remembered for the next start
        //
        private void load(string fileName)
        {
            // on failure the player reports the problem itself, for example naming the missing
            // file; only a line end is added and the saved name stays as it was
            if (!m_mod.load(fileName))
            {
                print("\n");
                return;
            }
            print("loaded '" + m_mod.songName + "'\n");
            // the full path lets a later start from another working directory still find the file
            Settings.Default.moduleSourceFileName = Path.GetFullPath(fileName);
            Settings.Default.Save();
        }

        //
        // run one typed command, false for quit
        //
        private bool command(string line)
        {
            // Split with a count of 2 keeps spaces inside the argument, so "load my song.mod"
            // gives the argument "my song.mod"; an empty line gives one empty word and so the
            // command list
            string[] words = line.Trim().Split(' ', 2);
            string argument = words.Length > 1 ? words[1].Trim() : "";
            try
            {
                switch (words[0])
                {
                    case "load": load(argument); break;
                    case "play": m_mod.play(); break;
                    case "stop": m_mod.stop(); break;
                    case "trace": print(m_mod.traceModData()); break;
                    case "float": m_mod.setChannelType(MOD.e_channelType.C_FLOAT); break;
                    case "integer": m_mod.setChannelType(MOD.e_channelType.C_INTEGER); break;
                    // a non-number throws FormatException and a channel outside 0..3 throws
                    // IndexOutOfRangeException; both end in the catch below
                    case "mute": m_mod.mixer.muteChannel(int.Parse(argument), true); break;
                    case "unmute": m_mod.mixer.muteChannel(int.Parse(argument), false); break;
                    // invariant culture, so "0.5" is read as a half whatever the machine's locale
                    case "volume": m_mod.mixer.setMasterVolume(float.Parse(argument, CultureInfo.InvariantCulture)); break;
                    // the player itself handles a position past the song, which sets it back to 0
                    case "pos": m_mod.currentSongPosition = ushort.Parse(argument); break;
                    case "row": printRow(); break;
                    case "quit": return false;
                    default: print(c_commands); break;
                }
            }
            catch (Exception e)
            {
                // only the message is shown; for "volume x" it names 'x'
                print(e.Message + "\n");
            }
            return true;
        }

        //
        // the song position, its pattern, the row, speed and bpm, and the row's four cells
        //
        private void printRow()
        {
            int songPosition = m_mod.currentSongPosition;
            // the song position picks the pattern, and that pattern's row gives the four cells
            int pattern = m_mod.songPositions[songPosition];
            int row = m_mod.currentRowPosition;
            string text = string.Format("position {0} pattern {1} row {2} speed {3} bpm {4} |",
                songPosition, pattern, row, m_mod.speed, m_mod.bpm);
            for (int ch = 0; ch < 4; ch++)
            {
                // PT_STYLE writes empty fields as zeros, as in "C-1 02 000"
                text += " " + m_mod.rawChannelToNote(m_mod.patterns[pattern, row, ch], MODTools.e_CellStyle.PT_STYLE) + " |";
            }
            print(text + "\n");
        }

        public void print(string txt)
        {
            Console.Write(txt);
        }

        public void dprint(string txt)
        {
            // goes to debug listeners only, not to the console
            System.Diagnostics.Debug.Write(txt);
        }
    }
}

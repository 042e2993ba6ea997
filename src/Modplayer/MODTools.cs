/*
 * Decodes packed pattern cells into numbers and text. The effect helpers slice a command word into
 * its upper part and the two nibbles of its low byte. rawChannelToNote splits a 32-bit cell into
 * sample number, period and parameter, and formats them as text. It builds the period-to-note
 * table on its first call and reuses it for that instance. Protected helpers for byte swapping,
 * byte-to-string conversion and clamping are left for derived classes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
//
// some little helpers
//
namespace MODTest.Modplayer
{
    public class MODTools
    {
        /// <summary>
        /// Picks how rawChannelToNote prints empty fields: dots, or dashes and zeros.
        /// </summary>
        public enum e_CellStyle
        {
            DOT_STYLE = 0,
            PT_STYLE = 1
        }

        // from original player
        private SortedDictionary<UInt32, string> sNoteTable = new SortedDictionary<UInt32, string>();


        /// <summary>
        /// Drops the low byte, so 0xC4A gives 0xC.
        /// </summary>
        public UInt32 effect(UInt32 cmd)
        {
            return ((cmd) >> 8);
        }

        /// <summary>
        /// Same result as effect_x, the upper nibble of the low byte.
        /// </summary>
        public UInt32 effect_ext(UInt32 cmd)
        {
            return (effect_x(cmd));
        }

        /// <summary>
        /// For 0xC4A, (0x4A &amp; 0xF0) &gt;&gt; 4 gives 4.
        /// </summary>
        public UInt32 effect_x(UInt32 cmd)
        {
            return ((cmd & 0xF0) >> 4);
        }


        /// <summary>
        /// For 0xC4A this gives 0xA.
        /// </summary>
        public UInt32 effect_y(UInt32 cmd)
        {
            return (cmd & 0xF);
        }

        /// <summary>
        /// Keeps only the low byte, so 0xC4A gives 0x4A.
        /// </summary>
        public UInt32 effect_xy(UInt32 cmd)
        {
            return (cmd & 0xFF);
        }

        public string rawChannelToNote(uint din, e_CellStyle style = e_CellStyle.DOT_STYLE)
        {
            string[] keyNames = new string[] { "C-", "C#", "D-", "D#", "E-", "F-", "F#", "G-", "G#", "A-", "A#", "B-" };
            // The table is filled only while it is empty, so only the first call on an instance
            // pays for building it.
            if (sNoteTable.Count == 0)
            {                
                // amiga periods for the octaves 1 to 3
                sNoteTable[856] = keyNames[(12 + 0) % 12] + "" + ((12 + 0) / 12); sNoteTable[808] = keyNames[(12 + 1) % 12] + "" + ((12 + 1) / 12);
                sNoteTable[762] = keyNames[(12 + 2) % 12] + "" + ((12 + 2) / 12); sNoteTable[720] = keyNames[(12 + 3) % 12] + "" + ((12 + 3) / 12);
                sNoteTable[678] = keyNames[(12 + 4) % 12] + "" + ((12 + 4) / 12); sNoteTable[640] = keyNames[(12 + 5) % 12] + "" + ((12 + 5) / 12);
                sNoteTable[604] = keyNames[(12 + 6) % 12] + "" + ((12 + 6) / 12); sNoteTable[570] = keyNames[(12 + 7) % 12] + "" + ((12 + 7) / 12);
                sNoteTable[538] = keyNames[(12 + 8) % 12] + "" + ((12 + 8) / 12); sNoteTable[508] = keyNames[(12 + 9) % 12] + "" + ((12 + 9) / 12);
                sNoteTable[480] = keyNames[(12 + 10) % 12] + "" + ((12 + 10) / 12); sNoteTable[453] = keyNames[(12 + 11) % 12] + "" + ((12 + 11) / 12);

                // With n from 24 to 35 the names run from C-2 at 428 to B-2 at 226.
                sNoteTable[428] = keyNames[(24 + 0) % 12] + "" + ((24 + 0) / 12); sNoteTable[404] = keyNames[(24 + 1) % 12] + "" + ((24 + 1) / 12);
                sNoteTable[381] = keyNames[(24 + 2) % 12] + "" + ((24 + 2) / 12); sNoteTable[360] = keyNames[(24 + 3) % 12] + "" + ((24 + 3) / 12);
                sNoteTable[339] = keyNames[(24 + 4) % 12] + "" + ((24 + 4) / 12); sNoteTable[320] = keyNames[(24 + 5) % 12] + "" + ((24 + 5) / 12);
                sNoteTable[302] = keyNames[(24 + 6) % 12] + "" + ((24 + 6) / 12); sNoteTable[285] = keyNames[(24 + 7) % 12] + "" + ((24 + 7) / 12);
                sNoteTable[269] = keyNames[(24 + 8) % 12] + "" + ((24 + 8) / 12); sNoteTable[254] = keyNames[(24 + 9) % 12] + "" + ((24 + 9) / 12);
                sNoteTable[240] = keyNames[(24 + 10) % 12] + "" + ((24 + 10) / 12); sNoteTable[226] = keyNames[(24 + 11) % 12] + "" + ((24 + 11) / 12);

                // With n from 36 to 47 the names run from C-3 at 214 to B-3 at 113.
                sNoteTable[214] = keyNames[(36 + 0) % 12] + "" + ((36 + 0) / 12); sNoteTable[202] = keyNames[(36 + 1) % 12] + "" + ((36 + 1) / 12); 
                sNoteTable[190] = keyNames[(36 + 2) % 12] + "" + ((36 + 2) / 12); sNoteTable[180] = keyNames[(36 + 3) % 12] + "" + ((36 + 3) / 12); 
                sNoteTable[170] = keyNames[(36 + 4) % 12] + "" + ((36 + 4) / 12); sNoteTable[160] = keyNames[(36 + 5) % 12] + "" + ((36 + 5) / 12); 
                sNoteTable[151] = keyNames[(36 + 6) % 12] + "" + ((36 + 6) / 12); sNoteTable[143] = keyNames[(36 + 7) % 12] + "" + ((36 + 7) / 12); 
                sNoteTable[135] = keyNames[(36 + 8) % 12] + "" + ((36 + 8) / 12); sNoteTable[127] = keyNames[(36 + 9) % 12] + "" + ((36 + 9) / 12); 
                sNoteTable[120] = keyNames[(36 + 10) % 12] + "" + ((36 + 10) / 12); sNoteTable[113] = keyNames[(36 + 11) % 12] + "" + ((36 + 11) / 12);                
            }

            // Shifts bind tighter than & and & tighter than |, so the top nibble becomes the high
            // digit and bits 12 to 15 the low digit. For 0x11AC3C40 this gives sample 0x13, period
            // 0x1AC (428, C-2) and parameter 0xC40.
            uint lSampleNumber = ( din >> 28 ) << 4 |  ( din >> 12 ) & 0x0f;
            uint lNote = ( din >> 16 ) & 0xFFF;
            uint lParameter = din & 0x0FFF;

            string value = "";
            if (style == e_CellStyle.PT_STYLE)
            {
                // A period is named only on an exact table match; any other value prints a
                // placeholder.
                value = sNoteTable.ContainsKey(lNote) ? sNoteTable[lNote] : " - ";
                // PT style always prints digits, so an empty cell becomes " -  00 000".
                value += lSampleNumber > 0 ? String.Format(" {0:X2}", lSampleNumber) : " 00";
                value += String.Format(" {0:X3}", lParameter);
            }
            else
            {
                // Dot style prints dots for zero or unknown fields, so an empty cell becomes "...
                // .. ...", while the cell above gives "C-2 13 C40".
                value = sNoteTable.ContainsKey(lNote) ? sNoteTable[lNote] : "...";
                value += lSampleNumber > 0 ? String.Format(" {0:X2}", lSampleNumber) : " ..";
                value += lParameter > 0 ? String.Format(" {0:X3}", lParameter) : " ...";
            }
            return value;

        }

        //
        // some bit swap functions
        //
        protected UInt16 endian(UInt16 din)
        {
            // Swaps the two bytes: 0x1234 shifted left becomes 0x123400, OR 0x12 gives 0x123412,
            // and the cast keeps 0x3412.
            return (UInt16)((din >> 8) | (din << 8));
        }
        protected UInt32 endian(UInt32 din)
        {
            // Reverses all four bytes, so 0x11223344 becomes 0x44332211; bits shifted past 32 are
            // lost.
            return (((din) >> 24) | (((din) & (0x00FF0000)) >> 8)
                                          | (((din) & (0x0000FF00)) << 8) | ((din) << 24));
        }

        //
        // we could outsource those conversions into a string library
        //

        protected string bytesToString(byte[] rawName)
        {
            // Zero bytes are skipped wherever they occur, not only at the end. Each other byte
            // becomes the char with the same code.
            string value = "";
            foreach (byte c in rawName)
            {
                if (c != 0)
                {
                    value += ((char)c).ToString();
                }

            }
            return value;
        }

        protected string longToString(uint din)
        {
            // this should work also on a big endian arch
            string value = "";
            // Emits the low byte first, so 0x44434241 gives "ABCD" on any host byte order. Zero
            // bytes are kept here, unlike in bytesToString.
            value += ((char)(din & 0xFF)).ToString();
            value += ((char)((din >> 8) & 0xFF)).ToString();
            value += ((char)((din >> 16) & 0xFF)).ToString();
            value += ((char)((din >> 24))).ToString();
            return value;
        }

        protected float clamp(float v, float min, float max)
        {
            // max is applied before min, so when min exceeds max the result is always min. A NaN
            // input passes through because both comparisons are false.
            v = v > max ? max : v;
            v = v < min ? min : v;
            return v;

        }

        protected int clamp(int v, int min, int max)
        {
            // Same order as the float version: if min is greater than max, min wins.
            v = v > max ? max : v;
            v = v < min ? min : v;
            return v;

        }

        protected UInt32 clamp(UInt32 v, UInt32 min, UInt32 max)
        {
            // Unsigned version with the same order, so min wins when it exceeds max.
            v = v > max ? max : v;
            v = v < min ? min : v;
            return v;

        }
    }
    
}

// A stand-in for UnidecodeSharpFork's Unidecoder, written from its callers in Syrerel: a small
// transliteration of Russian and Uzbek Cyrillic and accented Latin text to ASCII.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace UnidecodeSharpFork
{
    public static class Unidecoder
    {
        private const String Cyrillic =
            "абвгдеёжзийклмнопрстуфхцчшщъыьэюяўқғҳ";

        private static readonly String[] Latin =
        {
            "a", "b", "v", "g", "d", "e", "yo", "zh", "z", "i", "y", "k", "l", "m", "n", "o", "p",
            "r", "s", "t", "u", "f", "kh", "ts", "ch", "sh", "shch", "'", "y", "", "e", "yu", "ya",
            "o'", "q", "g'", "h"
        };

        private static readonly Dictionary<char, String> Table = BuildTable();

        private static Dictionary<char, String> BuildTable()
        {
            var table = new Dictionary<char, String>();
            for (int i = 0; i < Cyrillic.Length; i++)
            {
                char lower = Cyrillic[i];
                String latin = Latin[i];
                table[lower] = latin;
                table[Char.ToUpperInvariant(lower)] = latin.Length == 0
                    ? latin
                    : Char.ToUpperInvariant(latin[0]) + latin.Substring(1);
            }
            table['\u02BB'] = "'";
            table['\u02BC'] = "'";
            table['\u2018'] = "'";
            table['\u2019'] = "'";
            table['«'] = "\"";
            table['»'] = "\"";
            table['\u201C'] = "\"";
            table['\u201D'] = "\"";
            table['\u201E'] = "\"";
            table['\u2013'] = "-";
            table['\u2014'] = "-";
            table['\u00A0'] = " ";
            table['№'] = "No";
            table['ß'] = "ss";
            table['æ'] = "ae";
            table['Æ'] = "AE";
            table['œ'] = "oe";
            table['Œ'] = "OE";
            table['ø'] = "o";
            table['Ø'] = "O";
            table['ł'] = "l";
            table['Ł'] = "L";
            table['đ'] = "d";
            table['Đ'] = "D";
            table['ı'] = "i";
            return table;
        }

        /// <summary>
        /// ASCII passes through, accents are dropped, and a character with no ASCII form becomes
        /// '?'. Null gives "", so a missing subject field is encoded as an empty string.
        /// </summary>
        public static String Unidecode(this String input)
        {
            if (input == null)
            {
                return "";
            }
            StringBuilder output = new StringBuilder(input.Length);
            foreach (char c in input)
            {
                String latin;
                if (Char.IsLowSurrogate(c))
                {
                    continue;
                }
                if (c < 0x80)
                {
                    output.Append(c);
                }
                else if (Table.TryGetValue(c, out latin))
                {
                    output.Append(latin);
                }
                else
                {
                    // Characters outside Table keep only the ASCII parts of their canonical
                    // decomposition, and one left with none becomes '?'; the library's Unidecoder
                    // instead looks characters up in its own per-block transliteration tables,
                    // which cover far more scripts than the few dozen entries here.
                    int before = output.Length;
                    foreach (char part in c.ToString().Normalize(NormalizationForm.FormD))
                    {
                        if (part < 0x80)
                        {
                            output.Append(part);
                        }
                    }
                    if (output.Length == before
                        && CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                    {
                        output.Append('?');
                    }
                }
            }
            return output.ToString();
        }
    }
}

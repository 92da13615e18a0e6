/*
 * Static helpers for parsing console arguments, resetting or copying directories, and a reversible
 * key-escaping scheme. Escape replaces 'b', 'a', control characters and KeyInvalidChars entries
 * with 'b' plus a hex code, so escaped text never holds a bare 'a', which leaves KeySeparator free
 * to join parts. UnEscape reverses this by decoding two hex digits after each 'b'.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Net.Mail;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Configuration;
using System.Net.Http;
using Newtonsoft.Json;
using System.Collections;

namespace CyvaRa
{
    public static class TrUtil
    {
        public static string NewGuid() => Guid.NewGuid().ToString("N");

        /// <summary>
        /// Turns Mode="fast" into mode -&gt; fast, with the key lowercased and the value's quotes
        /// trimmed. An argument without '=' maps its lowercased text to null, a repeated key keeps
        /// the last value, and null input yields an empty map.
        /// </summary>
        public static Dictionary<string, string> ReadConsoleParameters(IEnumerable<string> args)
        {
            var parameters = new Dictionary<string, string>();
            if (args == null)
            {
                return parameters;
            }
            foreach (var arg in args)
            {
                var key = arg;
                string val = null;
                var index = arg.IndexOf('=');
                if (arg.IndexOf('=') != -1)
                {
                    key = arg.Substring(0, index);
                    // Splits at the first '=' only, so a=b=c gives key a and value b=c; the key is
                    // not trimmed.
                    val = arg.Substring(index + 1).Trim('"');
                }
                key = key.ToLower();
                parameters[key] = val;
            }
            return parameters;
        }

        public static string ApplicationBasePath() => AppContext.BaseDirectory;

        /// <summary>
        /// Afterwards dir exists and is empty: a missing folder is created, otherwise its files and
        /// subfolder trees are deleted.
        /// </summary>
        public static void EmptyOrCreateDirectory(string dir)
        {
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
                return;
            }
            var dirInfo = new DirectoryInfo(dir);
            foreach (var file in dirInfo.GetFiles())
            {
                file.Delete();
            }
            foreach (var subDir in dirInfo.GetDirectories())
            {
                subDir.Delete(true);
            }
        }

        /// <summary>
        /// Recursively mirrors sourcePath into destPath and overwrites same-named files; files only
        /// in destPath are kept.
        /// </summary>
        public static void CopyDirectory(string sourcePath, string destPath)
        {
            if (!Directory.Exists(destPath))
            {
                Directory.CreateDirectory(destPath);
            }
            foreach (var file in Directory.GetFiles(sourcePath))
            {
                var dest = Path.Combine(destPath, Path.GetFileName(file));
                File.Copy(file, dest, overwrite: true);
            }
            foreach (var folder in Directory.GetDirectories(sourcePath))
            {
                var dest = Path.Combine(destPath, Path.GetFileName(folder));
                CopyDirectory(folder, dest);
            }
        }

        public static readonly HashSet<char> KeyInvalidChars = new HashSet<char>()
        {
            '#', '&', '+', '/', '?', ':', '%', '\\'
        };

        private const char EscapeCharacter = 'b';

        public const char KeySeparator = 'a';

        private static readonly string EscapeCharacterString = new string(EscapeCharacter, 1);

        private static bool IsInvalidKeyCharacter(char c)
        {
            // Control codes 0–31 and 127–159 count as invalid in addition to the set.
            return c < 32 || (c >= 127 && c < 160) || KeyInvalidChars.Contains(c);
        }

        private static string CharToEscapeSequence(char c)
        {
            // Example: '/' has code 47, giving "b2F"; at least two uppercase hex digits are
            // written.
            return EscapeCharacterString + string.Format(CultureInfo.InvariantCulture, "{0:X2}", (int)c);
        }

        /// <summary>
        /// Only KeyInvalidChars entries trigger escaping, so a string whose only special characters
        /// are 'a' or 'b' comes back unchanged.
        /// </summary>
        public static string EscapeIfNecessary(string s)
        {
            if (s.Any(x => KeyInvalidChars.Contains(x)))
            {
                return Escape(s);
            }
            return s;
        }

        /// <summary>
        /// Example: "a/b" becomes "b61b2Fb62"; every other character is copied. Null or empty input
        /// is returned as is.
        /// </summary>
        public static string Escape(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return s;
            }
            var sb = new StringBuilder();
            foreach (var c in s)
            {
                if (c == EscapeCharacter || c == KeySeparator || IsInvalidKeyCharacter(c))
                {
                    sb.Append(CharToEscapeSequence(c));
                }
                else
                {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }

        public static string UnEscape(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return s;
            }
            var sb = new StringBuilder();
            for (var i = 0; i < s.Length; i++)
            {
                var c = s[i];
                if (c == EscapeCharacter)
                {
                    // Each 'b' needs two more characters; for "xb6", i + 2 equals the length, so
                    // it throws rather than read past the end.
                    if (i + 2 >= s.Length)
                    {
                        throw new FormatException("The string " + s + " is not correctly escaped!");
                    }
                    // "2F" parses to 47 ('/'); i += 2 then skips both hex digits.
                    var hex = Convert.ToInt32(s.Substring(i + 1, 2), 16);
                    sb.Append((char)hex);
                    i += 2;
                }
                else
                {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Calls the delegate, puts a fixed prefix before its result and lowercases the whole in
        /// the invariant culture.
        /// </summary>
        public static string Z(Func<string> a)
        {
            return ("ChillInvalidOperationException" + a()).ToLowerInvariant();
        }
    }
}

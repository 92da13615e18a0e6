using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace CyvaRa
{
    public static partial class Utility
    {
        public const char KeySeparator = 'a';
        private static readonly string EscapeCharacterString = new string('b', 1);
        private const char EscapeCharacter = 'b';

        public static readonly HashSet<char> KeyInvalidChars = new HashSet<char>
        {
            '#', '&', '+', '/', '?', ':', '%', '\\'
        };

        /// <summary>
        /// check key character if less than 32 or from 127 to 159, or is one of KeyInvalidChars, result is true
        /// </summary>
        /// <param name="c"></param>
        /// <returns></returns>
        private static bool IsInvalidKeyCharacter(char c)
        {
            // Control characters (below 32 and 127 to 159) are escaped along with the reserved
            // set.
            return c < 32
                   || c >= 127 && c < 160
                   || KeyInvalidChars.Contains(c);
        }

        private static string CharToEscapeSequence(char c)
        {
            // Writes the escape character and then the code as two uppercase hexadecimal digits,
            // e.g. '#' (code 35) becomes "b23".
            return EscapeCharacterString + string.Format(CultureInfo.InvariantCulture, "{0:X2}", (int)c);
        }

        public static string EscapeIfNecessary(string s)
        {
            // Only the characters in KeyInvalidChars trigger escaping here; a string without any
            // of them is returned unchanged, even if it holds control characters, the escape
            // character or the separator.
            return s.Any(x => KeyInvalidChars.Contains(x)) ? Escape(s) : s;
        }

        public static string Escape(string s)
        {
            // Null and empty input are returned as they are.
            if (string.IsNullOrEmpty(s))
            {
                return s;
            }
            var r = new StringBuilder();
            foreach (char c in s)
            {
                // The escape and separator characters are escaped too, so UnEscape can always tell
                // an escape sequence from a literal character and a separator never appears inside
                // an escaped key part.
                if (c == EscapeCharacter || c == KeySeparator || IsInvalidKeyCharacter(c))
                {
                    r.Append(CharToEscapeSequence(c));
                }
                else
                {
                    r.Append(c);
                }
            }
            return r.ToString();
        }

        public static string UnEscape(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return s;
            }
            
            var result = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == EscapeCharacter)
                {
                    // An escape character without two following characters cannot be decoded, so
                    // the input is rejected rather than partially decoded.
                    if (i + 2 >= s.Length)
                    {
                        throw new FormatException("The string " + s + " is not correctly escaped!");
                    }
                    // The two characters after the escape character are read as a hexadecimal
                    // character code, and the loop then skips past them.
                    int c2 = Convert.ToInt32(s.Substring(i + 1, 2), 16);
                    result.Append((char) c2);
                    i += 2;
                }
                else
                {
                    result.Append(c);
                }
            }

            return result.ToString();
        }


        public static int Combinations(int n, int r)
        {
            // Negative arguments are not checked here.
            if (r > n)
            {
                throw new ArgumentException("r must be less than or equal to n.");
            }
            // For example, Combinations(5, 2) = 120 / (2 * 6) = 10. The factorials are computed in
            // full before dividing, so int overflow limits n well before the result itself would
            // overflow.
            return Factorial(n) / (Factorial(r) * Factorial(n - r));
        }


        public static int Factorial(int n)
        {
            // Zero and negative n both give 1. Recursion depth grows with n, and int results are
            // exact only up to 12!.
            return (n <= 1) ? 1 : n * Factorial(n - 1);
        }

        public static string Z(Func<string> a)
        {
            return ("ChillInvalidOperationException" + a()).ToLowerInvariant();
        }

        /// <summary>
        /// Reads command line arguments of the form key=value; keys are lower-cased.
        /// </summary>
        /// <returns>return K-V collection commandline pattern keywords</returns>
        public static Dictionary<string, string> ReadConsoleParameters(IEnumerable<string> args)
        {
            var kw = new Dictionary<string, string>();

            // A null argument list gives an empty dictionary.
            if (args == null)return kw;
           
            foreach (var arg in args)
            {
                string key = arg;
                string val = null;
                // Only the first '=' splits key from value, so later '=' characters stay in the
                // value. An argument without '=' is stored with a null value.
                var index = arg.IndexOf('=');
                if (arg.IndexOf('=') != -1)
                {
                    key = arg.Substring(0, index);
                    val = arg.Substring(index + 1).Trim('\"');
                }

                key = key.ToLower();
                // A repeated key keeps the last value given.
                kw[key] = val;
            }
            return kw;
        }


        /// <summary>
        ///  if the directory does not exist, it is created. Otherwise, delete the contents of the directory.
        /// </summary>
        public static void EmptyOrCreateDirectory(string dir)
        {
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
            else
            {
                // The folder itself is kept; only its files and subfolders are deleted,
                // recursively.
                var sourceDir = new DirectoryInfo(dir);
                foreach (FileInfo file in sourceDir.GetFiles())
                    file.Delete();
                foreach (DirectoryInfo directory in sourceDir.GetDirectories())
                    directory.Delete(true);
            }
        }


        /// <summary>
        ///  copy folder and all contents to another directory
        /// </summary>
        /// <param name="sourcePath">the origin directory</param>
        /// <param name="destPath">The target directory location</param>
        public static void CopyDirectory(string sourcePath, string destPath)
        {
            if (!Directory.Exists(destPath))
            {
                Directory.CreateDirectory(destPath);
            }
            //Copy file uses the Path class Combine method to splice the source path / target path and its own relative path to the file name, such as: source path = @ "X:\a\", the target path = @ "Y : \ b \", Path.Combine (@ "X: \ a \", @ "b.txt"); is: @ "X: \ a \ b.txt"
            foreach (string file in Directory.GetFiles(sourcePath))
            {
                string destFile = Path.Combine(destPath, Path.GetFileName(file));
                // Existing files at the target are overwritten.
                File.Copy(file, destFile, true);
            }
            // get folder under target folder 
            foreach (string dir in Directory.GetDirectories(sourcePath))
            {
                string destDir = Path.Combine(destPath, Path.GetFileName(dir));
                //copy folder in the target folder recursively
                CopyDirectory(dir, destDir);
            }
        }
    }
}

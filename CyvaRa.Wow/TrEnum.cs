/*
 * Gives generic, type-checked enum helpers: IsDefined calls System.Enum.IsDefined directly, while
 * the parse, value, name and length helpers pass straight through to Utility.Enum.
 */
using System;

namespace CyvaRa.Wow
{
    public static class TrEnum
    {
        /// <summary>
        /// Value must be T, its name, or T's underlying integral type.
        /// </summary>
        public static bool IsDefined<T>(object value)
            where T: Enum
        {
            // A value of another type, such as a long for an int-backed enum, throws
            // ArgumentException instead of returning false, and null throws ArgumentNullException.
            return Enum.IsDefined(typeof(T), value);
        }

        public static T Parse<T>(string name) where T : struct, Enum => Utility.Enum.Parse<T>(name);

        public static bool TryParse<T>(string name, out T value) where T : struct, Enum => Utility.Enum.TryParse<T>(name, out value);

        public static T[] GetValues<T>() where T : struct, Enum => Utility.Enum.GetValues<T>();

        public static string[] GetNames<T>() where T : struct, Enum => Utility.Enum.GetNames<T>();

        public static int GetLength<T>() where T : struct, Enum => Utility.Enum.GetLength<T>();
    }
}

/*
 * Generic wrappers over System.Enum that take the enum type as a type argument instead of a Type
 * object, nested in Utility so callers write Utility.Enum. Most methods delegate to one framework
 * call and cast or convert its untyped result to T.
 */
using System;
using System.Reflection;
using System.Linq;

namespace CyvaRa
{
    public static partial class Utility
    {
        public static class Enum
        {
            /// <summary>
            /// Counts names, so aliases that share one value each add to the length.
            /// </summary>
            public static int GetLength<T>()
            {
                return GetNames<T>().Length;
            }
            public static string[] GetNames<T>()
            {
                return System.Enum.GetNames(typeof(T));
            }
            public static T[] GetValues<T>()
            {
                // GetValues returns an untyped Array; LINQ's Cast and ToArray turn it into T[].
                return System.Enum.GetValues(typeof(T)).Cast<T>().ToArray();
            }

            /// <summary>
            /// Matching ignores case; an unknown name throws.
            /// </summary>
            public static T Parse<T>(string name) where T : struct
            {
                return (T)System.Enum.Parse(typeof(T), name, true);
            }

            /// <summary>
            /// Converts an integral value without checking that a member has it, so 99 yields an
            /// unnamed T.
            /// </summary>
            public static T ToObject<T>(object value) where T : struct
            {
                return (T)System.Enum.ToObject(typeof(T), value);
            }

            public static bool TryParse<T>(string name, out T value) where T : struct
            {
                // Case-insensitive like Parse, but returns false instead of throwing.
                return System.Enum.TryParse<T>(name, true, out value);
            }
           
            public static bool IsValue<T>(string name) where T : struct
            {
                // The parsed value is discarded; only success matters.
                return TryParse<T>(name, out var value);
            }
           
            /// <summary>
            /// Takes an integral value or a member name; name matching here is case-sensitive,
            /// unlike Parse.
            /// </summary>
            public static bool IsDefined<T>(object value) where T : struct
            {
                return System.Enum.IsDefined(typeof(T), value);
            }
        }
    }
}

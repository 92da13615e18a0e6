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
            return Enum.IsDefined(typeof(T), value);
        }
    }
}

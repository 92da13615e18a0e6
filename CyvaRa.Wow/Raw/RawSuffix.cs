/*
 * Describes a named suffix with an amount for each stat. The constructor starts StatAlloc empty so
 * it is non-null until replaced, and ToString returns Name.
 */
using System.Collections.Generic;

namespace CyvaRa.Wow.Raw
{
    public class RawSuffix
    {
        public RawSuffix()
        {
            StatAlloc = new Dictionary<WowStats, int>();
        }

        public int Id { get; set; }

        public string Name { get; set; }

        public Dictionary<WowStats, int> StatAlloc {get ; set;}

        public override string ToString()
        {
            return Name;
        }
    }
}

/*
 * Holds one aggregated fight report row: six keys (dimension, player, pet, phase, target, spell)
 * followed by counters, totals and min/max values. All arithmetic runs on a flat long array.
 * ToArray lays the fields out in a fixed order, a loop works index by index, and FromArray writes
 * them back, so those two methods, FIELDS and the two index sets must stay in step. Combine merges
 * another row into this one, and Average then turns the sums into per-iteration tenths, with
 * uptime and aura counts rated against duration. FightReportRowConverter writes this same array
 * form to JSON.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace CyvaRa.Wow.Log.Report
{
    [JsonConverter(typeof(FightReportRowConverter))]
    public class FightReportRow
    {
        /// <summary>
        /// Slots 0 to 5 of the array are keys; Combine and Average start at this index so keys are
        /// never summed or divided.
        /// </summary>
        public const int IDENTIFIERS = 6; // Dimension, Player, Pet, Phase, Target, Spell
        /// <summary>
        /// Length of the array from ToArray, 6 keys plus 27 values; adding a property means raising
        /// this and updating ToArray, FromArray and the index sets.
        /// </summary>
        public const int FIELDS = 33;

        /// <summary>
        /// Array indices merged by taking the smaller non-zero value and left untouched by Average.
        /// </summary>
        private readonly HashSet<int> _minFields = new HashSet<int>
        {
            14, // NormalMin
            16, // CritMin
        };

        /// <summary>
        /// Array indices merged by taking the larger value and left untouched by Average.
        /// </summary>
        private readonly HashSet<int> _maxFields = new HashSet<int>
        {
            13, // Max
            15, // NormalMax
            17, // CritMax
        };

        public CombatLogDimension Dimension { get; set; }
        public int PlayerId { get; set; }
        public int PetId { get; set; }
        public int PhaseId { get; set; }
        public int TargetId { get; set; }
        public int SpellId { get; set; }

        public int Use { get; set; }
        public int Hit { get; set; }
        public int Normal { get; set; }
        public int Crit { get; set; }
        public int Absorb { get; set; }
        public int Miss { get; set; }
        public int Parry { get; set; }
        public int Dodge { get; set; }
        public int Block { get; set; }
        public int Immune { get; set; }
        public long Uptime { get; set; }

        public long Total { get; set; }
        public int Max { get; set; }

        public long OverhealTotal { get; set; }

        public long NormalTotal { get; set; }
        public long NormalOverhealTotal { get; set; }
        public int NormalMin { get; set; }
        public int NormalMax { get; set; }

        public long CritTotal { get; set; }
        public long CritOverhealTotal { get; set; }
        public int CritMin { get; set; }
        public int CritMax { get; set; }

        public long AbsorbTotal { get; set; }

        public long BlockTotal { get; set; }
        public long BlockDamageTotal { get; set; }

        public bool IsReflect { get; set; }

        public long ExecuteTime { get; set; }

        /// <summary>
        /// Shallow copy: the value properties are copied, while the two read-only index sets are
        /// shared and never modified by this class.
        /// </summary>
        public FightReportRow Clone()
        {
            return (FightReportRow) MemberwiseClone();
        }

        /// <summary>
        /// This row's keys are kept and every other slot is merged with other's. Summed slots
        /// include IsReflect, whose 1 + 1 = 2 still reads back as true, so it behaves as a logical
        /// or.
        /// </summary>
        public void Combine(FightReportRow other)
        {
            var raw = ToArray();
            var otherRaw = other.ToArray();
            for (var i = IDENTIFIERS; i < raw.Length; i++)
            {
                if (_minFields.Contains(i))
                {
                    // Zero means no value was recorded, so NormalMin values 0 and 7 combine to 7,
                    // not 0.
                    raw[i] = MinOfNotEmpty(raw[i], otherRaw[i]);
                }
                else if (_maxFields.Contains(i))
                {
                    raw[i] = Math.Max(raw[i], otherRaw[i]);
                }
                else
                {
                    raw[i] += otherRaw[i];
                }
            }
            FromArray(raw);
        }

        /// <summary>
        /// Stores values as tenths: each slot except keys and min/max is divided by iterations,
        /// multiplied by 10 and rounded by Convert.ToInt64, which rounds half to even. Hit summed
        /// to 25 over 2 iterations gives 25 / 2 * 10 = 125, read as 12.5.
        /// </summary>
        public void Average(long iterations, long durationMs)
        {
            var raw = ToArray();
            // Total and Uptime are read before the loop because the loop overwrites them with
            // averaged tenths.
            var t = Total;
            var u = Uptime;
            // round to decimals
            for (var i = IDENTIFIERS; i < raw.Length; i++)
            {
                if (!_minFields.Contains(i) && !_maxFields.Contains(i))
                {
                    raw[i] = Convert.ToInt64((raw[i] / (double) iterations) * 10);
                }
            }
            // Uptime is then replaced by per mille of durationMs: 3000 ms out of 12000 gives 250,
            // and a zero duration gives 0 rather than dividing.
            FromArray(raw);

            // Special case for uptime and total because they are calculated using duration
            Uptime = durationMs == 0 ? 0 : Convert.ToInt64((u / (double) durationMs) * 1000);
            // For aura and summon dimensions, Normal is replaced by the summed Total per 1000 ms
            // of duration, e.g. Total 36 over 12000 ms gives 3.
            if (Dimension == CombatLogDimension.AuraCast || Dimension == CombatLogDimension.AuraGained || Dimension == CombatLogDimension.Summons)
            {
                Normal = durationMs == 0 ? 0 : Convert.ToInt32((t / (double)durationMs) * 1000);
            }
        }
        
        /// <summary>
        /// Smaller of two values with 0 meaning empty: (5, 7) gives 5, (0, 7) gives 7, (5, 0) gives
        /// 5 and (0, 0) gives 0.
        /// </summary>
        private long MinOfNotEmpty(long dis, long dat)
        {
            if (dis > 0 && dat > 0)
            {
                return Math.Min(dis, dat);
            }

            if (dis == 0)
            {
                return dat;
            }
            return dis;
        }


        /// <summary>
        /// This order fixes each value's array index and its position in the JSON array; FromArray
        /// must read in the same order.
        /// </summary>
        public long[] ToArray()
        {
            var raw = new long[FIELDS];
            int i = 0;
            
            raw[i++] = (int) Dimension;
            raw[i++] = PlayerId;
            raw[i++] = PetId;
            raw[i++] = PhaseId;
            raw[i++] = TargetId;
            raw[i++] = SpellId;

            raw[i++] = Total;

            raw[i++] = Use;
            raw[i++] = Hit;
            raw[i++] = Normal;
            raw[i++] = Crit;
            raw[i++] = NormalTotal;
            raw[i++] = CritTotal;
            raw[i++] = Max;
            raw[i++] = NormalMin;
            raw[i++] = NormalMax;
            raw[i++] = CritMin;
            raw[i++] = CritMax;

            raw[i++] = OverhealTotal;
            raw[i++] = NormalOverhealTotal;
            raw[i++] = CritOverhealTotal;

            raw[i++] = ExecuteTime;
            raw[i++] = Miss;
            raw[i++] = Uptime;
            raw[i++] = Absorb;
            raw[i++] = AbsorbTotal;
            raw[i++] = Dodge;
            raw[i++] = Parry;
            raw[i++] = Block;
            raw[i++] = BlockTotal;
            raw[i++] = BlockDamageTotal;

            raw[i++] = Immune;
            // The bool is stored as 1 or 0 so it fits the numeric array.
            raw[i++] = IsReflect ? 1 : 0;
            return raw;
        }

        /// <summary>
        /// Reads raw in ToArray order, so raw needs at least FIELDS entries; int properties are
        /// narrowed with casts, and IsReflect is true for any positive value.
        /// </summary>
        public void FromArray(long[] raw)
        {
            int i = 0;

            Dimension = (CombatLogDimension) raw[i++];
            PlayerId = (int)raw[i++];
            PetId = (int)raw[i++];
            PhaseId = (int)raw[i++];
            TargetId = (int) raw[i++];
            SpellId = (int) raw[i++];

            Total = raw[i++];

            Use = (int)raw[i++];
            Hit = (int)raw[i++];
            Normal = (int)raw[i++];
            Crit = (int)raw[i++];
            NormalTotal = raw[i++];
            CritTotal = raw[i++];
            Max = (int)raw[i++];
            NormalMin = (int)raw[i++];
            NormalMax = (int)raw[i++];
            CritMin = (int) raw[i++];
            CritMax = (int) raw[i++];

            OverhealTotal = raw[i++];
            NormalOverhealTotal = raw[i++];
            CritOverhealTotal = raw[i++];

            ExecuteTime = raw[i++];
            Miss = (int)raw[i++];
            Uptime = raw[i++];
            Absorb = (int)raw[i++];
            AbsorbTotal = raw[i++];
            Dodge = (int)raw[i++];
            Parry = (int)raw[i++];
            Block = (int)raw[i++];
            BlockTotal = raw[i++];
            BlockDamageTotal = raw[i++];

            Immune = (int)raw[i++];
            IsReflect = raw[i++] > 0;
        }
    }
}

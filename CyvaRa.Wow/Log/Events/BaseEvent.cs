/*
 * Holds one parsed combat-log event as flat public fields: a millisecond time offset, source and
 * target unit ids with whether each is controlled, and independent boolean flags for the event
 * kind; Json.NET reads and writes it through BaseEventJsonConverter.
 */
using Newtonsoft.Json;

namespace CyvaRa.Wow.Log.Events
{
    [JsonConverter(typeof(BaseEventJsonConverter))]
    public class BaseEvent
    {
        public int TimeOffsetMs;
        public bool IsSpell;
        public bool IsDamage;
        public bool IsHeal;
        public bool IsAura;
        public bool IsDeath;
        public bool IsMiss;
        public bool IsRez;
        public bool IsCastStart;
        public bool IsCastSuccess;
        public bool IsSummon;
        public bool IsInstakill;
        public bool IsInterrupt;
        public bool IsDispel;
        public bool IsEnergize;
        public bool IsSwingLanded;
        public int SourceId;
        public int TargetId;
        public bool IsSourceControlled;
        public bool IsTargetControlled;
        public bool IsDeleted;
    }
}

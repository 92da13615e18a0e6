/*
 * Record of a unit's integer state at a time offset, written by ResourceEventJsonConverter as a
 * fixed 13-value array in field order.
 */
using Newtonsoft.Json;

namespace CyvaRa.Wow.Log.Events
{
    [JsonConverter(typeof(ResourceEventJsonConverter))]
    public class ResourceEvent
    {
        public int TimeOffsetMs;
        public int UnitId;
        public int Health;
        public int HealthMax;
        public int Ap;
        public int Sp;
        public int Resolve;
        public PowerTypes PowerType;
        public int Power;
        public int PowerMax;
        public int X;
        public int Y;
        public int ItemLevel;
        public int EventPosition;
    }
}

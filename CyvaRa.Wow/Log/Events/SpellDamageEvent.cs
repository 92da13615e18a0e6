/*
 * Spell event whose IsDamage flag selects type code 1; its six fields follow SpellId and Type,
 * starting at position 6.
 */
using Newtonsoft.Json;

namespace CyvaRa.Wow.Log.Events
{
    [JsonConverter(typeof(BaseEventJsonConverter))]
    public class SpellDamageEvent : SpellEvent
    {
        public int Amount;
        public int Overkill;
        public int Blocked;
        public int Absorbed;
        public bool Critical;
        public bool IsReflect;
        public SpellDamageEvent()
        {
            IsDamage = true;
        }
    }
}

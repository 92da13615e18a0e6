/*
 * Spell event for type code 3, serialized from position 6 as Amount, Overheal, Critical,
 * Multistrike and Absorbed.
 */
using Newtonsoft.Json;

namespace CyvaRa.Wow.Log.Events
{
    [JsonConverter(typeof(BaseEventJsonConverter))]
    public class SpellHealEvent : SpellEvent
    {
        public int Amount;
        public int Overheal;
        public int Absorbed;
        public bool Critical;
        public bool Multistrike;
        public SpellHealEvent()
        {
            IsHeal = true;
        }
    }
}

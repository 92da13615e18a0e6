/*
 * Spell event for type code 14, serialized as Amount, then PowerType as its integer value.
 */
using Newtonsoft.Json;

namespace CyvaRa.Wow.Log.Events
{
    [JsonConverter(typeof(BaseEventJsonConverter))]
    public class SpellEnergizeEvent : SpellEvent
    {
        public int Amount;
        public PowerTypes PowerType;
        public SpellEnergizeEvent()
        {
            IsEnergize = true;
        }
    }
}

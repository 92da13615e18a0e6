/*
 * Spell event for type code 12 that adds InterruptedSpellId at position 6.
 */
using Newtonsoft.Json;

namespace CyvaRa.Wow.Log.Events
{
    [JsonConverter(typeof(BaseEventJsonConverter))]
    public class SpellInterruptEvent : SpellEvent
    {
        public int InterruptedSpellId;
        public SpellInterruptEvent()
        {
            IsInterrupt = true;
        }
    }
}

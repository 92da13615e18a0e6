/*
 * Spell event for type code 13, serialized as DispelledSpellId, then IsDebuff as 1 or 0.
 */
using Newtonsoft.Json;

namespace CyvaRa.Wow.Log.Events
{
    [JsonConverter(typeof(BaseEventJsonConverter))]
    public class SpellDispelEvent : SpellEvent
    {
        public int DispelledSpellId;
        public bool IsDebuff;

        public SpellDispelEvent()
        {
            IsDispel = true;
        }
    }
}

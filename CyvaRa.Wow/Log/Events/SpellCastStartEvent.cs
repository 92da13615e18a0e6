/*
 * Spell event with no extra fields; IsCastStart gives it type code 8.
 */
using Newtonsoft.Json;

namespace CyvaRa.Wow.Log.Events
{
    [JsonConverter(typeof(BaseEventJsonConverter))]
    public class SpellCastStartEvent : SpellEvent
    {
        public SpellCastStartEvent()
        {
            IsCastStart = true;
        }
    }
}

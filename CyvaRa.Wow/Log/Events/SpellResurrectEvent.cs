/*
 * Spell event with no extra fields; IsRez gives it type code 7.
 */
using Newtonsoft.Json;

namespace CyvaRa.Wow.Log.Events
{
    [JsonConverter(typeof(BaseEventJsonConverter))]
    public class SpellResurrectEvent : SpellEvent
    {
        public SpellResurrectEvent()
        {
            IsRez = true;
        }
    }
}

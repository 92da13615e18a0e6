/*
 * Spell event with no extra fields; IsInstakill gives it type code 11.
 */
using Newtonsoft.Json;

namespace CyvaRa.Wow.Log.Events
{
    [JsonConverter(typeof(BaseEventJsonConverter))]
    public class SpellInstakillEvent : SpellEvent
    {
        public SpellInstakillEvent()
        {
            IsInstakill = true;
        }
    }
}

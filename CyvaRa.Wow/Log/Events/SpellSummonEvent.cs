/*
 * Spell event with no extra fields; IsSummon selects type code 4.
 */
using Newtonsoft.Json;

namespace CyvaRa.Wow.Log.Events
{
    [JsonConverter(typeof(BaseEventJsonConverter))]
    public class SpellSummonEvent : SpellEvent
    {
        public SpellSummonEvent()
        {
            IsSummon = true;
        }
    }
}

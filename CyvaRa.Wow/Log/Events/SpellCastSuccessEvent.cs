/*
 * Spell event with no extra fields; IsCastSuccess gives it type code 9.
 */
using Newtonsoft.Json;

namespace CyvaRa.Wow.Log.Events
{
    [JsonConverter(typeof(BaseEventJsonConverter))]
    public class SpellCastSuccessEvent : SpellEvent
    {
        public SpellCastSuccessEvent()
        {
            IsCastSuccess = true;
        }
    }
}

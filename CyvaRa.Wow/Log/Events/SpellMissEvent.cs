/*
 * Spell event for type code 2, serialized from position 6 as MissType, Multistrike and Amount.
 */
using Newtonsoft.Json;

namespace CyvaRa.Wow.Log.Events
{
    [JsonConverter(typeof(BaseEventJsonConverter))]
    public class SpellMissEvent : SpellEvent
    {
        public SpellMissEnum MissType;
        public int Amount;
        public bool Multistrike;

        public SpellMissEvent()
        {
            IsMiss = true;
        }
    }
}

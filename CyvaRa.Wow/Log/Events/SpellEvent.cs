/*
 * Adds SpellId and Type at positions 4 and 5; its constructor sets IsSpell, which every subclass
 * inherits.
 */
using Newtonsoft.Json;
using System;

namespace CyvaRa.Wow.Log.Events
{
    [JsonConverter(typeof(BaseEventJsonConverter))]
    public class SpellEvent : BaseEvent
    {
        public int SpellId;
        public SpellTypes Type;
        public SpellEvent()
        {
            IsSpell = true;
        }
    }
}

/*
 * Derives from BaseEvent rather than SpellEvent, so its SpellId, defaulting to 6603, is written at
 * position 4 under type code 15.
 */
using Newtonsoft.Json;

namespace CyvaRa.Wow.Log.Events
{
    [JsonConverter(typeof(BaseEventJsonConverter))]
    public class SwingLandedEvent : BaseEvent
    {
        public int Amount;
        public int Overkill;
        public int Blocked;
        public int Absorbed;
        public bool Critical;
        public int SpellId = 6603;

        public SwingLandedEvent()
        {
            IsSwingLanded = true;
        }
    }
}

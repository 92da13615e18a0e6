/*
 * Event carrying only base properties; IsDeath gives it type code 6.
 */
using Newtonsoft.Json;

namespace CyvaRa.Wow.Log.Events
{
    [JsonConverter(typeof(BaseEventJsonConverter))]
    public class UnitDiedEvent : BaseEvent
    {
        public UnitDiedEvent()
        {
            IsDeath = true;
        }
    }
}

/*
 * Converts ResourceEvent to and from a flat JSON array of 13 integers whose order matches the
 * ResourceEvent fields. Unlike event arrays there is no type code, so position 1 is the array's
 * first value. WriteJson always writes all 13 values without trimming. ReadJson fills fields by
 * position, leaves fields missing from a short array at 0, and skips any values past the
 * thirteenth.
 */
using Newtonsoft.Json;
using System;

namespace CyvaRa.Wow.Log.Events
{
    public class ResourceEventJsonConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(ResourceEvent);
        }
        public ResourceEventJsonConverter()
        {

        }

        // Deserialize json into ResourceEvents
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // The reader must be on StartArray; Json.NET positions it on the value's first token
            // before calling ReadJson.
            if (reader.TokenType != JsonToken.StartArray)
            {
                throw new NotSupportedException("Needs to start as an array");
            }
            ResourceEvent r = new ResourceEvent();

            // return event if json array is empty
            if (reader.TokenType == JsonToken.EndArray)
            {
                return r;
            }

            // Counts from 1 at the first element: there is no type code in front, so TimeOffsetMs
            // is the first value read.
            int index = 1;
            while (reader.Read())
            {
                // break if reading to the end of array
                if (reader.TokenType == JsonToken.EndArray)
                {
                    break;
                }

                // all these are always ints right now
                int val = (int) (long) reader.Value;
                // Each value is unboxed from long as in the event converter, so a non-integer
                // token throws. PowerType takes any integer through the enum cast.
                switch (index)
                {
                    case 1:
                        // position 1 is always timestamp
                        r.TimeOffsetMs = val;
                        break;
                    case 2:
                        r.UnitId = val;
                        break;
                    case 3:
                        r.Health = val;
                        break;
                    case 4:
                        r.HealthMax = val;
                        break;
                    case 5:
                        r.Ap = val;
                        break;
                    case 6:
                        r.Sp = val;
                        break;
                    case 7:
                        r.PowerType = (PowerTypes)val;
                        break;
                    case 8:
                        r.Power = val;
                        break;
                    case 9:
                        r.PowerMax = val;
                        break;
                    case 10:
                        r.X = val;
                        break;
                    case 11:
                        r.Y = val;
                        break;
                    case 12:
                        r.ItemLevel = val;
                        break;
                    case 13:
                        r.EventPosition = val;
                        break;
                }
                index++;

                // After the thirteenth value the reader rests on it, and the loop below skips
                // anything further.
                if (index > 13)
                {
                    break;
                }
            }

            // Push the reader position to the end of the array
            if (reader.TokenType != JsonToken.EndArray)
            {
                // Skips surplus values so the outer reader continues after this array; a short
                // array already ended on EndArray and skips this.
                while (reader.Read())
                {
                    if (reader.TokenType == JsonToken.EndArray)
                    {
                        break;
                    }
                }
            }

            return r;
        }


        // Serialize normalized events into json
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // Every field is written even when it is zero, so the array length is always 13.
            ResourceEvent s = (ResourceEvent)value;

            writer.WriteStartArray();
            writer.WriteValue(s.TimeOffsetMs);
            writer.WriteValue(s.UnitId);
            writer.WriteValue(s.Health);
            writer.WriteValue(s.HealthMax);
            writer.WriteValue(s.Ap);
            writer.WriteValue(s.Sp);
            writer.WriteValue((int)s.PowerType);
            writer.WriteValue(s.Power);
            writer.WriteValue(s.PowerMax);
            writer.WriteValue(s.X);
            writer.WriteValue(s.Y);
            writer.WriteValue(s.ItemLevel);
            writer.WriteValue(s.EventPosition);
            writer.WriteEndArray();
        }
    }
}

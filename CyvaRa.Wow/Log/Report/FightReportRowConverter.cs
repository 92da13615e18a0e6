/*
 * Serializes a FightReportRow as a compact JSON array of integers in ToArray order and reads it
 * back the same way. Writing drops trailing zeros and reading fills missing slots with zero, so a
 * shortened array still rebuilds the same row.
 */
using System;
using Newtonsoft.Json;

namespace CyvaRa.Wow.Log.Report
{
    public class FightReportRowConverter : JsonConverter
    {
        public FightReportRowConverter()
        {
        }
        
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(FightReportRow);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue,
            JsonSerializer serializer)
        {
            var raw = new long[FightReportRow.FIELDS];
            // The reader must already be on the array start; objects or other shapes are rejected.
            if (reader.TokenType != JsonToken.StartArray)
            {
                throw new NotSupportedException("Needs to start as an array");
            }

            int i = 0;
            while (reader.Read())
            {
                if (reader.TokenType == JsonToken.EndArray)
                {
                    break;
                }
                if (reader.TokenType != JsonToken.Integer)
                {
                    throw new NotSupportedException("Need integer values");
                }
                // Values are taken in order, so the nth integer fills index n of the row array.
                raw[i] = (long)reader.Value;
                i++;
            }
            // Slots the JSON does not supply become 0.
            for (; i < FightReportRow.FIELDS; i++)
            {
                raw[i] = 0;
            }
            
            var row = new FightReportRow();
            row.FromArray(raw);
            return row;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var raw = ((FightReportRow) value).ToArray();
            // Finds the last non-zero slot: a row whose final non-zero value is Hit at index 8
            // writes 9 values, and an all-zero row writes an empty array.
            var n = FightReportRow.FIELDS - 1;
            for (; n >= 0; n--)
            {
                if (raw[n] != 0)
                {
                    break;
                }
            }
            
            writer.WriteStartArray();

            for (var i = 0; i <= n; i++)
            {
                writer.WriteValue(raw[i]);
            }
            
            writer.WriteEndArray();
        }
    }
}

/*
 * Converts BaseEvent and its subclasses to and from compact JSON arrays of integers rather than
 * JSON objects. ReadJson reads a leading type code and hands the reader to one Create method.
 * Those methods chain ReadBaseProperties, then ReadSpellProperties, then their own fields, and
 * each stage resumes where the previous one stopped by counting array positions. WriteJson builds
 * the same positions into a list from the event's Is flags, with TypeToValue choosing the leading
 * code, and drops trailing zeros, which the readers restore as defaults. The codes in TypeToValue
 * and the ReadJson switch, and the field order in the Create methods and WriteJson, must stay in
 * step.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace CyvaRa.Wow.Log.Events
{
    /// <summary>
    /// Layout of one event array: position 0 is the type code, 1 is TimeOffsetMs, 2 and 3 are the
    /// signed source and target ids, and 4 and 5 are SpellId and Type for spell events.
    /// Type-specific values follow from position 6, or from position 4 for swing events.
    /// </summary>
    public class BaseEventJsonConverter : JsonConverter
    {
        /// <summary>
        /// True for BaseEvent itself and for every subclass, so one converter instance can serve
        /// the whole event hierarchy.
        /// </summary>
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(BaseEvent) ||
                objectType.GetTypeInfo().IsSubclassOf(typeof(BaseEvent));
        }
        /// <summary>
        /// Json.NET builds converters named in a [JsonConverter] attribute through a parameterless
        /// constructor, and each event class below names this one.
        /// </summary>
        public BaseEventJsonConverter()
        {
        }

        // Deserialize json into BaseEvents
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // Json.NET calls ReadJson with the reader on the value's first token, so a well-formed
            // event is positioned on StartArray here. An object or a scalar is rejected.
            if (reader.TokenType != JsonToken.StartArray)
            {
                throw new NotSupportedException("Needs to start as an array");
            }
            // Stays null when the array is empty, so [] deserializes to a null event.
            BaseEvent e = null;

            // The first Read moves onto the type code at position 0. If it lands on EndArray
            // instead, the array was empty and the loop ends without creating anything.
            while (reader.Read())
            {
                if (reader.TokenType == JsonToken.EndArray)
                {
                    break;
                }

                // Json.NET boxes integer tokens as long, so the unboxing cast needs the exact
                // type. A float, string or null token throws here. A value outside the int range
                // keeps only its low 32 bits unless the build is checked.
                int val = (int)(long)reader.Value;
                // These codes mirror TypeToValue. Code 0 and any code not listed fall to the
                // default case and yield a plain BaseEvent with only positions 1 to 3 read.
                switch (val)
                {
                    case 1:
                        e = CreateSpellDamageEvent(reader);
                        break;
                    case 2:
                        e = CreateSpellMissEvent(reader);
                        break;
                    case 3:
                        e = CreateSpellHealEvent(reader);
                        break;
                    case 4:
                        e = CreateSpellSummonEvent(reader);
                        break;
                    case 5:
                        e = CreateSpellAuraEvent(reader);
                        break;
                    case 6:
                        e = CreateUnitDiedEvent(reader);
                        break;
                    case 7:
                        e = CreateSpellResurrectEvent(reader);
                        break;
                    case 8:
                        e = CreateSpellCastStartEvent(reader);
                        break;
                    case 9:
                        e = CreateSpellCastSuccessEvent(reader);
                        break;
                    case 10:
                        e = CreateSpellEvent(reader);
                        break;
                    case 11:
                        e = CreateSpellInstakillEvent(reader);
                        break;
                    case 12:
                        e = CreateSpellInterruptEvent(reader);
                        break;
                    case 13:
                        e = CreateSpellDispelEvent(reader);
                        break;
                    case 14:
                        e = CreateSpellEnergizeEvent(reader);
                        break;
                    case 15:
                        e = CreateSwingLandedEvent(reader);
                        break;
                    default:
                        e = CreateBaseEvent(reader);
                        break;
                }
                // The loop body runs once at most: after the type code, the chosen Create method
                // consumes the rest of the array itself.
                break;
            }

            // push json reader to end of current array
            // can be at start if it reads before checking for empty array
            if (reader.TokenType != JsonToken.EndArray)
            {
                // The Create methods stop on their last known position, so any extra values are
                // skipped here, leaving the outer reader just past this array. Example: a heal
                // array with 12 values stops after position 10, and this loop reads position 11
                // and then EndArray.
                while (reader.Read())
                {
                    if (reader.TokenType == JsonToken.EndArray)
                    {
                        break;
                    }
                }
            }
            // Null only for an empty array; every other array gives some event, if only a
            // BaseEvent.
            return e;
        }

        /// <summary>
        /// Entered with the reader on the type code. Reads positions 1 to 3 and returns with the
        /// reader on the last token it consumed: the position 3 value, or EndArray if the array
        /// ended sooner. The later stages rely on that position.
        /// </summary>
        private void ReadBaseProperties(BaseEvent e, JsonReader reader)
        {
            // Prop amount is determined by the last reader read
            // Subclasses of BaseEvent should end their parsing on the same element start count as this
            if (reader.TokenType == JsonToken.EndArray)
            {
                // Returning without a Read keeps the reader on this array's EndArray instead of
                // moving on into the enclosing JSON.
                return;
            }

            // Starts at 1 because ReadJson already consumed position 0, the type code.
            int index = 1;
            while (reader.Read())
            {
                // break if reading to the end of array
                if (reader.TokenType == JsonToken.EndArray)
                {
                    break;
                }

                // all these are always ints right now
                int val = (int)(long)reader.Value;
                // Positions are assigned strictly by count, so a missing middle value cannot be
                // skipped; a short array simply leaves the later fields at their defaults.
                switch (index)
                {
                    case 1:
                        // position 1 is always timestamp
                        e.TimeOffsetMs = val;
                        break;
                    case 2:
                        e.SourceId = val;
                        // A negative id carries the controlled flag in its sign. Example: -7 gives
                        // SourceId 7 with IsSourceControlled true. Id 0 cannot carry the flag
                        // because -0 is 0.
                        if(e.SourceId < 0)
                        {
                            e.SourceId = -e.SourceId;
                            e.IsSourceControlled = true;
                        }
                        break;
                    case 3:
                        e.TargetId = val;
                        if(e.TargetId < 0)
                        {
                            e.TargetId = -e.TargetId;
                            e.IsTargetControlled = true;
                        }
                        break;
                }
                index++;

                // Stops right after position 3, so the reader rests on that value and
                // ReadSpellProperties reads position 4 next.
                if (index > 3)
                {
                    break;
                }
            }
        }
        /// <summary>
        /// Must run right after ReadBaseProperties: index 4 assumes positions 0 to 3 are consumed.
        /// It follows the same contract, ending on the position 5 value or on EndArray.
        /// </summary>
        private void ReadSpellProperties(SpellEvent e, JsonReader reader)
        {
            // Call after read base properties
            // Prop amount is determined by the last reader read
            // Subclasses of BaseEvent should end their parsing on the same element start count as this
            if (reader.TokenType == JsonToken.EndArray)
            {
                return;
            }

            int index = 4;
            while (reader.Read())
            {
                // break if reading to the end of array
                if (reader.TokenType == JsonToken.EndArray)
                {
                    break;
                }

                // all these are always ints right now
                int val = (int)(long)reader.Value;
                switch (index)
                {
                    case 4:
                        e.SpellId = val;
                        break;
                    case 5:
                        // The enum cast accepts any integer, including values with no named
                        // SpellTypes member.
                        e.Type = (SpellTypes)val;
                        break;
                }
                index++;

                // Leaves the reader on position 5 so the type-specific loops can start counting at
                // 6.
                if (index > 5)
                {
                    break;
                }
            }
        }
        /// <summary>
        /// Used for code 0 and unknown codes. Anything after position 3 is left for ReadJson to
        /// skip.
        /// </summary>
        private BaseEvent CreateBaseEvent(JsonReader reader)
        {
            BaseEvent r = new BaseEvent();
            ReadBaseProperties(r, reader);
            return r;
        }

        /// <summary>
        /// Example: [1, 500, -7, 9, 133, 2, 1200, 1] gives TimeOffsetMs 500, SourceId 7
        /// (controlled), TargetId 9, SpellId 133, Type 2, Amount 1200 and Critical true. Absorbed,
        /// Blocked, Overkill and IsReflect stay 0 and false.
        /// </summary>
        private SpellDamageEvent CreateSpellDamageEvent(JsonReader reader)
        {
            SpellDamageEvent r = new SpellDamageEvent();
            ReadBaseProperties(r, reader);
            ReadSpellProperties(r, reader);
            // If the array ended inside an earlier stage, the reader already sits on EndArray, and
            // another Read would step past this array.
            if (reader.TokenType == JsonToken.EndArray)
            {
                return r;
            }

            int index = 6;
            while (reader.Read())
            {
                // break if reading to the end of array
                if (reader.TokenType == JsonToken.EndArray)
                {
                    break;
                }

                // all these are always ints right now
                int val = (int)(long)reader.Value;
                switch (index)
                {
                    case 6:
                        r.Amount = val;
                        break;
                    case 7:
                        // Flags travel as 1 or 0; any value other than 1 reads as false.
                        r.Critical = val == 1;
                        break;
                    case 8:
                        r.Absorbed = val;
                        break;
                    case 9:
                        r.Blocked = val;
                        break;
                    case 10:
                        r.Overkill = val;
                        break;
                    case 11:
                        r.IsReflect = val == 1;
                        break;
                }
                index++;
                // Position 11 is the last damage field, so later values are left for ReadJson to
                // skip.
                if (index > 11)
                {
                    break;
                }
            }
            return r;
        }
        /// <summary>
        /// No ReadSpellProperties call here, because SwingLandedEvent is not a SpellEvent. Its own
        /// SpellId therefore takes position 4. If the array ends before position 4, SpellId keeps
        /// its initializer value.
        /// </summary>
        private SwingLandedEvent CreateSwingLandedEvent(JsonReader reader)
        {
            SwingLandedEvent r = new SwingLandedEvent();
            ReadBaseProperties(r, reader);
            if (reader.TokenType == JsonToken.EndArray)
            {
                return r;
            }

            int index = 4;
            while (reader.Read())
            {
                // break if reading to the end of array
                if (reader.TokenType == JsonToken.EndArray)
                {
                    break;
                }

                // all these are always ints right now
                int val = (int)(long)reader.Value;
                switch (index)
                {
                    case 4:
                        r.SpellId = val;
                        break;
                    case 5:
                        r.Amount = val;
                        break;
                    case 6:
                        r.Critical = val == 1;
                        break;
                    case 7:
                        r.Absorbed = val;
                        break;
                    case 8:
                        r.Blocked = val;
                        break;
                    case 9:
                        r.Overkill = val;
                        break;
                }
                index++;
                if (index > 9)
                {
                    break;
                }
            }
            return r;
        }
        /// <summary>
        /// Positions 6 to 10 are Amount, Overheal, Critical, Multistrike and Absorbed, the same
        /// order WriteJson appends them in.
        /// </summary>
        private SpellHealEvent CreateSpellHealEvent(JsonReader reader)
        {
            SpellHealEvent r = new SpellHealEvent();
            ReadBaseProperties(r, reader);
            ReadSpellProperties(r, reader);
            if (reader.TokenType == JsonToken.EndArray)
            {
                return r;
            }

            int index = 6;
            while (reader.Read())
            {
                // break if reading to the end of array
                if (reader.TokenType == JsonToken.EndArray)
                {
                    break;
                }

                // all these are always ints right now
                int val = (int)(long)reader.Value;
                switch (index)
                {
                    case 6:
                        r.Amount = val;
                        break;
                    case 7:
                        r.Overheal = val;
                        break;
                    case 8:
                        r.Critical = val == 1;
                        break;
                    case 9:
                        r.Multistrike = val == 1;
                        break;
                    case 10:
                        r.Absorbed = val;
                        break;
                }
                index++;
                if (index > 10)
                {
                    break;
                }
            }
            return r;
        }

        /// <summary>
        /// Positions 6 to 8 are MissType, Multistrike and Amount. MissType takes any integer
        /// through the enum cast.
        /// </summary>
        private SpellMissEvent CreateSpellMissEvent(JsonReader reader)
        {
            SpellMissEvent r = new SpellMissEvent();
            ReadBaseProperties(r, reader);
            ReadSpellProperties(r, reader);
            if (reader.TokenType == JsonToken.EndArray)
            {
                return r;
            }

            int index = 6;
            while (reader.Read())
            {
                // break if reading to the end of array
                if (reader.TokenType == JsonToken.EndArray)
                {
                    break;
                }

                // all these are always ints right now
                int val = (int)(long)reader.Value;
                switch (index)
                {
                    case 6:
                        r.MissType = (SpellMissEnum)val;
                        break;
                    case 7:
                        r.Multistrike = val == 1;
                        break;
                    case 8:
                        r.Amount = val;
                        break;
                }
                index++;
                if (index > 8)
                {
                    break;
                }
            }
            return r;
        }
        /// <summary>
        /// Positions 6 to 9 are AuraEventType, Stacks, IsDebuff and Amount.
        /// </summary>
        private SpellAuraEvent CreateSpellAuraEvent(JsonReader reader)
        {
            SpellAuraEvent r = new SpellAuraEvent();
            ReadBaseProperties(r, reader);
            ReadSpellProperties(r, reader);
            if (reader.TokenType == JsonToken.EndArray)
            {
                return r;
            }

            int index = 6;
            while (reader.Read())
            {
                // break if reading to the end of array
                if (reader.TokenType == JsonToken.EndArray)
                {
                    break;
                }

                // all these are always ints right now
                int val = (int)(long)reader.Value;
                switch (index)
                {
                    case 6:
                        r.AuraEventType = (SpellAuraEventType)val;
                        break;
                    case 7:
                        r.Stacks = val;
                        break;
                    case 8:
                        r.IsDebuff = val == 1;
                        break;
                    case 9:
                        r.Amount = val;
                        break;
                }
                index++;
                if (index > 9)
                {
                    break;
                }
            }
            return r;
        }
        /// <summary>
        /// Summon events carry only base and spell positions; anything after position 5 is skipped
        /// by ReadJson.
        /// </summary>
        private SpellSummonEvent CreateSpellSummonEvent(JsonReader reader)
        {
            SpellSummonEvent r = new SpellSummonEvent();
            ReadBaseProperties(r, reader);
            ReadSpellProperties(r, reader);
            return r;
        }
        /// <summary>
        /// Like summon, only positions 1 to 5 are read.
        /// </summary>
        private SpellResurrectEvent CreateSpellResurrectEvent(JsonReader reader)
        {
            SpellResurrectEvent r = new SpellResurrectEvent();
            ReadBaseProperties(r, reader);
            ReadSpellProperties(r, reader);
            return r;
        }
        /// <summary>
        /// Only positions 1 to 5 are read.
        /// </summary>
        private SpellCastStartEvent CreateSpellCastStartEvent(JsonReader reader)
        {
            SpellCastStartEvent r = new SpellCastStartEvent();
            ReadBaseProperties(r, reader);
            ReadSpellProperties(r, reader);
            return r;
        }
        /// <summary>
        /// Only positions 1 to 5 are read.
        /// </summary>
        private SpellCastSuccessEvent CreateSpellCastSuccessEvent(JsonReader reader)
        {
            SpellCastSuccessEvent r = new SpellCastSuccessEvent();
            ReadBaseProperties(r, reader);
            ReadSpellProperties(r, reader);
            return r;
        }
        /// <summary>
        /// Only positions 1 to 5 are read.
        /// </summary>
        private SpellInstakillEvent CreateSpellInstakillEvent(JsonReader reader)
        {
            SpellInstakillEvent r = new SpellInstakillEvent();
            ReadBaseProperties(r, reader);
            ReadSpellProperties(r, reader);
            return r;
        }
        /// <summary>
        /// Adds a single position, 6, holding InterruptedSpellId.
        /// </summary>
        private SpellInterruptEvent CreateSpellInterruptEvent(JsonReader reader)
        {
            SpellInterruptEvent r = new SpellInterruptEvent();
            ReadBaseProperties(r, reader);
            ReadSpellProperties(r, reader);
            if (reader.TokenType == JsonToken.EndArray)
            {
                return r;
            }

            int index = 6;
            while (reader.Read())
            {
                // break if reading to the end of array
                if (reader.TokenType == JsonToken.EndArray)
                {
                    break;
                }

                // all these are always ints right now
                int val = (int)(long)reader.Value;
                switch (index)
                {
                    case 6:
                        r.InterruptedSpellId = val;
                        break;
                }
                index++;
                if (index > 6)
                {
                    break;
                }
            }
            return r;
        }
        /// <summary>
        /// Position 6 is DispelledSpellId and position 7 is IsDebuff as 1 or 0.
        /// </summary>
        private SpellDispelEvent CreateSpellDispelEvent(JsonReader reader)
        {
            SpellDispelEvent r = new SpellDispelEvent();
            ReadBaseProperties(r, reader);
            ReadSpellProperties(r, reader);
            if (reader.TokenType == JsonToken.EndArray)
            {
                return r;
            }

            int index = 6;
            while (reader.Read())
            {
                // break if reading to the end of array
                if (reader.TokenType == JsonToken.EndArray)
                {
                    break;
                }

                // all these are always ints right now
                int val = (int)(long)reader.Value;
                switch (index)
                {
                    case 6:
                        r.DispelledSpellId = val;
                        break;
                    case 7:
                        r.IsDebuff = val == 1;
                        break;
                }
                index++;
                if (index > 7)
                {
                    break;
                }
            }
            return r;
        }
        /// <summary>
        /// Position 6 is Amount and position 7 is PowerType.
        /// </summary>
        private SpellEnergizeEvent CreateSpellEnergizeEvent(JsonReader reader)
        {
            SpellEnergizeEvent r = new SpellEnergizeEvent();
            ReadBaseProperties(r, reader);
            ReadSpellProperties(r, reader);
            if (reader.TokenType == JsonToken.EndArray)
            {
                return r;
            }

            int index = 6;
            while (reader.Read())
            {
                // break if reading to the end of array
                if (reader.TokenType == JsonToken.EndArray)
                {
                    break;
                }

                // all these are always ints right now
                int val = (int)(long)reader.Value;
                switch (index)
                {
                    case 6:
                        r.Amount = val;
                        break;
                    case 7:
                        r.PowerType = (PowerTypes)val;
                        break;
                }
                index++;
                if (index > 7)
                {
                    break;
                }
            }
            return r;
        }

        /// <summary>
        /// Reads base positions only, so a death array has no spell id. Values after position 3 are
        /// skipped.
        /// </summary>
        private UnitDiedEvent CreateUnitDiedEvent(JsonReader reader)
        {
            UnitDiedEvent r = new UnitDiedEvent();
            ReadBaseProperties(r, reader);
            return r;
        }
        /// <summary>
        /// Code 10: a bare SpellEvent with positions 1 to 5 and nothing more.
        /// </summary>
        private SpellEvent CreateSpellEvent(JsonReader reader)
        {
            SpellEvent r = new SpellEvent();
            ReadBaseProperties(r, reader);
            ReadSpellProperties(r, reader);
            return r;
        }



        // Serialize normalized events into json
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // The value must be a BaseEvent or subclass; any other object throws
            // InvalidCastException on this cast.
            BaseEvent s = (BaseEvent)value;

            // The id signs are restored here: a controlled unit is written negative, the reverse
            // of ReadBaseProperties.
            writer.WriteStartArray();

            // Create a list of the attributes of the object, we won't know how long it is until we check the event type.
            List<int> props = new List<int> { TypeToValue(s), s.TimeOffsetMs, s.IsSourceControlled ? -s.SourceId : s.SourceId, s.IsTargetControlled ? -s.TargetId : s.TargetId };

            // SpellEvent's constructor sets IsSpell, and every spell subclass runs that
            // constructor, so these two values fill positions 4 and 5 for all of them.
            if (s.IsSpell)
            {
                SpellEvent se = s as SpellEvent;
                props.Add(se.SpellId);
                props.Add((int)se.Type);
            }

            // The branches are exclusive. Each one appends in exactly the order its Create method
            // reads, so a reorder on one side shifts every later field on the other.
            if (s.IsDamage)
            {
                SpellDamageEvent ss = s as SpellDamageEvent;
                props.Add(ss.Amount);
                props.Add(ss.Critical ? 1 : 0);
                props.Add(ss.Absorbed);
                props.Add(ss.Blocked);
                props.Add(ss.Overkill);
                props.Add(ss.IsReflect ? 1 : 0);
            }
            else if (s.IsSwingLanded)
            {
                // Swing events skipped the IsSpell block, so SpellId goes at position 4 from here.
                SwingLandedEvent ss = s as SwingLandedEvent;
                props.Add(ss.SpellId);
                props.Add(ss.Amount);
                props.Add(ss.Critical ? 1 : 0);
                props.Add(ss.Absorbed);
                props.Add(ss.Blocked);
                props.Add(ss.Overkill);
            }
            else if (s.IsHeal)
            {
                SpellHealEvent ss = s as SpellHealEvent;
                props.Add(ss.Amount);
                props.Add(ss.Overheal);
                props.Add(ss.Critical ? 1 : 0);
                props.Add(ss.Multistrike ? 1 : 0);
                props.Add(ss.Absorbed);
            }
            else if (s.IsMiss)
            {
                SpellMissEvent ss = s as SpellMissEvent;
                props.Add((int)ss.MissType);
                props.Add(ss.Multistrike ? 1 : 0);
                props.Add(ss.Amount);
            }
            else if (s.IsAura)
            {
                SpellAuraEvent ss = s as SpellAuraEvent;
                props.Add((int)ss.AuraEventType);
                props.Add(ss.Stacks);
                props.Add(ss.IsDebuff ? 1 : 0);
                props.Add(ss.Amount);
            }
            else if (s.IsDispel)
            {
                SpellDispelEvent ss = s as SpellDispelEvent;
                props.Add(ss.DispelledSpellId);
                props.Add(ss.IsDebuff ? 1 : 0);
            }
            else if (s.IsInterrupt)
            {
                SpellInterruptEvent ss = s as SpellInterruptEvent;
                props.Add(ss.InterruptedSpellId);
            }
            else if (s.IsEnergize)
            {
                SpellEnergizeEvent ss = s as SpellEnergizeEvent;
                props.Add(ss.Amount);
                props.Add((int)ss.PowerType);
            }

            // Remove all the props at the end of the list, that are 0
            // props cant be 0 if they are at the end (append only) if they are present
            while (props.Count > 1 && props.Last() == 0)
            {
                // This is lossless because the readers stop at EndArray and leave unread fields at
                // their defaults. Count > 1 keeps the type code. Example: a damage event [1, 500,
                // -7, 9, 133, 2, 1200, 0, 0, 0, 0, 0] is written as [1, 500, -7, 9, 133, 2, 1200].
                props.RemoveAt(props.Count - 1);
            }

            foreach (int i in props)
            {
                writer.WriteValue(i);
            }

            writer.WriteEndArray();
        }

        /// <summary>
        /// Returns the position 0 code, mirroring the ReadJson switch. The specific flags are
        /// tested before IsSpell because every spell subclass also has IsSpell set. Checking
        /// IsSpell first would write code 10 and lose the subclass on reading.
        /// </summary>
        private int TypeToValue(BaseEvent e)
        {
            if (e.IsDamage)
            {
                return 1;
            }
            else if (e.IsMiss)
            {
                return 2;
            }
            else if (e.IsHeal)
            {
                return 3;
            }
            else if (e.IsSummon)
            {
                return 4;
            }
            else if (e.IsAura)
            {
                return 5;
            }
            else if (e.IsDeath)
            {
                return 6;
            }
            else if (e.IsRez)
            {
                return 7;
            }
            else if (e.IsCastStart)
            {
                return 8;
            }
            else if (e.IsCastSuccess)
            {
                return 9;
            }
            else if (e.IsInstakill)
            {
                return 11;
            }
            else if (e.IsInterrupt)
            {
                return 12;
            }
            else if (e.IsDispel)
            {
                return 13;
            }
            else if (e.IsEnergize)
            {
                return 14;
            }
            else if (e.IsSwingLanded)
            {
                return 15;
            }
            else if (e.IsSpell)
            {
                return 10;
            }

            // With no flag set the code is 0, which ReadJson's default case turns back into a
            // plain BaseEvent.
            return 0;
        }
    }
}

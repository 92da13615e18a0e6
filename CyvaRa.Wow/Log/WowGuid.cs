/*
 * Parses and compares the dash-separated unit GUID strings of a combat log. The constructor reads
 * the prefix before the first dash to pick the type. It then scans from the end to build UniqueId
 * from the type name plus the last one or two segments, taking the NPC id from the second-to-last
 * segment when two are kept. Equality, hashing, ordering and ToString rest on UniqueId alone, so
 * GUIDs that parse to the same UniqueId count as the same unit.
 */
using System;

namespace CyvaRa.Wow.Log
{
    public class WowGuid : IEquatable<WowGuid>, IComparable<WowGuid>
    {
        const string PLAYER = "Player";
        const string CREATURE = "Creature";
        const string PET = "Pet";
        const string GAME_OBJECT = "GameObject";
        const string VEHICLE = "Vehicle";
        const string VIGNETTE = "Vignette";
        const string ITEM = "Item";
        const char SEPARATOR = '-';

        /// <summary>
        /// A raw value equal to this constant parses as the Nil type with UniqueId "Nil".
        /// </summary>
        public const string NIL = "0000000000000000";

        public string UniqueId;
        public WowGuidTypes Type;
        public int NpcId;

        /// <summary>
        /// NPC GUIDs yield the NPC id, or its entry in WowConstants.Npcs.IdMap when one exists;
        /// other types return UniqueId.
        /// </summary>
        public string UnitId()
        {
            if (Type == WowGuidTypes.Npc)
            {
                int resolvedId;
                if (WowConstants.Npcs.IdMap.TryGetValue(NpcId, out resolvedId))
                {
                    return resolvedId.ToString();
                }

                return NpcId.ToString();
            }

            return UniqueId;
        }

        public WowGuid()
        {

        }
        
        public WowGuid(string raw)
        {
            if (raw == NIL)
            {
                Type = WowGuidTypes.Nil;
                UniqueId = "Nil";
                return;
            }

            var n = raw.Length;
            string idString;
            string type = null;
            // Number of trailing segments kept in UniqueId: one for players, two for pets and
            // NPCs.
            var skips = 2;
            int i;
            for (i = 0; i < n; i++)
            {
                if (raw[i] == SEPARATOR)
                {
                    // The first dash ends the type prefix; "Player" and "Pet" are recognised and
                    // any other prefix is treated as an NPC.
                    switch (raw.Substring(0, i))
                    {
                        case PLAYER:
                            Type = WowGuidTypes.Player;
                            type = PLAYER;
                            skips = 1;
                            break;
                        case PET:
                            Type = WowGuidTypes.Pet;
                            type = PET;
                            break;
                        default:
                            Type = WowGuidTypes.Npc;
                            type = "Npc";
                            break;
                    }
                    break;
                }
            }
            // When Type still has its default value, as for a raw string without any dash, parsing
            // stops and UniqueId stays null.
            if (Type == default(WowGuidTypes))
            {
                return;
            }

            // Go through the string in the reversed order to find the first occurence of '-'.
            var end = 0;
            // For "Creature-0-1-2-3-12345-0000ABCDEF" skips is 2: the last dash sets end to the
            // last index of "12345", the dash before it builds UniqueId "Npc-12345-0000ABCDEF",
            // and the substring from i + 1 of length end - i gives NpcId 12345. For
            // "Player-1234-0ABCDEF0" skips is 1, UniqueId becomes "Player-0ABCDEF0" and NpcId
            // stays 0.
            for (i = n - 1; i >= 0; i--)
            {
                if (raw[i] == SEPARATOR)
                {
                    skips--;
                    if (skips == 0)
                    {
                        UniqueId = type + raw.Substring(i);
                        if (end == 0)
                        {
                            break;
                        }
                        // There is an ending -XXXXXX empty space on the orter that we need to ignore.
                        idString = raw.Substring(i + 1, end - i);
                        NpcId = WowUtility.ParseInteger(idString);
                        break;
                    }
                    else
                    {
                        end = i - 1;
                    }
                }
            }
        }

        /// <summary>
        /// Fields are strings, an enum and an int, so the shallow copy shares nothing mutable.
        /// </summary>
        public WowGuid Clone()
        {
            return (WowGuid)MemberwiseClone();
        }

        /// <summary>
        /// Null on both sides counts as equal and null on one side as unequal; otherwise UniqueId
        /// decides.
        /// </summary>
        public static bool operator ==(WowGuid a, WowGuid b)
        {
            if (ReferenceEquals(a, b))
            {
                return true;
            }
            // If one is null, but not both, return false.
            if (ReferenceEquals(a, null) || ReferenceEquals(b, null))
            {
                return false;
            }
            return a.UniqueId == b.UniqueId;
        }

        public static bool operator !=(WowGuid a, WowGuid b)
        {
            return !(a == b);
        }

        /// <summary>
        /// The null check goes through the overloaded ==, so a null argument returns false.
        /// </summary>
        public bool Equals(WowGuid other)
        {
            if (other == null)
            {
                return false;
            }
            return UniqueId.Equals(other.UniqueId);
        }

        public override bool Equals(object obj)
        {
            var a = obj as WowGuid;
            if (a == null)
            {
                return false;
            }
            return UniqueId.Equals(a.UniqueId);
        }
        
        public override int GetHashCode()
        {
            return UniqueId.GetHashCode();
        }

        /// <summary>
        /// A null argument sorts before this GUID; otherwise the order is string.CompareTo on
        /// UniqueId, which is culture-sensitive.
        /// </summary>
        public int CompareTo(WowGuid other)
        {
            if (other == null)
            {
                return 1;
            }
            return UniqueId.CompareTo(other.UniqueId);
        }

        public override string ToString()
        {
            return UniqueId;
        }
    }
}

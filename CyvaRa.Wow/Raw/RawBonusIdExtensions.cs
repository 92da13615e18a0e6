/*
 * Extension methods answer yes/no questions about a list of bonus entries: whether any entry has
 * the level, stat or socket bonus type, or whether any stat entry maps to a minor stat. Each
 * method treats a null list as having no such bonus and returns false.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyvaRa.Wow.Raw
{
    public static class RawBonusIdExtensions
    {
        public static bool IsLevel (this List<RawBonusId> bonusList)
        {
            if (bonusList != null)
            {
                return (bonusList.Any(x => x.Type == BonusIdTypes.Level));
            }

            return false;
        }

        public static bool IsStat(this List<RawBonusId> bonusList)
        {
            if (bonusList != null)
            {
                return (bonusList.Any(x => x.Type == BonusIdTypes.Stat));
            }

            return false;
        }

        public static bool IsMinorStat(this List<RawBonusId> bonusList)
        {
            if (bonusList != null)
            {
                foreach(var b in bonusList)
                {
                    if (b.Type == BonusIdTypes.Stat)
                    {
                        // A stat entry's Value1 holds a raw stat code, which is cast to
                        // RawStatTypes and converted with ToReal; codes that convert to
                        // WowStats.None are skipped rather than tested with IsMinor.
                        var stat = ((RawStatTypes)b.Value1).ToReal();
                        if (stat != WowStats.None)
                        {
                            if (stat.IsMinor())
                            {
                                return true;
                            }
                        }
                    }
                }
            }

            return false;
        }

        public static bool IsSocket(this List<RawBonusId> bonusList)
        {
            if (bonusList != null)
            {
                return (bonusList.Any(x => x.Type == BonusIdTypes.Socket));
            }

            return false;
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;

namespace CyvaRa.Wow
{
    /// <summary>
    /// Every setter that feeds the unique id recomputes it straight away, so UniqueId always
    /// matches the current fields.
    /// </summary>
    public abstract class ItemBase
    {
        private int _id;
        /// <summary>
        /// The game's base item id.
        /// </summary>
        public int Id
        {
            get { return _id; }
            set
            {
                _id = value;
                _uniqueId = CreateUniqueId(_id, _bonusIds, _upgrade, _level, _fakeIlvl);
            }
        }

        private int[] _bonusIds;
        /// <summary>
        /// Identifiers of bonus sources from the game data, kept sorted ascending so the same set
        /// always gives the same unique id.
        /// </summary>
        public int[] BonusIds
        {
            get { return _bonusIds; }
            set
            {
                if (value == null)
                {
                    _bonusIds = null;
                }
                else
                {
                    // Copied before sorting so the caller's array is never reordered.
                    _bonusIds = value.ToArray();
                    Array.Sort(_bonusIds);
                }
                _uniqueId = CreateUniqueId(_id, _bonusIds, _upgrade, _level, _fakeIlvl);
            }
        }

        /// <summary>
        /// Returns a new sorted array holding bonusIds plus newBonusId.
        /// </summary>
        public static int[] AddBonusId(int[] bonusIds, int newBonusId)
        {
            var bList = new List<int>();
            if (bonusIds != null)
                bList.AddRange(bonusIds);
            bList.Add(newBonusId);
            bList.Sort();
            return bList.ToArray();
        }

        /// <summary>
        /// Game upgrade id for the chosen upgrade step; not part of the unique id.
        /// </summary>
        public int? UpgradeId { get; set; }

        private int? _upgrade;
        /// <summary>
        /// Upgrade step, an index into the item's upgrade ids.
        /// </summary>
        public int? Upgrade
        {
            get { return _upgrade; }
            set
            {
                _upgrade = value;
                _uniqueId = CreateUniqueId(_id, _bonusIds, _upgrade, _level, _fakeIlvl);
            }
        }

        private int? _level;
        /// <summary>
        /// Level the item was obtained at, for items that scale with the player's level.
        /// </summary>
        public int? Level
        {
            get { return _level; }
            set
            {
                _level = value;
                _uniqueId = CreateUniqueId(_id, _bonusIds, _upgrade, _level, _fakeIlvl);
            }
        }

        private int? _fakeIlvl;
        /// <summary>
        /// An item level override; the item is rescaled to it after all bonus ids.
        /// </summary>
        public int? FakeIlvl
        {
            get { return _fakeIlvl; }
            set
            {
                _fakeIlvl = value;
                _uniqueId = CreateUniqueId(_id, _bonusIds, _upgrade, _level, _fakeIlvl);
            }
        }

        private string _uniqueId;
        /// <summary>
        /// Encodes the base id, the bonus ids, the upgrade, the level and the item level override,
        /// for example "100b5b7u2".
        /// </summary>
        public string UniqueId
        {
            get { return _uniqueId; }
        }

        /// <summary>
        /// The base id and only the bonus ids that are major variants, for example "100b5".
        /// </summary>
        public string PartialId
        {
            get
            {
                var tokens = new List<int>() { Id };
                tokens.AddRange(BonusIds.If().Where(x => CyvaRa.Wow.BonusIds.IsMajorVariant(x)));
                return String.Join("b", tokens);
            }
        }

        public static string CreateUniqueId(int id)
        {
            return id.ToString();
        }

        /// <summary>
        /// Letters mark each part: b before every bonus id, u the upgrade, v the level and t the
        /// item level override. Null parts are left out.
        /// </summary>
        public static string CreateUniqueId(int id, int[] bonusIds, int? upgrade, int? level, int? fakeIlvl)
        {
            var tokens = new List<object>() { id };

            if (bonusIds != null)
            {
                foreach (var b in bonusIds)
                {
                    tokens.Add("b");
                    tokens.Add(b);
                }
            }

            if (upgrade != null)
            {
                tokens.Add("u");
                tokens.Add(upgrade);
            }

            if (level != null)
            {
                tokens.Add("v");
                tokens.Add(level);
            }

            if (fakeIlvl != null)
            {
                tokens.Add("t");
                tokens.Add(fakeIlvl);
            }

            return String.Join("", tokens);
        }

        /// <summary>
        /// Reverses CreateUniqueId. Null or empty input gives id 0 and all other parts null. Text
        /// after a "_" is ignored, and "." is read as "b" for older ids.
        /// </summary>
        public static (int Id, int[] BonusIds, int? Upgrade, int? Level, int? FakeIlvl) SplitUniqueId(string uniqueId)
        {
            int idRet = 0;
            int[] bonusIdsRet = null;
            int? upgradeRet = null;
            int? levelRet = null;
            int? fakeIlvlRet = null;

            if (!String.IsNullOrEmpty(uniqueId))
            {
                uniqueId = uniqueId.Trim();

                var dict = new Dictionary<string, List<int>>();
                var digitChars = new List<char>();
                string key = "i";

                for (int i = 0; i < uniqueId.Length; i++)
                {
                    var c = uniqueId[i];

                    if (c == '_')
                    {
                        if (digitChars.Count > 0)
                            dict.GetOrAdd(key).Add(Int32.Parse(new string(digitChars.ToArray())));
                        digitChars.Clear();
                        break;
                    }

                    var isDigit = c == '-' || (c >= '0' && c <= '9');
                    if (isDigit)
                        digitChars.Add(c);

                    // A letter ends the number before it; the last character ends the last one.
                    if (!isDigit || i == uniqueId.Length - 1)
                    {
                        dict.GetOrAdd(key).Add(Int32.Parse(new string(digitChars.ToArray())));
                        digitChars.Clear();

                        key = c.ToString();
                        if (key == ".")
                            key = "b";
                    }
                }

                if (dict.ContainsKey("i"))
                    idRet = dict["i"][0];
                if (dict.ContainsKey("b"))
                    bonusIdsRet = dict["b"].OrderBy(x => x).ToArray();
                if (dict.ContainsKey("u"))
                    upgradeRet = dict["u"][0];
                if (dict.ContainsKey("v"))
                    levelRet = dict["v"][0];
                if (dict.ContainsKey("t"))
                    fakeIlvlRet = dict["t"][0];
            }

            return (idRet, bonusIdsRet, upgradeRet, levelRet, fakeIlvlRet);
        }
    }
}

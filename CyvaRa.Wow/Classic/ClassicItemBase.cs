using System;
using System.Collections.Generic;
using System.Linq;

namespace CyvaRa.Wow.Classic
{
    /// <summary>
    /// Every setter that feeds the unique id recomputes it straight away, so UniqueId always
    /// matches the current fields.
    /// </summary>
    public abstract class ClassicItemBase
    {
        #region Properties

        private int _id;
        /// <summary>
        /// A base id. For items with suffixId and random stats (i.e. items on armors), each suffix id has
        /// a unique item id.
        /// </summary>
        public int Id
        {
            get { return _id; }
            set
            {
                _id = value;
                _uniqueId = CreateUniqueId(_id, _bonusIds, _suffix, _upgrade, _level, _fakeIlvl);
            }
        }

        /// <summary>
        /// Kept sorted so that the same set of bonus ids always produces the same unique id.
        /// </summary>
        private int[] _bonusIds;
        /// <summary>
        /// Identifiers of bonus sources from the game XML file.
        /// This list should be kept sorted ascending even if not managed by this class.
        /// Managed externally for speed.
        /// </summary>
        public int[] BonusIds
        {
            get { return _bonusIds; }
            set
            {
                // Initial construction of bonus IDs must
                // be sorted, as must any reassignment.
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


                _uniqueId = CreateUniqueId(_id, _bonusIds, _suffix, _upgrade, _level, _fakeIlvl);
            }
        }
        /// <summary>
        /// BonusIds must be sorted ascending or otherwise managed.
        /// </summary>
        /// <param name="bonusIds"></param>
        /// <param name="newBonusId"></param>
        /// <returns></returns>
        public static int[] AddBonusId(int[] bonusIds, int newBonusId)
        {
            var bList = new List<int>();

            if (bonusIds != null)
                bList.AddRange(bonusIds);

            bList.Add(newBonusId);
            // Not the fastest but critical to use sorted arrays for this project
            bList.Sort();
            return bList.ToArray();
        }

        private int? _suffix;
        /// <summary>
        /// A suffix id associated with random stat suffix. Determines the stat values
        /// in the RandPropPoints table.
        /// </summary>
        public int? Suffix
        {
            get { return _suffix; }
            set
            {
                _suffix = value;
                _uniqueId = CreateUniqueId(_id, _bonusIds, _suffix, _upgrade, _level, _fakeIlvl);
            }
        }

        /// <summary>
        /// Upgrade and UpgradeId are separate; only Upgrade goes into the unique id.
        /// </summary>
        private int? _upgrade;
        /// <summary>
        /// UpgradeId denoting TBC-style upgrades
        /// </summary>
        public int? UpgradeId { get; set; }
        /// <summary>
        /// UpgradeId denoting TBC-style upgrades
        /// </summary>
        public int? Upgrade
        {
            get { return _upgrade; }
            set
            {
                _upgrade = value;
                _uniqueId = CreateUniqueId(_id, _bonusIds, _suffix, _upgrade, _level, _fakeIlvl);
            }
        }

        private int? _level;
        /// <summary>
        /// Raid-style upgrade ex. Vanilla Naxx or Icecrown Citadel
        /// </summary>
        public int? Level
        {
            get { return _level; }
            set
            {
                _level = value;
                _uniqueId = CreateUniqueId(_id, _bonusIds, _suffix, _upgrade, _level, _fakeIlvl);
            }
        }

        private int? _fakeIlvl;
        /// <summary>
        /// For display purposes only, used for raid bonus items in classic
        /// </summary>
        public int? FakeIlvl
        {
            get { return _fakeIlvl; }
            set
            {
                _fakeIlvl = value;
                _uniqueId = CreateUniqueId(_id, _bonusIds, _suffix, _upgrade, _level, _fakeIlvl);
            }
        }

        /// <summary>
        /// A unique item ID that can be processed by ItemModifierCalculator.
        /// This is a string that encodes the following information:
        /// 
        /// 1. The native ID of the base item
        /// 2. All stat bonuses in the BonusIds collection
        /// 3. All stat bonuses from the Suffix
        /// 4. All stat bonuses from the Upgrade
        /// 5. All weapon damage bonuses from the Upgrade
        /// </summary>
        private string _uniqueId;
        public string UniqueId
        {
            get { return _uniqueId; }
        }

        /// <summary>
        /// A reduced item ID that represents only the base Id, the bonus Ids 
        /// used to retrieve item stats. Skips variance in other factors.
        /// </summary>
        public string PartialId
        {
            get
            {
                return CreatePartialId(Id, BonusIds);
            }
        }

        /// <summary>
        /// Example: id 100 with bonus 5 and upgrade 2 gives "100b5u2" as its unique id and "100b5"
        /// here.
        /// </summary>
        public string IdNoUpgrade
        {
            get { return CreateUniqueId(_id, _bonusIds, _suffix, default(int?), _level, _fakeIlvl); }
        }

        /// <summary>
        /// Only bonus ids judged major variants are kept. Example: id 100 with major bonuses 5 and
        /// 7 gives "100b5b7". The original bonus order is kept.
        /// </summary>
        public static string CreatePartialId(int id, int[] bonusIds)
        {
            var tokens = new List<int>() { id };
            tokens.AddRange(bonusIds.If().Where(x => CyvaRa.Wow.BonusIds.IsMajorVariant(x)));

            return String.Join("b", tokens);
        }
        /// <summary>
        /// Sorts the passed array in place, which reorders the caller's array.
        /// </summary>
        public static string CreateBonusKey(int[] bonusIds)
        {
            if (bonusIds == null)
                return "";

            Array.Sort(bonusIds);

            return String.Join("", bonusIds.Select(x => "b" + x));
        }

        /// <summary>
        /// Uses "." separators, a form the parser maps to "b"; order is not sorted.
        /// </summary>
        public static string CreateRelicUniqueId(int id, int[] bonusIds)
        {
            var tokens = new List<object>() { id };

            if (bonusIds != null)
            {
                foreach (var b in bonusIds)
                {
                    tokens.Add(".");
                    tokens.Add(b);
                }
            }

            return String.Join("", tokens);
        }

        public static string CreateUniqueId(int id)
        {
            return id.ToString();
        }

        /// <summary>
        /// Creates a unique character string to identify items with unique properties such as bonus ids, random stat suffixes, upgrades
        /// </summary>
        /// <param name="id"></param>
        /// <param name="bonusIds"></param>
        /// <param name="suffix"></param>
        /// <param name="upgrade"></param>
        /// <param name="level"></param>
        /// <param name="fakeIlvl"></param>
        /// <returns></returns>
        public static string CreateUniqueId(int id, int[] bonusIds, int? suffix, int? upgrade, int? level, int? fakeIlvl)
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

            if (suffix != null)
            {
                tokens.Add("f");
                tokens.Add(suffix);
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
        /// Returns null instead of throwing when a number fails to parse.
        /// </summary>
        public static (int id, int[] bonusIds, int? suffix, int? upgrade, int? level, int? fakeIlvl)? TrySplitUniqueId(string uniqueId)
        {
            try
            {
                return SplitUniqueId(uniqueId);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Null or empty input gives id 0 and all other parts null. Each letter starts a new key
        /// whose digits follow; for repeated single-value keys only the first value is kept.
        /// </summary>
        public static (int id, int[] bonusIds, int? suffix, int? upgrade, int? level, int? fakeIlvl) SplitUniqueId(string uniqueId)
        {
            int idRet = 0;
            int[] bonusIdsRet = null;
            int? suffixRet = null;
            int? upgradeRet = null;
            int? levelRet = null;
            int? fakeIlvlRet = null;

            if (!String.IsNullOrEmpty(uniqueId))
            {
                uniqueId = uniqueId.Trim();

                var dict = new Dictionary<string, List<int>>();
                char c;
                var digitChars = new List<char>();
                string key = "i";

                int val;
                bool nextKey = false;

                for (int i = 0; i < uniqueId.Length; i++)
                {
                    c = uniqueId[i];

                    // Handles case where extra trailing string is appended with _,
                    // used for tracking items without unique ids
                    if (c == '_')
                    {
                        if (digitChars.Count > 0)
                        {
                            if (!dict.TryGetValue(key, out List<int> lastList))
                                lastList = dict[key] = new List<int>();

                            lastList.Add(Int32.Parse(new string(digitChars.ToArray())));
                        }
                        break;
                    }

                    // The minus sign counts as a digit so negative values parse.
                    if (!digits.Contains(c))
                        nextKey = true;
                    else
                        digitChars.Add(c);

                    // Flushes the digits on a letter or at the final character. Two letters in a
                    // row give an empty number and Int32.Parse throws.
                    if (nextKey || i == uniqueId.Length - 1)
                    {
                        val = Int32.Parse(new string(digitChars.ToArray()));

                        if (!dict.TryGetValue(key, out List<int> keyList))
                            keyList = dict[key] = new List<int>();

                        keyList.Add(val);

                        digitChars.Clear();
                        nextKey = false;

                        // The letter that ended this number becomes the key for the digits that
                        // follow.
                        key = c.ToString();
                        // Legacy support
                        if (key == ".")
                            key = "b";
                    }
                }

                // Always an item id, always present
                if (dict.ContainsKey("i"))
                    idRet = dict["i"][0];

                // Bonus ids are re-sorted so legacy or hand-made strings match the setter's sorted
                // order.
                if (dict.ContainsKey("b"))  // bonus ids
                    bonusIdsRet = dict["b"].OrderBy(x => x).ToArray();

                if (dict.ContainsKey("f"))  // suffix
                    suffixRet = dict["f"][0];

                if (dict.ContainsKey("u"))  // upgrade
                    upgradeRet = dict["u"][0];

                if (dict.ContainsKey("v"))  // level
                    levelRet = dict["v"][0];

                if (dict.ContainsKey("t"))  // fake ilvl
                    fakeIlvlRet = dict["t"][0];
            }

            return (idRet, bonusIdsRet, suffixRet, upgradeRet, levelRet, fakeIlvlRet);
        }

        private static readonly HashSet<char> digits = new HashSet<char>() { '-', '0', '1', '2', '3', '4', '5', '6', '7', '8', '9' };

        #endregion Properties
    }
}

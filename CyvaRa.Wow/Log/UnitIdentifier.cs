/*
 * Describes a unit seen in a combat log: its parsed GUID, numeric id and raw name text, plus the
 * master id and summoning spell for pets. ParseIdentifier splits a raw "Name-Realm(REGION)" style
 * identifier into player name, realm and region, falling back to a default region, and resolves
 * the realm through IRealmRepository. The full constructor runs that parse at once, while the
 * parameterless one leaves every field unset.
 */
using System;
using System.Text.RegularExpressions;

namespace CyvaRa.Wow.Log
{
    public class UnitIdentifier
    {
        /// <summary>
        /// The patterns are unanchored, so Match takes the first matching substring. Order of use
        /// matters: _playerNameReg would also match "Name-Realm(EU)" and keep "Realm(EU)" as the
        /// realm.
        /// </summary>
        private static readonly Regex _playerNameWithRegionReg = new Regex(@"([^\-]+)-([^\(]+)\((US|EU|KR|TW|CN)\)");
        private static readonly Regex _playerNameReg = new Regex(@"([^\-]+)-(.+)");
        private static readonly Regex _playerNameBeta = new Regex(@"([^\-]+)-(Level100PvE|Level100PvP|BetaLevelingRealm\d\d)");

        public int Id;
        /// <summary>
        /// Computed from the GUID type on every read, so it follows changes to Guid.
        /// </summary>
        public bool IsPlayer
        {
            get { return Guid.Type == WowGuidTypes.Player; }
        }
        public WowGuid Guid;
        public string Identifier;
        public WowRegions? Region;
        public string Realm;
        public string PlayerName;
        public SubSpecs? SubSpec;
        public int MasterId;
        public int SummonSpellId;

        public string Icon;
        public int School;
        public bool IsInactive;
        
        public override string ToString()
        {
            return Identifier + (MasterId != 0 ? " (Pet)" : "");
        }

        /// <summary>
        /// Joins region, realm and player name with colons, e.g. "EU:Realm:Name"; a null region or
        /// realm leaves that part empty.
        /// </summary>
        public string ToPlayerKey()
        {
            return Region + ":" + Realm + ":" + PlayerName;
        }

        public UnitIdentifier()
        {
        }

        public UnitIdentifier(WowGuid guid, int id, string identifier, WowRegions defaultRegion, IRealmRepository realmRepo)
        {
            Guid = guid;
            Id = id;
            Identifier = identifier;
            ParseIdentifier(defaultRegion, realmRepo);
        }

        public UnitIdentifier Clone()
        {
            // The GUID is cloned so changes to the copy's Guid fields do not reach this unit.
            var raw = (UnitIdentifier)MemberwiseClone();
            raw.Guid = Guid.Clone();
            return raw;
        }
        
        /// <summary>
        /// Tries three patterns in turn, otherwise keeping the whole identifier as the player name
        /// with no realm. For "Name-Realm(EU)" it sets PlayerName "Name", Realm "Realm" and Region
        /// EU, parsed case-insensitively.
        /// </summary>
        public void ParseIdentifier(WowRegions defaultRegion, IRealmRepository realmRepo)
        {
            var nameMatch = _playerNameWithRegionReg.Match(Identifier);
            if (nameMatch.Success)
            {
                var reg = nameMatch.Groups[3].Value;
                Region = (WowRegions)Enum.Parse(typeof(WowRegions), reg, true);
                Realm = nameMatch.Groups[2].Value;
                PlayerName = nameMatch.Groups[1].Value;
            }
            else
            {
                // For the listed realm names, the realm is replaced with one fixed name, and
                // Identifier is rewritten to the player name plus a fixed suffix.
                nameMatch = _playerNameBeta.Match(Identifier);
                if (nameMatch.Success)
                {
                    // BETA HACK
                    Region = defaultRegion;
                    Realm = "Kul Tiras";
                    PlayerName = nameMatch.Groups[1].Value;
                    Identifier = nameMatch.Groups[1].Value + "-KulTiras";
                }
                else
                {
                    // Splits at the first dash, so "Name-Some-Realm" gives realm "Some-Realm" and
                    // the default region.
                    nameMatch = _playerNameReg.Match(Identifier);
                    if (nameMatch.Success)
                    {
                        Region = defaultRegion;
                        Realm = nameMatch.Groups[2].Value;
                        PlayerName = nameMatch.Groups[1].Value;

                    }
                    else
                    {
                        Region = defaultRegion;
                        Realm = null;
                        PlayerName = Identifier;
                    }
                }
            }

            // Only a non-empty realm goes to the repository, so names without a realm never reach
            // it.
            if (!String.IsNullOrEmpty(Realm))
            {
                Realm = realmRepo.ResolveRealm(Realm);
            }
        }
    }
}

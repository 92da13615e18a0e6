/*
 * Holds int index constants in nine nested static classes, used as ClassicTal.Druid.Furor and so
 * on. In each nested class the values start at 0 and run without gaps or repeats, so every
 * constant is a valid zero-based index into an array sized to that group's count. Numbering
 * restarts in each group, so a number means nothing without its group: 0 is ImprovedWrath under
 * Druid but ImprovedHeroicStrike under Warrior. These are plain ints, not an enum, so the compiler
 * accepts a Druid value where a Warrior one is expected. Because they are const, their values are
 * built into every assembly that uses them, so a change only takes effect where those assemblies
 * are rebuilt.
 */
namespace CyvaRa.Wow.Classic
{
    // any update of data-rep constants must be done inline with these
    public static class ClassicTal
    {
        /// <summary>
        /// Druid group: 47 entries, 0 through 46, so an array of length 47 covers it. Ferocity (16)
        /// and ThickHide (20) share names with Hunter entries at 10 and 4, and Vengeance (10)
        /// shares a name with Paladin's 42. Only the enclosing class tells them apart. Adding an
        /// entry anywhere but the end means renumbering every later constant to keep the run
        /// gapless.
        /// </summary>
        public static class Druid
        {
            public const int ImprovedWrath = 0;
            public const int NaturesGrasp = 1;
            public const int ImprovedNaturesGrasp = 2;
            public const int ImprovedEntanglingRoots = 3;
            public const int ImprovedMoonfire = 4;
            public const int NaturalWeapons = 5;
            public const int NaturalShapeshifter = 6;
            public const int ImprovedThorns = 7;
            public const int OmenOfClarity = 8;
            public const int NaturesReach = 9;
            public const int Vengeance = 10;
            public const int ImprovedStarfire = 11;
            public const int NaturesGrace = 12;
            public const int Moonglow = 13;
            public const int Moonfury = 14;
            public const int MoonkinForm = 15;
            public const int Ferocity = 16;
            public const int FeralAggression = 17;
            public const int FeralInstinct = 18;
            public const int BrutalImpact = 19;
            public const int ThickHide = 20;
            public const int FelineSwiftness = 21;
            public const int FeralCharge = 22;
            public const int SharpenedClaws = 23;
            public const int ImprovedShred = 24;
            public const int PredatoryStrikes = 25;
            public const int BloodFrenzy = 26;
            public const int PrimalFury = 27;
            public const int SavageFury = 28;
            public const int FaerieFireFeral = 29;
            public const int HeartOfTheWild = 30;
            /// <summary>
            /// ClassicRaidBuffTypes.LeaderOfThePack has the same name but the value 7, not 31. The
            /// two follow separate numberings and cannot be swapped for each other.
            /// </summary>
            public const int LeaderOfThePack = 31;
            public const int ImprovedMarkOfTheWild = 32;
            public const int Furor = 33;
            public const int ImprovedHealingTouch = 34;
            public const int NaturesFocus = 35;
            public const int ImprovedEnrage = 36;
            public const int Reflection = 37;
            public const int InsectSwarm = 38;
            public const int Subtlety = 39;
            public const int TranquilSpirit = 40;
            public const int ImprovedRejuvenation = 41;
            /// <summary>
            /// Shaman.NaturesSwiftness has the same name but is 43, so a bare 42 is only this entry
            /// when read as Druid.
            /// </summary>
            public const int NaturesSwiftness = 42;
            public const int GiftOfNature = 43;
            public const int ImprovedTranquility = 44;
            public const int ImprovedRegrowth = 45;
            public const int Swiftmend = 46;
        }

        /// <summary>
        /// Hunter group: 46 entries, 0 through 45, ending at WyvernSting. Deflection (32) is one of
        /// four same-named constants with four different values: Paladin 33, Rogue 19 and Warrior
        /// 1.
        /// </summary>
        public static class Hunter
        {
            public const int ImprovedAspectOfTheHawk = 0;
            public const int EnduranceTraining = 1;
            public const int ImprovedEyesOfTheBeast = 2;
            public const int ImprovedAspectOfTheMonkey = 3;
            public const int ThickHide = 4;
            public const int ImprovedRevivePet = 5;
            public const int Pathfinding = 6;
            public const int BestialSwiftness = 7;
            public const int UnleashedFury = 8;
            public const int ImprovedMendPet = 9;
            public const int Ferocity = 10;
            public const int SpiritBond = 11;
            public const int Intimidation = 12;
            public const int BestialDiscipline = 13;
            public const int Frenzy = 14;
            public const int BestialWrath = 15;
            public const int ImprovedConcussiveShot = 16;
            public const int Efficiency = 17;
            public const int ImprovedHuntersMark = 18;
            public const int LethalShots = 19;
            public const int AimedShot = 20;
            public const int ImprovedArcaneShot = 21;
            public const int HawkEye = 22;
            public const int ImprovedSerpentSting = 23;
            public const int MortalShots = 24;
            public const int ScatterShot = 25;
            public const int Barrage = 26;
            public const int ImprovedScorpidSting = 27;
            public const int RangedWeaponSpecialization = 28;
            /// <summary>
            /// Casting this 29 to ClassicRaidBuffTypes does not give TrueshotAura, which is 11
            /// there. (ClassicRaidBuffTypes)29 is not a defined member at all, since that enum
            /// stops at 21.
            /// </summary>
            public const int TrueshotAura = 29;
            public const int MonsterSlaying = 30;
            public const int HumanoidSlaying = 31;
            public const int Deflection = 32;
            public const int Entrapment = 33;
            public const int SavageStrikes = 34;
            public const int ImprovedWingClip = 35;
            public const int CleverTraps = 36;
            public const int Survivalist = 37;
            public const int Deterrence = 38;
            public const int TrapMastery = 39;
            public const int Surefooted = 40;
            public const int ImprovedFeignDeath = 41;
            public const int KillerInstinct = 42;
            public const int Counterattack = 43;
            /// <summary>
            /// Rogue.LightningReflexes is 17: same name, different index.
            /// </summary>
            public const int LightningReflexes = 44;
            public const int WyvernSting = 45;
        }

        /// <summary>
        /// Mage group: 49 entries, 0 through 48. It is the fourth largest group, after Warrior's
        /// 52, Rogue's 51 and Warlock's 50. WandSpecialization (3) also appears under Priest, at 1.
        /// </summary>
        public static class Mage
        {
            public const int ArcaneSubtlety = 0;
            public const int ArcaneFocus = 1;
            public const int ImprovedArcaneMissiles = 2;
            public const int WandSpecialization = 3;
            public const int MagicAbsorption = 4;
            public const int ArcaneConcentration = 5;
            public const int MagicAttunement = 6;
            public const int ImprovedArcaneExplosion = 7;
            public const int ArcaneResilience = 8;
            public const int ImprovedManaShield = 9;
            public const int ImprovedCounterspell = 10;
            public const int ArcaneMeditation = 11;
            public const int PresenceOfMind = 12;
            public const int ArcaneMind = 13;
            public const int ArcaneInstability = 14;
            public const int ArcanePower = 15;
            public const int ImprovedFireball = 16;
            public const int Impact = 17;
            public const int Ignite = 18;
            public const int FlameThrowing = 19;
            public const int ImprovedFireBlast = 20;
            public const int Incinerate = 21;
            public const int ImprovedFlamestrike = 22;
            public const int Pyroblast = 23;
            public const int BurningSoul = 24;
            /// <summary>
            /// ClassicRaidBuffTypes.ImprovedScorch is 20. Casting 25 to that enum yields an
            /// undefined value, not ImprovedScorch.
            /// </summary>
            public const int ImprovedScorch = 25;
            public const int ImprovedFireWard = 26;
            public const int MasterOfElements = 27;
            public const int CriticalMass = 28;
            public const int BlastWave = 29;
            public const int FirePower = 30;
            public const int Combustion = 31;
            public const int FrostWarding = 32;
            public const int ImprovedFrostbolt = 33;
            public const int ElementalPrecision = 34;
            public const int IceShards = 35;
            public const int Frostbite = 36;
            public const int ImprovedFrostNova = 37;
            public const int Permafrost = 38;
            public const int PiercingIce = 39;
            public const int ColdSnap = 40;
            public const int ImprovedBlizzard = 41;
            public const int ArcticReach = 42;
            public const int FrostChanneling = 43;
            public const int Shatter = 44;
            public const int IceBlock = 45;
            public const int ImprovedConeOfCold = 46;
            /// <summary>
            /// ClassicRaidBuffTypes.WintersChill is 19, against 47 here, so the names match but the
            /// numbers do not.
            /// </summary>
            public const int WintersChill = 47;
            public const int IceBarrier = 48;
        }

        /// <summary>
        /// Paladin group: 44 entries, 0 through 43, the smallest group; every other group reaches
        /// at least 45. Toughness 18, ShieldSpecialization 21 and Anticipation 22 reappear under
        /// Warrior as 38, 35 and 36 and under Shaman as 25, 16 and 23.
        /// </summary>
        public static class Paladin
        {
            public const int DivineStrength = 0;
            public const int DivineIntellect = 1;
            public const int SpiritualFocus = 2;
            public const int ImprovedSealOfRighteousness = 3;
            public const int HealingLight = 4;
            public const int Consecration = 5;
            public const int ImprovedLayOnHands = 6;
            public const int UnyieldingFaith = 7;
            public const int Illumination = 8;
            public const int ImprovedBlessingOfWisdom = 9;
            public const int DivineFavor = 10;
            public const int LastingJudgement = 11;
            public const int HolyPower = 12;
            public const int HolyShock = 13;
            public const int ImprovedDevotionAura = 14;
            public const int Redoubt = 15;
            public const int Precision = 16;
            public const int GuardiansFavor = 17;
            public const int Toughness = 18;
            public const int BlessingOfKings = 19;
            public const int ImprovedRighteousFury = 20;
            public const int ShieldSpecialization = 21;
            public const int Anticipation = 22;
            public const int ImprovedHammerOfJustice = 23;
            public const int ImprovedConcentrationAura = 24;
            public const int BlessingOfSanctuary = 25;
            public const int Reckoning = 26;
            public const int OneHandedWeaponSpecialization = 27;
            public const int HolyShield = 28;
            public const int ImprovedBlessingOfMight = 29;
            public const int Benediction = 30;
            public const int ImprovedJudgement = 31;
            public const int ImprovedSealOfTheCrusader = 32;
            public const int Deflection = 33;
            public const int Vindication = 34;
            public const int Conviction = 35;
            public const int SealOfCommand = 36;
            public const int PursuitOfJustice = 37;
            public const int EyeForAnEye = 38;
            public const int ImprovedRetributionAura = 39;
            /// <summary>
            /// Warrior.TwoHandedWeaponSpecialization is 9 and Warrior.OneHandedWeaponSpecialization
            /// is 50, the reverse order of Paladin's 27 and 40.
            /// </summary>
            public const int TwoHandedWeaponSpecialization = 40;
            public const int SanctityAura = 41;
            public const int Vengeance = 42;
            public const int Repentance = 43;
        }

        /// <summary>
        /// Priest group: 47 entries, 0 through 46. That is the same count as Druid, so an array's
        /// length alone cannot show which of the two groups it was built for.
        /// </summary>
        public static class Priest
        {
            public const int UnbreakableWill = 0;
            public const int WandSpecialization = 1;
            public const int SilentResolve = 2;
            public const int ImprovedPowerWordFortitude = 3;
            public const int ImprovedPowerWordShield = 4;
            public const int Martyrdom = 5;
            public const int InnerFocus = 6;
            public const int Meditation = 7;
            public const int ImprovedInnerFire = 8;
            public const int MentalAgility = 9;
            public const int ImprovedManaBurn = 10;
            public const int MentalStrength = 11;
            public const int DivineSpirit = 12;
            public const int ForceOfWill = 13;
            public const int PowerInfusion = 14;
            /// <summary>
            /// Shaman.HealingFocus is 37, not 15.
            /// </summary>
            public const int HealingFocus = 15;
            public const int ImprovedRenew = 16;
            public const int HolySpecialization = 17;
            public const int SpellWarding = 18;
            public const int DivineFury = 19;
            public const int HolyNova = 20;
            public const int BlessedRecovery = 21;
            public const int Inspiration = 22;
            public const int HolyReach = 23;
            public const int ImprovedHealing = 24;
            public const int SearingLight = 25;
            public const int ImprovedPrayerOfHealing = 26;
            public const int SpiritOfRedemption = 27;
            public const int SpiritualGuidance = 28;
            public const int SpiritualHealing = 29;
            public const int Lightwell = 30;
            public const int SpiritTap = 31;
            public const int Blackout = 32;
            public const int ShadowAffinity = 33;
            public const int ImprovedShadowWordPain = 34;
            public const int ShadowFocus = 35;
            public const int ImprovedPsychicScream = 36;
            public const int ImprovedMindBlast = 37;
            public const int MindFlay = 38;
            public const int ImprovedFade = 39;
            public const int ShadowReach = 40;
            /// <summary>
            /// ClassicRaidBuffTypes.ShadowWeaving is 16; the 41 here is a separate index with the
            /// same name.
            /// </summary>
            public const int ShadowWeaving = 41;
            public const int Silence = 42;
            public const int VampiricEmbrace = 43;
            public const int ImprovedVampiricEmbrace = 44;
            public const int Darkness = 45;
            public const int Shadowform = 46;
        }

        /// <summary>
        /// Rogue group: 51 entries, 0 through 50. DualWieldSpecialization is 26 here and also 26
        /// under Warrior, the only name shared across groups whose value matches too.
        /// MaceSpecialization (27) and SwordSpecialization (29) differ from Warrior's 13 and 14.
        /// </summary>
        public static class Rogue
        {
            public const int ImprovedEviscerate = 0;
            public const int RemorselessAttacks = 1;
            public const int Malice = 2;
            public const int Ruthlessness = 3;
            public const int Murder = 4;
            public const int ImprovedSliceAndDice = 5;
            public const int RelentlessStrikes = 6;
            public const int ImprovedExposeArmor = 7;
            public const int Lethality = 8;
            public const int VilePoisons = 9;
            public const int ImprovedPoisons = 10;
            public const int ColdBlood = 11;
            public const int ImprovedKidneyShot = 12;
            public const int SealFate = 13;
            public const int Vigor = 14;
            public const int ImprovedGouge = 15;
            public const int ImprovedSinisterStrike = 16;
            public const int LightningReflexes = 17;
            public const int ImprovedBackstab = 18;
            public const int Deflection = 19;
            /// <summary>
            /// Paladin.Precision is 16, so the same name maps to 20 here and 16 there.
            /// </summary>
            public const int Precision = 20;
            public const int Endurance = 21;
            public const int Riposte = 22;
            public const int ImprovedSprint = 23;
            public const int ImprovedKick = 24;
            public const int DaggerSpecialization = 25;
            public const int DualWieldSpecialization = 26;
            public const int MaceSpecialization = 27;
            public const int BladeFlurry = 28;
            public const int SwordSpecialization = 29;
            public const int FistWeaponSpecialization = 30;
            public const int WeaponExpertise = 31;
            public const int Aggression = 32;
            public const int AdrenalineRush = 33;
            public const int MasterOfDeception = 34;
            public const int Opportunity = 35;
            public const int SleightOfHand = 36;
            public const int Elusiveness = 37;
            public const int Camouflage = 38;
            public const int Initiative = 39;
            public const int GhostlyStrike = 40;
            public const int ImprovedAmbush = 41;
            public const int Setup = 42;
            public const int ImprovedSap = 43;
            public const int SerratedBlades = 44;
            public const int HeightenedSenses = 45;
            public const int Preparation = 46;
            public const int DirtyDeeds = 47;
            public const int Hemorrhage = 48;
            public const int Deadliness = 49;
            public const int Premeditation = 50;
        }

        /// <summary>
        /// Shaman group: 46 entries, 0 through 45, the same count as Hunter. Flurry (24) is 33
        /// under Warrior, and NaturesSwiftness (43) sits one above Druid's 42.
        /// </summary>
        public static class Shaman
        {
            public const int Convection = 0;
            public const int Concussion = 1;
            public const int EarthsGrasp = 2;
            public const int ElementalWarding = 3;
            public const int CallOfFlame = 4;
            public const int ElementalFocus = 5;
            public const int Reverberation = 6;
            public const int CallOfThunder = 7;
            public const int ImprovedFireTotems = 8;
            public const int EyeOfTheStorm = 9;
            public const int ElementalDevastation = 10;
            public const int StormReach = 11;
            public const int ElementalFury = 12;
            public const int LightningMastery = 13;
            public const int ElementalMastery = 14;
            public const int AncestralKnowledge = 15;
            public const int ShieldSpecialization = 16;
            public const int GuardianTotems = 17;
            public const int ThunderingStrikes = 18;
            public const int ImprovedGhostWolf = 19;
            public const int ImprovedLightningShield = 20;
            public const int EnhancingTotems = 21;
            public const int TwoHandedAxesAndMaces = 22;
            public const int Anticipation = 23;
            /// <summary>
            /// Warrior.Flurry is 33; code keyed on the name must also know the group to get the
            /// right number.
            /// </summary>
            public const int Flurry = 24;
            public const int Toughness = 25;
            public const int ImprovedWeaponTotems = 26;
            public const int ElementalWeapons = 27;
            public const int Parry = 28;
            public const int WeaponMastery = 29;
            public const int Stormstrike = 30;
            public const int ImprovedHealingWave = 31;
            public const int TidalFocus = 32;
            public const int ImprovedReincarnation = 33;
            public const int AncestralHealing = 34;
            public const int TotemicFocus = 35;
            public const int NaturesGuidance = 36;
            public const int HealingFocus = 37;
            public const int TotemicMastery = 38;
            public const int HealingGrace = 39;
            public const int RestorativeTotems = 40;
            public const int TidalMastery = 41;
            public const int HealingWay = 42;
            public const int NaturesSwiftness = 43;
            public const int Purification = 44;
            public const int ManaTideTotem = 45;
        }

        /// <summary>
        /// Warlock group: 50 entries, 0 through 49, ending at Conflagrate. None of its names
        /// appears in another group here.
        /// </summary>
        public static class Warlock
        {
            public const int Suppression = 0;
            public const int ImprovedCorruption = 1;
            public const int ImprovedCurseOfWeakness = 2;
            public const int ImprovedDrainSoul = 3;
            public const int ImprovedLifeTap = 4;
            public const int ImprovedDrainLife = 5;
            public const int ImprovedCurseOfAgony = 6;
            public const int FelConcentration = 7;
            public const int AmplifyCurse = 8;
            public const int GrimReach = 9;
            public const int Nightfall = 10;
            public const int ImprovedDrainMana = 11;
            public const int SiphonLife = 12;
            public const int CurseOfExhaustion = 13;
            public const int ImprovedCurseOfExhaustion = 14;
            public const int ShadowMastery = 15;
            public const int DarkPact = 16;
            public const int ImprovedHealthstone = 17;
            public const int ImprovedImp = 18;
            public const int DemonicEmbrace = 19;
            public const int ImprovedHealthFunnel = 20;
            public const int ImprovedVoidwalker = 21;
            public const int FelIntellect = 22;
            public const int ImprovedSuccubus = 23;
            public const int FelDomination = 24;
            public const int FelStamina = 25;
            public const int MasterSummoner = 26;
            public const int UnholyPower = 27;
            public const int ImprovedEnslaveDemon = 28;
            public const int DemonicSacrifice = 29;
            public const int ImprovedFirestone = 30;
            public const int MasterDemonologist = 31;
            public const int SoulLink = 32;
            public const int ImprovedSpellstone = 33;
            /// <summary>
            /// ClassicRaidBuffTypes.ImprovedShadowBolt is 21, the last member there. The 34 here
            /// belongs to this int numbering only.
            /// </summary>
            public const int ImprovedShadowBolt = 34;
            public const int Cataclysm = 35;
            public const int Bane = 36;
            public const int Aftermath = 37;
            public const int ImprovedFirebolt = 38;
            public const int ImprovedLashOfPain = 39;
            public const int Devastation = 40;
            public const int Shadowburn = 41;
            public const int Intensity = 42;
            public const int DestructiveReach = 43;
            public const int ImprovedSearingPain = 44;
            public const int Pyroclasm = 45;
            public const int ImprovedImmolate = 46;
            public const int Ruin = 47;
            public const int Emberstorm = 48;
            public const int Conflagrate = 49;
        }

        /// <summary>
        /// Warrior group: 52 entries, 0 through 51, the largest group. ShieldSlam (51) is the
        /// highest value in the file, so one array meant to hold any group needs length 52. Its
        /// Deflection at 1 is the lowest of the four same-named constants.
        /// </summary>
        public static class Warrior
        {
            public const int ImprovedHeroicStrike = 0;
            public const int Deflection = 1;
            public const int ImprovedRend = 2;
            public const int ImprovedCharge = 3;
            public const int TacticalMastery = 4;
            public const int ImprovedThunderClap = 5;
            public const int ImprovedOverpower = 6;
            public const int AngerManagement = 7;
            public const int DeepWounds = 8;
            public const int TwoHandedWeaponSpecialization = 9;
            public const int Impale = 10;
            public const int AxeSpecialization = 11;
            public const int SweepingStrikes = 12;
            public const int MaceSpecialization = 13;
            public const int SwordSpecialization = 14;
            public const int PolearmSpecialization = 15;
            public const int ImprovedHamstring = 16;
            public const int MortalStrike = 17;
            public const int BoomingVoice = 18;
            public const int Cruelty = 19;
            public const int ImprovedDemoralizingShout = 20;
            public const int UnbridledWrath = 21;
            public const int ImprovedCleave = 22;
            public const int PiercingHowl = 23;
            public const int BloodCraze = 24;
            public const int ImprovedBattleShout = 25;
            public const int DualWieldSpecialization = 26;
            public const int ImprovedExecute = 27;
            public const int Enrage = 28;
            public const int ImprovedSlam = 29;
            public const int DeathWish = 30;
            public const int ImprovedIntercept = 31;
            public const int ImprovedBerserkerRage = 32;
            public const int Flurry = 33;
            public const int Bloodthirst = 34;
            public const int ShieldSpecialization = 35;
            public const int Anticipation = 36;
            public const int ImprovedBloodrage = 37;
            public const int Toughness = 38;
            public const int IronWill = 39;
            public const int LastStand = 40;
            public const int ImprovedShieldBlock = 41;
            public const int ImprovedRevenge = 42;
            public const int Defiance = 43;
            /// <summary>
            /// Unrelated in value to ClassicRaidBuffTypes.SunderArmor, which is 18.
            /// </summary>
            public const int ImprovedSunderArmor = 44;
            public const int ImprovedDisarm = 45;
            public const int ImprovedTaunt = 46;
            public const int ImprovedShieldWall = 47;
            public const int ConcussionBlow = 48;
            public const int ImprovedShieldBash = 49;
            public const int OneHandedWeaponSpecialization = 50;
            public const int ShieldSlam = 51;
        }
    }
}

/*
 * Describes one spell effect as a flat set of public fields, plus a static table of property
 * descriptions and a routine that checks the fields against each other. Most fields matter only
 * for some values of Type. The Metadata entries record that link through DependsOnProperty and
 * DependsOnValues, and also carry editor labels, groups and formula evaluation hints. ValidateAll
 * first yields the result of the generic metadata-driven check. Unless create is true, it then
 * walks several type-based passes and yields one message per broken rule. GetSchool resolves the
 * effective school for callers, and the constructor seeds TriggersFrom with an empty list so that
 * list is never null at the start.
 */
using System;
using System.Collections.Generic;

using CyvaRa.Wow.Simulator.Input.Metadata;

namespace CyvaRa.Wow.Simulator.Input
{
    /// <summary>
    /// Input model for one spell effect. Fields are public and set from input data; the static
    /// Metadata list drives generic validation and the editor, and ValidateAll adds the cross-field
    /// rules that metadata alone cannot express.
    /// </summary>
    public class EffectJson : IValidatedEntity
    {
        /// <summary>
        /// Metadata marks this as an identifier. The Id, Title, TitleOverride, GroupUnderId,
        /// UseSpellId, Icon, School and SchoolOverride entries all name it in DependsOnProperty, so
        /// those display overrides hang off this field. ToString appends it after the type text,
        /// and it may stay null when the effect takes its identity from the parent spell.
        /// </summary>
        public string Name;
        /// <summary>
        /// This is a plain int, so it is zero unless input assigns it, because the constructor does
        /// not touch it. No rule in ValidateAll reads it; it only carries an ID that differs from
        /// the parent spell's.
        /// </summary>
        public int Id;
        /// <summary>
        /// Both Title and TitleOverride are stored as given. Nothing in this class chooses between
        /// them, unlike School and SchoolOverride, which GetSchool resolves in a fixed order.
        /// </summary>
        public string Title;
        public string TitleOverride;

        public string Icon;

        /// <summary>
        /// GetSchool reads this only when SchoolOverride is SpellSchools.None. When this field is
        /// also None, the school passed in by the caller is used instead.
        /// </summary>
        public SpellSchools School;

        /// <summary>
        /// GetSchool checks this first. Any value other than SpellSchools.None wins over both
        /// School and the caller's spell school.
        /// </summary>
        public SpellSchools SchoolOverride;

        /// <summary>
        /// Both GroupUnderId and UseSpellId are ints, so zero is what an unset value looks like.
        /// Their Metadata entries depend on Name, and ValidateAll does not check either one.
        /// </summary>
        public int GroupUnderId;

        public int UseSpellId;

        public bool NoReport;

        /// <summary>
        /// Free-form comments.
        /// </summary>
        public string Comment;

        /// <summary>
        /// Almost every rule keys off this field. Metadata marks it Required with EffectTypes.None
        /// as its null value, most other entries list it in DependsOnProperty, and ValidateAll
        /// switches on it in three separate passes plus several if-tests. Changing an effect's Type
        /// therefore changes which fields are required and which checks run.
        /// </summary>
        public EffectTypes Type;

        /// <summary>
        /// Some effects can only happen so often.
        /// </summary>
        public FormulaJson CooldownSec;
        /// <summary>
        /// Metadata ties this to CooldownSec and tags it for Initialize evaluation. That is the
        /// same tag used for the stack limits and pet power values, as opposed to the per-use
        /// formulas that carry no tag. ValidateAll never requires it, so a cooldown with this left
        /// null is accepted.
        /// </summary>
        public FormulaJson MaxCharges;
        /// <summary>
        /// Its Metadata entry depends on CooldownSec, so it only has meaning alongside a cooldown
        /// formula. ValidateAll does not check it against anything.
        /// </summary>
        public bool SnapshotCooldown;

        public bool DisableProcs;

        /// <summary>
        /// Metadata links CritChance to Damage, PeriodicDamage, Heal, PeriodicHeal and Shield. The
        /// CritChanceType field below is linked only to the two damage types, so heals and shields
        /// have a chance but no chance type.
        /// </summary>
        public FormulaJson CritChance;
        public CritChanceTypes CritChanceType;

        /// <summary>
        /// A null formula means not set. For Damage and Heal effects, setting this without RadiusYd
        /// yields the AoE radius message. For SpreadDot and SpreadHot, it is required together with
        /// RadiusYd and SpreadMode. For example, a Damage effect with MaxTargets set and RadiusYd
        /// null yields one message from the Damage case.
        /// </summary>
        public FormulaJson MaxTargets;
        /// <summary>
        /// ValidateAll never requires a radius on its own. It is demanded only when MaxTargets is
        /// set on Damage or Heal, or always for the two Spread types. A radius with no MaxTargets
        /// therefore passes silently.
        /// </summary>
        public FormulaJson RadiusYd;
        /// <summary>
        /// For Damage effects, ValidateAll rejects both the CenterOnSelf and the Smart values of
        /// this field. Heal effects may use either one. CanChainBack, AoeBuffs and AoeHots name
        /// this field in their DependsOnProperty, so their relevance follows the chosen mode.
        /// </summary>
        public AoeModes AoeMode;
        /// <summary>
        /// Its Metadata entry lists only AoeModes.Chain, so this flag belongs only with chained
        /// AoE. ValidateAll does not enforce that pairing.
        /// </summary>
        public bool CanChainBack;
        public bool OnlySecondaryTargets;
        /// <summary>
        /// On Damage effects, setting this to true yields the same message as choosing
        /// AoeModes.CenterOnSelf. So the two ways of asking for self-centred damage fail alike,
        /// while Heal effects accept both.
        /// </summary>
        public bool CenterOnSelf;
        /// <summary>
        /// Metadata marks this as a single-line formula. It applies to the four direct and periodic
        /// damage and heal types.
        /// </summary>
        public FormulaJson AoeCondition;
        /// <summary>
        /// AoeBuffs and AoeHots are lists of spell names, and Metadata enables spell autocomplete
        /// on them. They are listed only for the three BuffThen AoE modes, and a null or empty list
        /// is not checked.
        /// </summary>
        public List<string> AoeBuffs;
        public List<string> AoeHots;

        /// <summary>
        /// In the periodic checks, MissileTimeSec and MissileSpeed count as "fires a missile" when
        /// either one is non-null. A missile combined with CalculateOnImpact is rejected there, but
        /// only for Timer, PeriodicDamage and PeriodicHeal. A direct Damage or Heal effect may use
        /// both.
        /// </summary>
        public FormulaJson MissileTimeSec;
        public FormulaJson MissileSpeed;
        /// <summary>
        /// Adding this flag to a missile plus CalculateOnImpact on a periodic effect yields a
        /// second message, on top of the general calculate-on-impact message. For example,
        /// MissileSpeed set, CalculateOnImpact true and DistinctMissiles true on a PeriodicHeal
        /// produces both missile messages.
        /// </summary>
        public bool DistinctMissiles;
        public bool CalculateOnImpact;

        /// <summary>
        /// Metadata limits this to Damage and PeriodicDamage. No rule checks its value range.
        /// </summary>
        public FormulaJson MissChance;

        /// <summary>
        /// This field is required, as a non-null formula, for both Damage and PeriodicDamage, each
        /// in its own switch case. An explicit formula that evaluates to zero still satisfies the
        /// check.
        /// </summary>
        public FormulaJson Damage;
        public FormulaJson CritDamage; // Crit Multiplier
        public FormulaJson ExtraCritDamage; // Extra Crit Multiplier
        /// <summary>
        /// The IsOffHand, IsWeaponAttack, SplitsDamage, CanTriggerSpellItems and
        /// CanTriggerRangedItems flags apply to both damage types in Metadata. IsAutoAttack and
        /// CanBeBlocked are listed only for the direct Damage type.
        /// </summary>
        public bool IsOffHand;
        public bool IsAutoAttack;
        public bool IsWeaponAttack;
        public bool SplitsDamage;
        public bool CanBeBlocked;
        public bool CanTriggerSpellItems;
        public bool CanTriggerRangedItems;

        /// <summary>
        /// This one formula serves Heal, PeriodicHeal and Shield. For Shield it is the absorb
        /// amount, and ValidateAll requires it together with DurationSec in a single combined
        /// message. Heal and PeriodicHeal each require it in their own case.
        /// </summary>
        public FormulaJson Healing;
        public FormulaJson CritHealing;
        public FormulaJson ExtraCritHealing;
        /// <summary>
        /// Unlike SplitsDamage, this flag is listed only for Heal and PeriodicHeal, not for Shield.
        /// ValidateAll does not check it.
        /// </summary>
        public bool SplitsHealing;

        /// <summary>
        /// ShieldType and IsSingleUseShield are listed only for the Shield type. No check in
        /// ValidateAll reads either one.
        /// </summary>
        public ShieldTypes ShieldType;

        public bool IsSingleUseShield;

        /// <summary>
        /// Common: buff duration, cooldown modification duration, dot/hot duration, etc.
        /// </summary>
        public FormulaJson DurationSec;

        // Periodic Damage/Heal
        public FormulaJson IntervalSec;
        /// <summary>
        /// ValidateAll rejects this field when IntervalSec is null, for Timer, PeriodicDamage and
        /// PeriodicHeal alike. Metadata also hangs it off IntervalSec, so it only ever adjusts an
        /// interval that already exists.
        /// </summary>
        public FormulaJson FirstIntervalSec;
        /// <summary>
        /// Its Metadata entry depends on IntervalSec rather than on Type. It therefore only has
        /// meaning when an interval formula is present.
        /// </summary>
        public bool SnapshotInterval;
        /// <summary>
        /// For Timer, PeriodicDamage and PeriodicHeal, ValidateAll rejects
        /// PeriodicRefreshTypes.None. Extend and Replace (shown to users as the 30% Rule) each need
        /// DurationSec and forbid Ticks. Legacy needs either DurationSec or Ticks. The remaining
        /// modes add no extra requirement here.
        /// </summary>
        public PeriodicRefreshTypes PeriodicRefreshType;
        /// <summary>
        /// SnapshotDamage and AppendDamage are listed for PeriodicDamage and PeriodicHeal only.
        /// ValidateAll does not tie either one to the refresh type.
        /// </summary>
        public bool SnapshotDamage;
        public bool AppendDamage;

        /// <summary>
        /// A Buff with this false must supply DurationSec. With it true, a missing duration is
        /// accepted, and a duration that is given is not rejected.
        /// </summary>
        public bool AlwaysOn;
        /// <summary>
        /// AppendDuration, ReplaceDuration and FixedDuration are three mutually exclusive refresh
        /// rules for Buffs. The Buff case counts how many are true and rejects any count above one.
        /// Leaving all three false is valid.
        /// </summary>
        public bool AppendDuration;
        public bool ReplaceDuration;
        public bool FixedDuration;
        /// <summary>
        /// Listed only for Buff effects. ValidateAll does not read it.
        /// </summary>
        public bool DisableCaching;

        /// <summary>
        /// Metadata links this filter to fourteen effect types, from Buff through SpreadHot. It is
        /// the only targeting filter offered for the consume, extend, accelerate and spread kinds.
        /// A null value is never rejected.
        /// </summary>
        public SpellFilterJson AffectedSpells;

        /// <summary>
        /// This is a list of per-stat entries for Buff effects. The constructor does not create it,
        /// so it stays null unless assigned, and ValidateAll does not require it.
        /// </summary>
        public List<BuffStatJson> Stats;

        /// <summary>
        /// Periodic Damage/Heal and Buff
        /// </summary>
        public FormulaJson MinStacks;
        /// <summary>
        /// MaxStacks and MinStacks are tagged for Initialize evaluation in Metadata. StartStacks
        /// and StacksPerApplication are not tagged. All four apply to Buff, PeriodicDamage and
        /// PeriodicHeal.
        /// </summary>
        public FormulaJson MaxStacks;
        public FormulaJson StartStacks;
        /// <summary>
        /// This is the only stacking field that ValidateAll requires, and only for StackBuff, where
        /// it is the amount each application adds. It is also the only stacking entry whose
        /// Metadata lists StackBuff.
        /// </summary>
        public FormulaJson StacksPerApplication;
        /// <summary>
        /// Listed for Buff and both periodic types. ValidateAll does not check it.
        /// </summary>
        public bool ScalesWithStacks;
        /// <summary>
        /// IsDebuff and IsAllyBuff are Buff-only flags. Setting both to true yields the "pick one"
        /// message in the Buff case, while either one alone, or neither, passes.
        /// </summary>
        public bool IsDebuff;
        public bool IsAllyBuff;

        /// <summary>
        /// For Buff, ConsumeBuff and StackBuff, SpecificPets and MasterAndSpecificPets require a
        /// non-empty UnitNames, and PetConditional requires UnitPetCondition. The other types that
        /// Metadata lists for Unit, such as Timer or Resource, do not get these checks.
        /// </summary>
        public UnitModes Unit;
        /// <summary>
        /// This is a HashSet, so repeated pet names in input collapse to one entry. ValidateAll
        /// treats a null set as having zero entries, so null and empty fail the Specific Pets check
        /// alike.
        /// </summary>
        public HashSet<string> UnitNames;
        /// <summary>
        /// Marked as a single-line formula, and relevant only in PetConditional mode. In that mode
        /// ValidateAll requires it for the three Buff-family types.
        /// </summary>
        public FormulaJson UnitPetCondition;

        /// <summary>
        /// Unless otherwise specified, we target the primary target.
        /// </summary>
        public TargetModes Target;
        /// <summary>
        /// Required as a non-empty string when Target is TargetModes.Specific, but only for the ten
        /// effect types in the final switch of ValidateAll. Null and empty strings both fail.
        /// </summary>
        public string TargetName;
        /// <summary>
        /// TargetMaxTargets, TargetRadiusYd, TargetAoeMode, TargetOnlySecondaryTargets,
        /// TargetCenterOnSelf and TargetCondition mirror the AoE fields above, but Metadata ties
        /// them to TargetModes.Area rather than to Type. ValidateAll requires none of them, so Area
        /// mode passes even when they are all null.
        /// </summary>
        public FormulaJson TargetMaxTargets;
        public FormulaJson TargetRadiusYd;
        public AoeModes TargetAoeMode;
        public bool TargetOnlySecondaryTargets;
        public bool TargetCenterOnSelf;
        public FormulaJson TargetCondition;
        /// <summary>
        /// TargetAoeBuffs and TargetAoeHots depend on TargetAoeMode, not AoeMode, and are listed
        /// for the same three BuffThen modes as AoeBuffs and AoeHots.
        /// </summary>
        public List<string> TargetAoeBuffs;
        public List<string> TargetAoeHots;

        /// <summary>
        /// Timer or Save Value
        /// </summary>
        public bool AttachToUnit;
        /// <summary>
        /// The Metadata entries give AttachToTarget and AttachToAlly to Timer and SaveValue, but
        /// AttachToUnit only to SaveValue. The rule that at most one attach flag may be set is
        /// checked only for SaveValue, so a Timer may set both AttachToTarget and AttachToAlly
        /// without a message.
        /// </summary>
        public bool AttachToTarget;

        /// <summary>
        /// Save Value
        /// </summary>
        public bool AttachToAlly;
        /// <summary>
        /// Required for SaveValue and SelfDamage, each in its own case of the second type switch.
        /// Other types may carry it without complaint.
        /// </summary>
        public FormulaJson Value;

        /// <summary>
        /// This is an int, so it reads zero when unset. Unlike QueueAge, it may be combined with
        /// the sorted flags.
        /// </summary>
        public int QueueLength;
        /// <summary>
        /// For SaveValue, a non-null QueueAge together with either sort flag is rejected. QueueAge
        /// alone, or a sort flag alone, passes.
        /// </summary>
        public FormulaJson QueueAge;
        public bool QueueSorted;
        public bool QueueSortedDesc;

        /// <summary>
        /// This is an int listed for the four Extend types. ValidateAll does not check its range.
        /// </summary>
        public int MaxExtensions;

        /// <summary>
        /// Applies to some types of extensions.
        /// </summary>
        public bool AlignToTick;

        /// <summary>
        /// Consume Buffs
        /// </summary>
        public FormulaJson StacksConsumed;

        /// <summary>
        /// For Modify Cooldown effects.
        /// </summary>
        public FormulaJson CooldownCharges;

        /// <summary>
        /// Its Metadata entry depends on Type being ModifyCooldown. ValidateAll does not relate it
        /// to CooldownCharges or DurationSec.
        /// </summary>
        public bool ModifyDuration;

        /// <summary>
        /// For Resource effects, PowerTypes.None here is rejected, together with a null
        /// ResourceAmount, in one combined message. Metadata sets RenderDefault on this entry.
        /// </summary>
        public PowerTypes Resource;

        /// <summary>
        /// A non-null formula is required for Resource effects. Its sign is not checked, so both
        /// gains and costs pass.
        /// </summary>
        public FormulaJson ResourceAmount;

        /// <summary>
        /// Periodic Damage/Heal and Buff
        /// </summary>
        public bool IsRamping;
        /// <summary>
        /// RampPattern, RampDelaySec, RefreshOnRamp and RampIntervalSec depend on IsRamping being
        /// true. Of the four, only RampIntervalSec is required, and only on Buff effects.
        /// </summary>
        public RampPatterns RampPattern;
        public FormulaJson RampDelaySec;
        public bool RefreshOnRamp;
        public FormulaJson RampIntervalSec;

        /// <summary>
        /// Required, as a non-empty string, for both SummonPet and DismissPet, in separate cases.
        /// Metadata marks it as an identifier for those two types.
        /// </summary>
        public string PetName;
        /// <summary>
        /// Checked together with PetName for SummonPet in one combined message. DismissPet does not
        /// need it.
        /// </summary>
        public string PetTitle;
        public FormulaJson PetCount;
        /// <summary>
        /// Listed only for SummonPet. A null formula is accepted.
        /// </summary>
        public FormulaJson SummonCount;
        /// <summary>
        /// The Exclusive value is what makes ExclusiveWithPlayer and ExclusiveWithPets relevant,
        /// since their Metadata entries depend on this field. ValidateAll does not check any of
        /// them.
        /// </summary>
        public PetTargetingModes PetTargetingMode;
        public bool ExclusiveWithPlayer;
        public HashSet<string> ExclusiveWithPets;
        /// <summary>
        /// This is a list of targeting rules. Metadata marks it as a list that can be disabled, and
        /// ValidateAll does not require it.
        /// </summary>
        public List<RotationTargetJson> PetTargetPriority;
        /// <summary>
        /// When true on a SummonPet, ValidateAll requires PetPowerType other than None and a
        /// non-null PetPowerMax. PetPowerMin, PetPowerStart and PetPowerRegenPerSec stay optional.
        /// PetPowerType and the four power formulas depend on this flag in Metadata.
        /// </summary>
        public bool PetHasPower;
        public PowerTypes PetPowerType;
        /// <summary>
        /// A SummonPet is accepted only when this is non-null, its Type is
        /// RotationActionListTypes.Auto, and IsPreFight is false. Any other combination yields the
        /// action list message.
        /// </summary>
        public RotationActionListJson PetActionList;
        /// <summary>
        /// DismissMode and DismissCount are listed for DismissPet only. ValidateAll checks neither
        /// one.
        /// </summary>
        public PetDismissModes DismissMode;
        public FormulaJson DismissCount;
        /// <summary>
        /// All four pet power formulas carry the Initialize evaluation tag in Metadata. Of the
        /// four, ValidateAll requires only the maximum, and only when PetHasPower is true.
        /// </summary>
        public FormulaJson PetPowerMin;
        public FormulaJson PetPowerMax;
        public FormulaJson PetPowerStart;
        public FormulaJson PetPowerRegenPerSec;

        /// <summary>
        /// Required, as a non-empty string, for SpawnNpc and DespawnNpc. SpawnNpc also needs
        /// NpcTitle, in the same combined message, while NpcIcon and NpcSchool stay optional.
        /// </summary>
        public string NpcName;
        public string NpcTitle;
        public string NpcIcon;
        public SpellSchools NpcSchool;

        /// <summary>
        /// Tick or Periodic: Immediate tick, immediately after timer starts. Does not influence schedule at all.
        /// </summary>
        public bool TickImmediately;

        /// <summary>
        /// Does a partial tick at the end of the timer. Used for 30% rule when there the time remaining isn't an even multiple of the interval.
        /// </summary>
        public bool PartialTick;

        /// <summary>
        /// Count of ticks that should occur during the duration (instead of or in addition to interval).
        /// </summary>
        public FormulaJson Ticks;

        /// <summary>
        /// Allow multiple tick instances per target.
        /// </summary>
        public bool AllowMultiple;

        /// <summary>
        /// For SpreadDot and SpreadHot, DotSpreadModes.None is rejected alongside a missing
        /// MaxTargets or RadiusYd. SpreadAction has no such check.
        /// </summary>
        public DotSpreadModes SpreadMode;
        public DotSpreadActions SpreadAction;
        public bool CanSpreadToSource;
        /// <summary>
        /// This is the pet filter for SetPetTarget. ValidateAll does not require it for any type.
        /// </summary>
        public HashSet<string> PetNames;
        /// <summary>
        /// Listed for AccelerateDot and AccelerateHot. ValidateAll does not require it or check its
        /// value.
        /// </summary>
        public FormulaJson TickAcceleration;
        /// <summary>
        /// Required, as a non-empty string, for StartCast effects. Metadata gives it autocomplete
        /// over real spells.
        /// </summary>
        public string CastSpellName;

        /// <summary>
        /// Special self-damage, does not trigger procs, eat absorbs, etc. Just used in rare cases to avoid implementation complexity.
        /// </summary>
        public bool IsVirtual;

        /// <summary>
        /// The constructor sets this to an empty list, but input can still replace it with null.
        /// The Duplicate check treats null and empty the same, requiring at least one entry.
        /// </summary>
        public List<ProcTriggerJson> TriggersFrom;
        /// <summary>
        /// Marked as a single-line formula and not tied to any Type, so every effect type can carry
        /// one. ValidateAll does not read it.
        /// </summary>
        public FormulaJson ExecuteCondition;

        /// <summary>
        /// This table is built once when the type is first used and is shared by every instance.
        /// Each entry names a field as a string, and the compiler does not link those strings to
        /// the fields, so renaming a field leaves its entry and every DependsOnProperty that
        /// mentions it unchanged. Some entries depend on other non-Type fields, such as
        /// IntervalSec, CooldownSec, PetHasPower, IsRamping, Unit, Target or AoeMode, which forms
        /// chains. Title also prefixes many ValidateAll messages.
        /// </summary>
        public static readonly ObjectMetadata Metadata = new ObjectMetadata { Title = "Effect", Description = "Represents any kind of spell effect.", Type = typeof(EffectJson), Properties = new List<PropertyMetadata> {
            new PropertyMetadata { Name = "Type", DisplayName = "Type", Description = "The kind of effect.", Type = typeof(EffectTypes), Required = true, NullValue = EffectTypes.None.ToString() },

            new PropertyMetadata { Name = "Name", DisplayName = "Code Name", Description = "By default an Effect inherits identifying information from its Spell, but you can override it to give a specific Effect a different identity. The game does this sometimes, e.g. the cast will show up with one spell ID, the damage with another, and a buff applied with yet another. Remember that if you give a Code Name to e.g. a Buff Effect, you need to use the Effect's Code Name in functions like HasBuff. Must be CamelCase, no special characters, start with a letter.", Type = typeof(string), IsIdentifier = true, Group="Display" },
            new PropertyMetadata { Name = "Id", DisplayName = "ID", Description = "Overrides the parent Spell ID with a different Spell ID, usually corresponds to an actual spell ID in-game.", Type = typeof(int), DependsOnProperty = "Name", Group="Display" },
            new PropertyMetadata { Name = "Title", DisplayName = "Display Name", Description = "Spell display name. If the ID corresponds to an actual spell in the game, this will be maintained automatically by CyvaRa.", Type = typeof(string), DependsOnProperty = "Name", Group="Display" },
            new PropertyMetadata { Name = "TitleOverride", DisplayName = "Display Name Override", Description = "This can override the auto-maintained Display Name (which tends to get overwritten whenever you save).", Type = typeof(string), DependsOnProperty = "Name", Group="Display" },

            new PropertyMetadata { Name = "GroupUnderId", DisplayName = "Group Under ID", Description = "Overrides the parent Group Under ID.", Type = typeof(int), DependsOnProperty = "Name", Group="Display" },
            new PropertyMetadata { Name = "UseSpellId", DisplayName = "Use Spell ID", Description = "For display only, overrides the parent Use Spell ID. It is common that a damage effect will have a different spell ID than actual spell that you cast to do that damage. Use this spell ID to get the right use count for an effect from the spell that is directly used.", Type = typeof(int), DependsOnProperty = "Name", Group="Display" },
            new PropertyMetadata { Name = "Icon", DisplayName = "Icon", Description = "Display icon. If the ID corresponds to an actual spell in the game, this will be maintained automatically by CyvaRa.", Type = typeof(string), DependsOnProperty = "Name", Group="Display" },
            new PropertyMetadata { Name = "School", DisplayName = "School", Description = "The spell school (Arcane, Fire, Frost, etc.). If the ID corresponds to an actual spell in the game, this will be maintained automatically by CyvaRa.", Type = typeof(SpellSchools), DependsOnProperty = "Name", Group="Display" },
            new PropertyMetadata { Name = "SchoolOverride", DisplayName = "School Override", Description = "Use this to manually change the spell school from what the game spell data has to something else.", Type = typeof(SpellSchools), DependsOnProperty = "Name", Group="Display" },
            new PropertyMetadata { Name = "NoReport", DisplayName = "Hide on Report?", Description = "If true, this effect will be hidden on reports. Useful for 'artificial' effects that shouldn't impact counts and stuff in the output report.", Type = typeof(bool), Group="Display" },

            new PropertyMetadata { Name = "Comment", DisplayName = "Comments", Description = "Make notes here if the effect is complicated or if it required some kind of non-obvious/special implementation in the simulator.", Type = typeof(string), MaxLength = 1000, IsWideEditor = true, EditorHeight = "short", Group="Display" },

            new PropertyMetadata { Name = "Damage", DisplayName = "Damage", Description = "Damage formula for Damage effects.", Type = typeof(FormulaJson), DependsOnProperty = "Type", DependsOnValues = new object[] { EffectTypes.Damage, EffectTypes.PeriodicDamage }, Group="General" },
            new PropertyMetadata { Name = "CritDamage", DisplayName = "Crit Multiplier", Description = "Multiplier for a critical hit's final Damage, defaults to TotalCritDamageMultiplier. Only necessary if a spell has a special, spell-specific critical damage multiplier.", Type = typeof(FormulaJson), DependsOnProperty = "Type", DependsOnValues = new object[] { EffectTypes.Damage, EffectTypes.PeriodicDamage }, Group="General" },
            new PropertyMetadata { Name = "ExtraCritDamage", DisplayName = "Extra Crit Multiplier", Description = "Multiplier for a critical hit's extra Damage, defaults to TotalExtraCritDamageMultiplier. The game has two different kinds of crit damage modifiers that combine differently, these are the more confusing ones because the tooltip generally shows half of the actual value.", Type = typeof(FormulaJson), DependsOnProperty = "Type", DependsOnValues = new object[] { EffectTypes.Damage, EffectTypes.PeriodicDamage }, Group="General" },
            new PropertyMetadata { Name = "ShieldType", DisplayName = "Shield Type", Description = "Most shields absorb all damage, but some are limited to just physical or just magical.", Type = typeof(ShieldTypes), DependsOnProperty = "Type", DependsOnValues = new object[] { EffectTypes.Shield }, Group="General" },
            new PropertyMetadata { Name = "IsSingleUseShield", DisplayName = "Single Use?", Description = "This shield can only absorb damage from the next attack that could hit it (whether that attack does any damage to the shield or not).", Type = typeof(bool), DependsOnProperty = "Type", DependsOnValues = new object[] { EffectTypes.Shield }, Group="General" },

            new PropertyMetadata { Name = "Healing", DisplayName = "Healing", Description = "Healing formula for Heal or Shield effects.", Type = typeof(FormulaJson), DependsOnProperty = "Type", DependsOnValues = new object[] { EffectTypes.Heal, EffectTypes.PeriodicHeal, EffectTypes.Shield }, Group="General" },
            new PropertyMetadata { Name = "CritHealing", DisplayName = "Crit Multiplier", Description = "Multiplier for a critical hit's final Healing, defaults to TotalCritHealingMultiplier. Only necessary if a spell has a special, spell-specific critical healing multiplier.", Type = typeof(FormulaJson), DependsOnProperty = "Type", DependsOnValues = new object[] { EffectTypes.Heal, EffectTypes.PeriodicHeal, EffectTypes.Shield }, Group="General" },
            new PropertyMetadata { Name = "ExtraCritHealing", DisplayName = "Extra Crit Multiplier", Description = "Multiplier for a critical hit's extra Healing, defaults to TotalExtraCritHealingMultiplier. The game has two different kinds of crit healing modifiers that combine differently, these are the more confusing ones because the tooltip generally shows half of the actual value.", Type = typeof(FormulaJson), DependsOnProperty = "Type", DependsOnValues = new object[] { EffectTypes.Heal, EffectTypes.PeriodicHeal, EffectTypes.Shield }, Group="General" },

            new PropertyMetadata { Name = "CritChance", DisplayName = "Crit Chance", Description = "Crit chance for Damage and Healing effects.", Type = typeof(FormulaJson), DependsOnProperty = "Type", DependsOnValues = new object[] { EffectTypes.Damage, EffectTypes.PeriodicDamage, EffectTypes.Heal, EffectTypes.PeriodicHeal, EffectTypes.Shield }, Group="General" },
            new PropertyMetadata { Name = "CritChanceType", DisplayName = "Crit Chance Type", Description = "Not as relevant anymore... but for most spells the crit chance is a percentage of actual hits rather than all casts.", Type = typeof(CritChanceTypes), DependsOnProperty = "Type", DependsOnValues = new object[] { EffectTypes.Damage, EffectTypes.PeriodicDamage }, Group="General" },
            new PropertyMetadata { Name = "MissChance", DisplayName = "Miss Chance", Description = "Miss chance for Damage effects. Most spells can't miss anymore.", Type = typeof(FormulaJson), DependsOnProperty = "Type", DependsOnValues = new object[] { EffectTypes.Damage, EffectTypes.PeriodicDamage }, Group="General" },
            new PropertyMetadata { Name = "CanBeBlocked", DisplayName = "Can Be Blocked?", Description = "True for an attack that can be blocked if attacking from the front (only really used by tanking simulations).", Type = typeof(bool), DependsOnProperty = "Type", DependsOnValues = new object[] { EffectTypes.Damage }, Group="General" },
            new PropertyMetadata { Name = "CanTriggerSpellItems", DisplayName = "Can Trigger Spell Items?", Description = "True for an attack that can trigger item effects that trigger only on spell cast. Used mainly for melee specs that can use certain caster trinkets.", Type = typeof(bool), DependsOnProperty = "Type", DependsOnValues = new object[] { EffectTypes.Damage, EffectTypes.PeriodicDamage }, Group="General" },
            new PropertyMetadata { Name = "CanTriggerRangedItems", DisplayName = "Can Trigger Ranged Items?", Description = "True for an attack that can trigger item effects that trigger only on ranged abilities. Used mainly for melee specs that can use certain ranged-only trinkets.", Type = typeof(bool), DependsOnProperty = "Type", DependsOnValues = new object[] { EffectTypes.Damage, EffectTypes.PeriodicDamage }, Group="General" },

            new PropertyMetadata { Name = "MissileTimeSec", DisplayName = "Missile Time (sec)", Description = "If this damage or heal effect shoots a missile, the travel time for the missile before it will hit and do its effect and trigger any associated procs. For Periodic effects, each tick will fire a missile with this travel time.", Type = typeof(FormulaJson), DependsOnProperty = "Type", DependsOnValues = new object[] { EffectTypes.Damage, EffectTypes.PeriodicDamage, EffectTypes.Heal, EffectTypes.PeriodicHeal }, Group="General" },
            new PropertyMetadata { Name = "MissileSpeed", DisplayName = "Missile Speed (yds/sec)", Description = "If this damage or heal effect shoots a missile, the missile speed in yards per second. For Periodic effects, each tick will fire a missile with this speed.", Type = typeof(FormulaJson), DependsOnProperty = "Type", DependsOnValues = new object[] { EffectTypes.Damage, EffectTypes.PeriodicDamage, EffectTypes.Heal, EffectTypes.PeriodicHeal }, Group="General" },
            new PropertyMetadata { Name = "DistinctMissiles", DisplayName = "Distinct Missiles?", Description = "For AoE spells, the default behavior is to shoot one missile that splashes off the main target. Set Distinct Missiles to true to fire a distinct missile at each target instead.", Type = typeof(bool), DependsOnProperty = "Type", DependsOnValues = new object[] { EffectTypes.Damage, EffectTypes.PeriodicDamage, EffectTypes.Heal, EffectTypes.PeriodicHeal }, Group="General" },
            new PropertyMetadata { Name = "CalculateOnImpact", DisplayName = "Calculate on Impact?", Description = "Most spells calculate the outcome before the missile is launched. Turn this on for rare cases where it is calculated on impact (Frost Mages).", Type = typeof(bool), DependsOnProperty = "Type", DependsOnValues = new object[] { EffectTypes.Damage, EffectTypes.PeriodicDamage, EffectTypes.Heal, EffectTypes.PeriodicHeal }, Group="General" },

            new PropertyMetadata { Name = "IsOffHand", DisplayName = "Off Hand?", Description = "If true, this damage effect is considered off-hand damage, which can impact things like which procs get associated with this effect.", Type = typeof(bool), DependsOnProperty = "Type", DependsOnValues = new object[] { EffectTypes.Damage, EffectTypes.PeriodicDamage }, Group="General" },
            new PropertyMetadata { Name = "IsAutoAttack", DisplayName = "Auto Attack?", Description = "If true, this is classified as an auto attack, and can be targeted by procs that only happen on auto attack.", Type = typeof(bool), DependsOnProperty = "Type", DependsOnValues = new object[] { EffectTypes.Damage }, Group="General" },
            new PropertyMetadata { Name = "IsWeaponAttack", DisplayName = "Weapon Attack?", Description = "If true, this damage effect is considered a weapon attack, which can impact things like which procs get associated with this effect.", Type = typeof(bool), DependsOnProperty = "Type", DependsOnValues = new object[] { EffectTypes.Damage, EffectTypes.PeriodicDamage }, Group="General" },
            new PropertyMetadata { Name = "SplitsDamage", DisplayName = "Splits Damage?", Description = "If true, the damage formula for this AoE damage effect is total damage, and it is split evenly with all targets hit.", Type = typeof(bool), DependsOnProperty = "Type", DependsOnValues = new object[] { EffectTypes.Damage, EffectTypes.PeriodicDamage }, Group="General" },
            new PropertyMetadata { Name = "SplitsHealing", DisplayName = "Splits Healing?", Description = "If true, the healing formula for this AoE heal effect is total healing, and it is split evenly with all targets hit.", Type = typeof(bool), DependsOnProperty = "Type", DependsOnValues = new object[] { EffectTypes.Heal, EffectTypes.PeriodicHeal }, Group="General" },

            new PropertyMetadata { Name = "DurationSec", DisplayName = "Duration (sec)", Description = "Duration is used by many effect types: buff duration, buff extend duration, cooldown modification, etc.", Type = typeof(FormulaJson), DependsOnProperty = "Type", DependsOnValues = new object[] { EffectTypes.Buff, EffectTypes.ExtendBuff, EffectTypes.ExtendDot, EffectTypes.ExtendHot, EffectTypes.ExtendPet, EffectTypes.ModifyCooldown, EffectTypes.PeriodicDamage, EffectTypes.IgnoreDamage, EffectTypes.SummonPet, EffectTypes.SpawnNpc, EffectTypes.Timer, EffectTypes.PeriodicHeal, EffectTypes.Shield }, Group="General" },

            new PropertyMetadata { Name = "Ticks", DisplayName = "Tick Count", Description = "Number of times that this effect should tick. Alternative to specifying a Duration.", Type = typeof(FormulaJson), DependsOnProperty = "Type", DependsOnValues = new object[] { EffectTypes.PeriodicDamage, EffectTypes.Timer, EffectTypes.PeriodicHeal }, Group="General" },
            new PropertyMetadata { Name = "IntervalSec", DisplayName = "Interval (sec)", Description = "The time between ticks. If not specified, will tick only once at the end of the Duration.", Type = typeof(FormulaJson), DependsOnProperty = "Type", DependsOnValues = new object[] { EffectTypes.PeriodicDamage, EffectTypes.Timer, EffectTypes.PeriodicHeal }, Group="General" },
            new PropertyMetadata { Name = "FirstIntervalSec", DisplayName = "First Interval (sec)", Description = "The time until the first tick of this Periodic effect. It is rare that this would be different than the regular interval.", Type = typeof(FormulaJson), DependsOnProperty = "IntervalSec", Group="General" },
            new PropertyMetadata { Name = "SnapshotInterval", DisplayName = "Snapshot Interval?", Description = "If true, snapshot the interval on application/refresh, don't dynamically calculate the next interval after each tick.", Type = typeof(bool), DependsOnProperty = "IntervalSec", Group="General" },
            new PropertyMetadata { Name = "PeriodicRefreshType", DisplayName = "Periodic Refresh Type", Description = "Different Periodic effects refresh themselves with different rules. '30% Rule' is how most new DoTs work. 'Legacy' is the next most common, will append the new duration after the next already-scheduled tick. 'Extend' will extend the duration from the time of refresh without doing anything else special. 'Stack' will only increase stack on refresh, not modify tick or duration. 'Restart' essentially means it can't be refreshed, will completely restart the DoT on refresh.", Type = typeof(PeriodicRefreshTypes), DependsOnProperty = "Type", DependsOnValues = new object[] { EffectTypes.PeriodicDamage, EffectTypes.PeriodicHeal, EffectTypes.Timer }, Group="General" },
            new PropertyMetadata { Name = "PartialTick", DisplayName = "Partial Tick?", Description = "If true, do a partial tick at the end if the duration is too short to fit another full tick. This is almost always true for 30% rule refreshing.", Type = typeof(bool), DependsOnProperty = "Type", DependsOnValues = new object[] { EffectTypes.Timer, EffectTypes.PeriodicDamage, EffectTypes.PeriodicHeal }, Group="General" },
            new PropertyMetadata { Name = "TickImmediately", DisplayName = "Tick Immediately?", Description = "If true, do a tick immediately when the timer or periodic effect starts. This immediate tick does not interact with the tick schedule or other properties in any way.", Type = typeof(bool), DependsOnProperty = "Type", DependsOnValues = new object[] { EffectTypes.Timer, EffectTypes.PeriodicDamage, EffectTypes.PeriodicHeal }, Group="General" },
            new PropertyMetadata { Name = "SnapshotDamage", DisplayName = "Snapshot Damage/Healing?", Description = "If true, snapshot tick damage or healing when the DoT/HoT is applied or refreshed.", Type = typeof(bool), DependsOnProperty = "Type", DependsOnValues = new object[] { EffectTypes.PeriodicDamage, EffectTypes.PeriodicHeal }, Group="General" },
            new PropertyMetadata { Name = "AppendDamage", DisplayName = "Append Damage/Healing?", Description = "If true, when a periodic effect is refreshed, any remaining damage/healing of the clipped effect is distributed over the ticks of the new effect. This is rare, and will implicitly snapshot the tick damage/healing on apply/refresh (otherwise this mode doesn't really work).", Type = typeof(bool), DependsOnProperty = "Type", DependsOnValues = new object[] { EffectTypes.PeriodicDamage, EffectTypes.PeriodicHeal }, Group="General" },

            new PropertyMetadata { Name = "IsDebuff", DisplayName = "Debuff?", Description = "True if this is a debuff applied to the current target rather than a buff applied to the player.", Type = typeof(bool), DependsOnProperty = "Type", DependsOnValues = new object[] { EffectTypes.Buff }, Group="General" },
            new PropertyMetadata { Name = "IsAllyBuff", DisplayName = "Ally Buff?", Description = "True if this is a buff applied to the currently targeted (non-pet) ally rather than a buff applied to the player. Not that common.", Type = typeof(bool), DependsOnProperty = "Type", DependsOnValues = new object[] { EffectTypes.Buff }, Group="General" },
            new PropertyMetadata { Name = "AlwaysOn", DisplayName = "Always On?", Description = "If set for a Buff, this buff is always on and never expires once applied.", Type = typeof(bool), DependsOnProperty = "Type", DependsOnValues = new object[] { EffectTypes.Buff }, Group="General" },
            new PropertyMetadata { Name = "AppendDuration", DisplayName = "Append Duration?", Description = "If true, if this buff is refreshed, the new duration is appended to any current duration.", Type = typeof(bool), DependsOnProperty = "Type", DependsOnValues = new object[] { EffectTypes.Buff }, Group="General" },
            new PropertyMetadata { Name = "ReplaceDuration", DisplayName = "30% Rule?", Description = "If true, if this buff is refreshed, use the 30% rule to extend the duration of the buff.", Type = typeof(bool), DependsOnProperty = "Type", DependsOnValues = new object[] { EffectTypes.Buff }, Group="General" },
            new PropertyMetadata { Name = "FixedDuration", DisplayName = "Fixed Duration?", Description = "If true, if this buff is refreshed, its duration is not extended, but its stack can go up.", Type = typeof(bool), DependsOnProperty = "Type", DependsOnValues = new object[] { EffectTypes.Buff }, Group="General" },
            new PropertyMetadata { Name = "DisableCaching", DisplayName = "Disable Caching?", Description = "If true, nothing that depends on this buff can be cached. Only necessary if the value of this buff at a given stack is not always the same, and not a function of another stat like Mastery that is explicitly referenced in the buff stat's formula. This is rare, and bad for performance. Use as a last resort.", Type = typeof(bool), DependsOnProperty = "Type", DependsOnValues = new object[] { EffectTypes.Buff }, Group="General" },

            new PropertyMetadata { Name = "Value", DisplayName = "Value", Description = "For Save Value effects, the formula for the value to queue when this effect is executed. For Self Damage, the amount of damage to do to yourself.", Type = typeof(FormulaJson), DependsOnProperty = "Type", DependsOnValues = new object[] { EffectTypes.SaveValue, EffectTypes.SelfDamage }, Group="General" },
            new PropertyMetadata { Name = "QueueLength", DisplayName = "Queue Length", Description = "The maximum number of entries to queue up with a Save value effect. 0 means unlimited (more efficient to put a limit if applicable).", Type = typeof(int), DependsOnProperty = "Type", DependsOnValues = new object[] { EffectTypes.SaveValue }, Group="General" },
            new PropertyMetadata { Name = "QueueAge", DisplayName = "Queue Age", Description = "The maximum age of an entry in the queue. Useful to e.g. retain just values from the last 5 seconds.", Type = typeof(FormulaJson), DependsOnProperty = "Type", DependsOnValues = new object[] { EffectTypes.SaveValue }, Group="General" },
            new PropertyMetadata { Name = "QueueSorted", DisplayName = "Queue Sorted Ascending", Description = "If true, becomes a priority queue where the smallest value is always at the head of the queue.", Type = typeof(bool), DependsOnProperty = "Type", DependsOnValues = new object[] { EffectTypes.SaveValue }, Group="General" },
            new PropertyMetadata { Name = "QueueSortedDesc", DisplayName = "Queue Sorted Descending", Description = "If true, becomes a priority queue where the largest value is always at the head of the queue.", Type = typeof(bool), DependsOnProperty = "Type", DependsOnValues = new object[] { EffectTypes.SaveValue }, Group="General" },

            new PropertyMetadata { Name = "MaxExtensions", DisplayName = "Max Extensions", Description = "The maximum number of times that an Extend Buff or DoT effect can extend the associated Buff or Periodic Damage Effect.", Type = typeof(int), DependsOnProperty = "Type", DependsOnValues = new object[] { EffectTypes.ExtendBuff, EffectTypes.ExtendDot, EffectTypes.ExtendHot, EffectTypes.ExtendPet }, Group="General" },
            new PropertyMetadata { Name = "AlignToTick", DisplayName = "Align to Tick", Description = "Some periodic effects, when extended, will round to the nearest tick. e.g. if it is time 10, extend by 5 to end at 15, and the closest tick would happen at time 15.3, extends by 5.3 instead of 5.", Type = typeof(bool), DependsOnProperty = "Type", DependsOnValues = new object[] { EffectTypes.ExtendDot, EffectTypes.ExtendHot }, Group="General" },

            new PropertyMetadata { Name = "StacksConsumed", DisplayName = "Stacks Consumed", Description = "The number of stacks consumed each time a Consume Buff effect occurs. If not specified or zero, the buff is completely removed.", Type = typeof(FormulaJson), DependsOnProperty = "Type", DependsOnValues = new object[] { EffectTypes.ConsumeBuff, EffectTypes.ConsumeDot, EffectTypes.ConsumeHot }, Group="General" },

            new PropertyMetadata { Name = "CooldownCharges", DisplayName = "Charges", Description = "The number of charges to add or remove from a cooldown.", Type = typeof(FormulaJson), DependsOnProperty = "Type", DependsOnValues = new object[] { EffectTypes.ModifyCooldown }, Group="General" },
            new PropertyMetadata { Name = "ModifyDuration", DisplayName = "Modify Duration?", Description = "If true, also modify the total duration of the cooldown (rare). Does nothing if Charges is specified, only works with a Duration modification.", Type = typeof(bool), DependsOnProperty = "Type", DependsOnValues = new object[] { EffectTypes.ModifyCooldown }, Group="General" },

            new PropertyMetadata { Name = "Resource", DisplayName = "Resource", Description = "The type of resource (rage, energy, etc.) for a Resource effect. If the loaded player does not use this resource, then this effect is ignored.", Type = typeof(PowerTypes), DependsOnProperty = "Type", DependsOnValues = new object[] { EffectTypes.Resource }, Group="General", RenderDefault = true },
            new PropertyMetadata { Name = "ResourceAmount", DisplayName = "Resource Amount", Description = "The amount of resource gained from a Resource effect. Use a negative value to consume a resource instead.", Type = typeof(FormulaJson), DependsOnProperty = "Type", DependsOnValues = new object[] { EffectTypes.Resource }, Group="General" },

            new PropertyMetadata { Name = "PetName", DisplayName = "Pet Code Name", Description = "Code name for the pet summoned or dismissed by this effect, needs to match up with an action list in one of the loaded rotations for a simulation. Must be CamelCase, no special characters, start with a letter.", Type = typeof(string), IsIdentifier = true, DependsOnProperty = "Type", DependsOnValues = new object[] { EffectTypes.SummonPet, EffectTypes.DismissPet }, Group="General" },
            new PropertyMetadata { Name = "PetTitle", DisplayName = "Pet Display Name", Description = "Display name for the pet summoned by this spell.", Type = typeof(string), DependsOnProperty = "Type", DependsOnValues = new object[] { EffectTypes.SummonPet }, Group="General" },
            new PropertyMetadata { Name = "SummonCount", DisplayName = "Summon Count", Description = "Some spells summon multiple copies of a pet at once.", Type = typeof(FormulaJson), DependsOnProperty = "Type", DependsOnValues = new object[] { EffectTypes.SummonPet }, Group="General" },
            new PropertyMetadata { Name = "PetTargetingMode", DisplayName = "Pet Targeting Mode", Description = "Most pets follow the master's target. 'Exclusive' is a special mode mainly for Storm, Earth, and Fire. The pet will attack the target closest to the master's target, but will exclude targets already being attacked by the specified friendly units. If there aren't enough targets, then the pet will attack the player's target.", Type = typeof(PetTargetingModes), DependsOnProperty = "Type", DependsOnValues = new object[] { EffectTypes.SummonPet }, Group="General" },
            new PropertyMetadata { Name = "DismissMode", DisplayName = "Dismiss Mode", Description = "Defaults to dismissing all instances of the named pet. Oldest will find the oldest (where 'oldest' means the ones that will expire the soonest) N instances and dismiss them. Random will pick N random pets to dismiss.", Type = typeof(PetDismissModes), DependsOnProperty = "Type", DependsOnValues = new object[] { EffectTypes.DismissPet }, Group="General" },
            new PropertyMetadata { Name = "DismissCount", DisplayName = "Dismiss Count", Description = "If specified (non-zero), only dismiss this many instances of this pet instead of all of them.", Type = typeof(FormulaJson), DependsOnProperty = "Type", DependsOnValues = new object[] { EffectTypes.DismissPet }, Group="General" },

            new PropertyMetadata { Name = "ExclusiveWithPlayer", DisplayName = "Exclusive with Player?", Description = "If true, this pet will not attack the same target as the player.", Type = typeof(bool), DependsOnProperty = "PetTargetingMode", DependsOnValues = new object[] { PetTargetingModes.Exclusive }, Group="General" },
            new PropertyMetadata { Name = "ExclusiveWithPets", DisplayName = "Exclusive with Pets", Description = "A list of pet code names. This pet will not attack the same target that any of these pets are attacking.", Type = typeof(HashSet<string>), IsStringList = true, Autocomplete = "Pet", DependsOnProperty = "PetTargetingMode", DependsOnValues = new object[] { PetTargetingModes.Exclusive }, Group="General" },
            new PropertyMetadata { Name = "PetTargetPriority", DisplayName = "Pet Target Priority", Description = "If the pet targeting mode could result in multiple valid targets, these priority rules are used to choose between them. If no rules are provided, the valid target closest to the master is chosen.", Type = typeof(RotationTargetJson), IsList = true, ListItemTitle = "Rule", CanDisable = true, DependsOnProperty = "Type", DependsOnValues = new object[] { EffectTypes.SummonPet }, Group="General" },

            new PropertyMetadata { Name = "PetHasPower", DisplayName = "Pet Has Resource?", Description = "Set to true if this pet uses a resource for some of its abilities.", Type = typeof(bool), DependsOnProperty = "Type", DependsOnValues = new object[] { EffectTypes.SummonPet }, Group="General" },
            new PropertyMetadata { Name = "PetPowerType", DisplayName = "Pet Power Type", Description = "Type of power used by this pet (e.g. rage, mana, etc.).", Type = typeof(PowerTypes), NullValue = "None", DependsOnProperty = "PetHasPower", DependsOnValues = new object[] { true }, Group="General" },
            new PropertyMetadata { Name = "PetPowerMin", DisplayName = "Pet Min Power", Description = "Minimum amount of power for this pet. This is a fixed quantity, evaluated once before when the pet is summoned.", Type = typeof(FormulaJson), FormulaEvaluation = FormulaEvaluationTypes.Initialize, DependsOnProperty = "PetHasPower", DependsOnValues = new object[] { true }, Group="General" },
            new PropertyMetadata { Name = "PetPowerMax", DisplayName = "Pet Max Power", Description = "Maximum amount of power for this pet. Note that the Max Power stat does not work on pets.", Type = typeof(FormulaJson), FormulaEvaluation = FormulaEvaluationTypes.Initialize, DependsOnProperty = "PetHasPower", DependsOnValues = new object[] { true }, Group="General" },
            new PropertyMetadata { Name = "PetPowerStart", DisplayName = "Pet Starting Power", Description = "Amount of power that the pet has when summoned.", Type = typeof(FormulaJson), FormulaEvaluation = FormulaEvaluationTypes.Initialize, DependsOnProperty = "PetHasPower", DependsOnValues = new object[] { true }, Group="General" },
            new PropertyMetadata { Name = "PetPowerRegenPerSec", DisplayName = "Pet Power Regen/Sec", Description = "Amount of power regenerated every second by this pet.", Type = typeof(FormulaJson), FormulaEvaluation = FormulaEvaluationTypes.Initialize, DependsOnProperty = "PetHasPower", DependsOnValues = new object[] { true }, Group="General" },

            new PropertyMetadata { Name = "PetActionList", DisplayName = "Pet Action List", Description = "The action list that each instance of this pet will use when it is summoned.", Type = typeof(RotationActionListJson), DependsOnProperty = "Type", DependsOnValues = new object[] { EffectTypes.SummonPet }, Group="General" },

            new PropertyMetadata { Name = "NpcName", DisplayName = "NPC Code Name", Description = "Code name for the NPC spawned or despawned by this spell, must be unique from any NPC name in the loaded boss script. Only one instance of an NPC can be spawned at a time.", Type = typeof(string), IsIdentifier = true, DependsOnProperty = "Type", DependsOnValues = new object[] { EffectTypes.SpawnNpc, EffectTypes.DespawnNpc }, Group="General" },
            new PropertyMetadata { Name = "NpcTitle", DisplayName = "NPC Display Name", Description = "Display name for the NPC spawned by this spell.", Type = typeof(string), DependsOnProperty = "Type", DependsOnValues = new object[] { EffectTypes.SpawnNpc }, Group="General" },
            new PropertyMetadata { Name = "NpcIcon", DisplayName = "Icon", Description = "Optional icon to associate to the spawned NPC for display. We suggest the icon of one of the NPC's most recognizable spells.", Type = typeof(string), DependsOnProperty = "Type", DependsOnValues = new object[] { EffectTypes.SpawnNpc }, Group="General" },
            new PropertyMetadata { Name = "NpcSchool", DisplayName = "School", Description = "Optional spell school to associate to the spawned NPC for display, used for coloring.", Type = typeof(SpellSchools), DependsOnProperty = "Type", DependsOnValues = new object[] { EffectTypes.SpawnNpc }, Group="General" },

            new PropertyMetadata { Name = "AllowMultiple", DisplayName = "Allow Multiple?", Description = "Usually a Timer will only have one instance per source that created it, and per unit or target to which it was attached (by default Timers attach themselves to the current actor). Starting the timer again will reset any existing timer. Check this to allow multiple Timer instances to be created and run simultaneously without reseting any already-running timer.", Type = typeof(bool), DependsOnProperty = "Type", DependsOnValues = new object[] { EffectTypes.Timer }, Group="General" },

            new PropertyMetadata { Name = "AttachToUnit", DisplayName = "Attach to Friendly Unit?", Description = "By default, Save Value effects will create a single global value. Check this to save a unique value with the currently active friendly unit (player or pet).", Type = typeof(bool), DependsOnProperty = "Type", DependsOnValues = new object[] { EffectTypes.SaveValue }, Group="General" },
            new PropertyMetadata { Name = "AttachToTarget", DisplayName = "Attach to Target?", Description = "For Timers: by default, Timers will attach to the player or pets. Check this to attach to hostile targets instead. For Save Value effects: by default, Save Value effects will create a single global value. Check this to save a unique value with the current enemy target.", Type = typeof(bool), DependsOnProperty = "Type", DependsOnValues = new object[] { EffectTypes.Timer, EffectTypes.SaveValue }, Group="General" },
            new PropertyMetadata { Name = "AttachToAlly", DisplayName = "Attach to Ally?", Description = "For Timers: by default, Timers will attach to the player or pets. Check this to attach to other allies instead (healing simulation mostly). For Save Value effects: by default, Save Value effects will create a single global value. Check this to save a unique value with the current ally target.", Type = typeof(bool), DependsOnProperty = "Type", DependsOnValues = new object[] { EffectTypes.Timer, EffectTypes.SaveValue }, Group="General" },

            new PropertyMetadata { Name = "PetNames", DisplayName = "Pet Names", Description = "The code names of the pets that should change their targets to the current target. If empty, all pets will change target.", Type = typeof(HashSet<string>), IsStringList = true, Autocomplete = "Pet", DependsOnProperty = "Type", DependsOnValues = new object[] { EffectTypes.SetPetTarget }, Group="General" },

            new PropertyMetadata { Name = "TickAcceleration", DisplayName = "Tick Acceleration", Description = "How much to increase or decrease the tick frequency of the affected periodic damage effects. 1.0 would do nothing, 2.0 would make it tick twice as often, 0.5 would make it tick half as often. Whether this causes more total ticks to happen depends on the kind of DoT.", Type = typeof(FormulaJson), DependsOnProperty = "Type", DependsOnValues = new object[] { EffectTypes.AccelerateDot, EffectTypes.AccelerateHot }, Group="General" },

            new PropertyMetadata { Name = "CastSpellName", DisplayName = "Spell Name", Description = "The spell's cast and/or channel to begin.", Type = typeof(string), Autocomplete = "RealSpell", DependsOnProperty = "Type", DependsOnValues = new object[] { EffectTypes.StartCast }, Group="General" },

            new PropertyMetadata { Name = "SpreadAction", DisplayName = "Spread Action", Description = "'Snapshot' is most common, exactly copies to new target. 'Apply' applies a new DoT/HoT to the new target. 'Execute Spell' executes the entire parent spell on the new target as if it was cast.", Type = typeof(DotSpreadActions), DependsOnProperty = "Type", DependsOnValues = new object[] { EffectTypes.SpreadDot, EffectTypes.SpreadHot }, Group="General" },

            new PropertyMetadata { Name = "IsVirtual", DisplayName = "Virtual?", Description = "A 'virtual' self-damage effect is not 'real' -- it is something that we are using to simplify an implementation without compromising game behavior. Virtual self-damage won't trigger procs, eat up absorbs, etc.", Type = typeof(bool), DependsOnProperty = "Type", DependsOnValues = new object[] { EffectTypes.SelfDamage }, Group="General" },

            new PropertyMetadata { Name = "Stats", DisplayName = "Stats", Description = "The stats that this Buff effect applies.", Type = typeof(BuffStatJson), IsList = true, ListItemTitle = "Stat", DependsOnProperty = "Type", DependsOnValues = new object[] { EffectTypes.Buff } },
            new PropertyMetadata { Name = "MinStacks", DisplayName = "Min Stacks", Description = "The minimum number of stacks for a Buff or Periodic Damage/Heal effect. At the moment this is only evaluated once at the start of the simulation. This is not commonly needed, used mainly for ramping buffs, or special cases where stacks can be removed but only down to a non-zero threshold.", Type = typeof(FormulaJson), FormulaEvaluation = FormulaEvaluationTypes.Initialize, DependsOnProperty = "Type", DependsOnValues = new object[] { EffectTypes.Buff, EffectTypes.PeriodicDamage, EffectTypes.PeriodicHeal }, Group = "Stacking" },
            new PropertyMetadata { Name = "MaxStacks", DisplayName = "Max Stacks", Description = "The maximum number of stacks for a Buff or Periodic Damage/Heal effect. At the moment this is only evaluated once at the start of the simulation.", Type = typeof(FormulaJson), FormulaEvaluation = FormulaEvaluationTypes.Initialize, DependsOnProperty = "Type", DependsOnValues = new object[] { EffectTypes.Buff, EffectTypes.PeriodicDamage, EffectTypes.PeriodicHeal }, Group = "Stacking" },
            new PropertyMetadata { Name = "StartStacks", DisplayName = "Start Stacks", Description = "The starting number of stacks when a Buff or Periodic Damage/Heal effect is applied. Note that for a ramping buff, the stacks will be set to this when refreshed also, since ramping buffs don't really support refreshing.", Type = typeof(FormulaJson), DependsOnProperty = "Type", DependsOnValues = new object[] { EffectTypes.Buff, EffectTypes.PeriodicDamage, EffectTypes.PeriodicHeal }, Group = "Stacking" },
            new PropertyMetadata { Name = "StacksPerApplication", DisplayName = "Stacks per Application", Description = "The number of stacks of a Buff or Periodic Damage/Heal effect that are added each time it is applied or refreshed.", Type = typeof(FormulaJson), DependsOnProperty = "Type", DependsOnValues = new object[] { EffectTypes.Buff, EffectTypes.PeriodicDamage, EffectTypes.PeriodicHeal, EffectTypes.StackBuff }, Group = "Stacking" },
            new PropertyMetadata { Name = "ScalesWithStacks", DisplayName = "Scales with Stacks", Description = "True if a Buff or Periodic Damage/Heal effect's stats/damage should be multiplied by the current stack count.", Type = typeof(bool), DependsOnProperty = "Type", DependsOnValues = new object[] { EffectTypes.Buff, EffectTypes.PeriodicDamage, EffectTypes.PeriodicHeal }, Group = "Stacking" },

            new PropertyMetadata { Name = "IsRamping", DisplayName = "Ramping Buff?", Description = "A ramping buff gains or loses stacks over time, e.g. 'gain a stack every second for 10 seconds'. The amount gained/lost is specified by Stacks per Application, and the starting stack is specified by Min Stacks or Max Stacks depending on the direction.", Type = typeof(bool), DependsOnProperty = "Type", DependsOnValues = new object[] { EffectTypes.Buff }, Group = "Ramping" },
            new PropertyMetadata { Name = "RampPattern", DisplayName = "Ramp Pattern", Description = "How this buff ramps, the default is 'Up', i.e. gains stacks over time. The UpThenDown pattern will create a symmetrical pattern that goes from Min Stacks to Max Stacks and back.", Type = typeof(RampPatterns), DependsOnProperty = "IsRamping", DependsOnValues = new object[] { true }, Group = "Ramping" },
            new PropertyMetadata { Name = "RampDelaySec", DisplayName = "Ramp Delay (sec)", Description = "Amount of time to delay before ramping starts. In other words, the amount of time spent at Min Stacks. For UpThenDown pattern, this delay will also be applied at the peak before it starts ramping down.", Type = typeof(FormulaJson), DependsOnProperty = "IsRamping", DependsOnValues = new object[] { true }, Group = "Ramping" },
            new PropertyMetadata { Name = "RefreshOnRamp", DisplayName = "Refresh on Ramp?", Description = "If true, refresh the buff duration each time it ramps.", Type = typeof(bool), DependsOnProperty = "IsRamping", DependsOnValues = new object[] { true }, Group = "Ramping" },
            new PropertyMetadata { Name = "RampIntervalSec", DisplayName = "Ramp Interval (sec)", Description = "How often a ramping buff gains or loses stacks.", Type = typeof(FormulaJson), DependsOnProperty = "IsRamping", DependsOnValues = new object[] { true }, Group = "Ramping" },

            new PropertyMetadata { Name = "AffectedSpells", DisplayName = "Affected Spells", Description = "If specified, this effect only applies to spells that pass the provided filters.", Type = typeof(SpellFilterJson), DependsOnProperty = "Type", DependsOnValues = new object[] { EffectTypes.Buff, EffectTypes.ConsumeBuff, EffectTypes.ConsumeDot, EffectTypes.ConsumeHot, EffectTypes.ExtendBuff, EffectTypes.ExtendDot, EffectTypes.ExtendHot, EffectTypes.AccelerateDot, EffectTypes.AccelerateHot, EffectTypes.ModifyCooldown, EffectTypes.StackBuff, EffectTypes.StopTimer, EffectTypes.SpreadDot, EffectTypes.SpreadHot } },

            new PropertyMetadata { Name = "Unit", DisplayName = "Unit", Description = "The friendly unit or units that this effect applies to, e.g. a pet could cast a buff that buffs its master instead of itself.", Type = typeof(UnitModes), DependsOnProperty = "Type", DependsOnValues = new object[] { EffectTypes.Buff, EffectTypes.ConsumeBuff, EffectTypes.StackBuff, EffectTypes.Timer, EffectTypes.StopTimer, EffectTypes.Resource, EffectTypes.ModifyCooldown, EffectTypes.ExtendPet }, Group = "Targeting" },
            new PropertyMetadata { Name = "UnitNames", DisplayName = "Pet Names", Description = "The code names of the specific pets to which this effect applies. For Pet Conditional mode, will only try pets of this kind.", Type = typeof(HashSet<string>), IsStringList = true, Autocomplete = "Pet", DependsOnProperty = "Unit", DependsOnValues = new object[] { UnitModes.SpecificPets, UnitModes.MasterAndSpecificPets, UnitModes.PetConditional }, Group = "Targeting" },
            new PropertyMetadata { Name = "UnitPetCondition", DisplayName = "Pet Condition", Description = "Condition used to filter all active pets, return true to allow the pet or false to skip.", Type = typeof(FormulaJson), IsSingleLineFormula = true, DependsOnProperty = "Unit", DependsOnValues = new object[] { UnitModes.PetConditional }, Group = "Targeting" },
            new PropertyMetadata { Name = "Target", DisplayName = "Target", Description = "The target or targets that this effect applies to, e.g. a consume DoT effect could remove DoTs from all targets instead of just the current. For Buff effects, this only applies to debuffs or ally buffs. For Save Value effects, All means that one value is saved for all targets; Current means that a separate value is saved for each target; Specific means that a value is saved only to a specific target.", Type = typeof(TargetModes), DependsOnProperty = "Type", DependsOnValues = new object[] { EffectTypes.Buff, EffectTypes.ExtendBuff, EffectTypes.ConsumeBuff, EffectTypes.ConsumeDot, EffectTypes.ConsumeHot, EffectTypes.ExtendDot, EffectTypes.ExtendHot, EffectTypes.AccelerateDot, EffectTypes.AccelerateHot, EffectTypes.StackBuff, EffectTypes.IgnoreDamage, EffectTypes.Timer, EffectTypes.StopTimer, EffectTypes.PeriodicDamage, EffectTypes.PeriodicHeal, EffectTypes.Shield }, Group = "Targeting" },
            new PropertyMetadata { Name = "TargetName", DisplayName = "Target Name", Description = "The code name of the target to which this effect applies.", Type = typeof(string), DependsOnProperty = "Target", DependsOnValues = new object[] { TargetModes.Specific }, Group = "Targeting" },
            new PropertyMetadata { Name = "TargetMaxTargets", DisplayName = "Max Applications", Description = "The maximum number of units to which this effect can be applied.", Type = typeof(FormulaJson), DependsOnProperty = "Target", DependsOnValues = new object[] { TargetModes.Area }, Group = "Targeting" },
            new PropertyMetadata { Name = "TargetRadiusYd", DisplayName = "Application Radius (yards)", Description = "The radius in yards from the current target to which this effect can be applied.", Type = typeof(FormulaJson), DependsOnProperty = "Target", DependsOnValues = new object[] { TargetModes.Area }, Group = "Targeting" },
            new PropertyMetadata { Name = "TargetAoeMode", DisplayName = "Application AoE Mode", Description = "Custom rules for which and in which order to pick targets for applying this effect in the specified area.", Type = typeof(AoeModes), DependsOnProperty = "Target", DependsOnValues = new object[] { TargetModes.Area }, Group = "Targeting" },
            new PropertyMetadata { Name = "TargetCondition", DisplayName = "Application Condition", Description = "The condition to check on each target to see if this effect should be applied. This must match in addition to whichever AoE mode is chosen.", Type = typeof(FormulaJson), IsSingleLineFormula = true, DependsOnProperty = "Target", DependsOnValues = new object[] { TargetModes.Area }, Group = "Targeting" },
            new PropertyMetadata { Name = "TargetAoeBuffs", DisplayName = "Application AoE Buffs", Description = "For Buff Then XXX mode. Will favor targets without these buffs, or with little time remaining.", Type = typeof(List<string>), IsStringList = true, Autocomplete = "Spell", DependsOnProperty = "TargetAoeMode", DependsOnValues = new object[] { AoeModes.BuffThenSmart, AoeModes.BuffThenMostInjured, AoeModes.BuffThenClosest }, Group = "Targeting" },
            new PropertyMetadata { Name = "TargetAoeHots", DisplayName = "Application AoE HoTs/DoTs", Description = "For Buff Then XXX mode. Will favor targets without these HoTs/DoTs, or with little time remaining.", Type = typeof(List<string>), IsStringList = true, Autocomplete = "Spell", DependsOnProperty = "TargetAoeMode", DependsOnValues = new object[] { AoeModes.BuffThenSmart, AoeModes.BuffThenMostInjured, AoeModes.BuffThenClosest }, Group = "Targeting" },
            new PropertyMetadata { Name = "TargetOnlySecondaryTargets", DisplayName = "Apply Only to Secondary Targets?", Description = "If true, this will not affect the primary target, only secondary targets.", Type = typeof(bool), DependsOnProperty = "Target", DependsOnValues = new object[] { TargetModes.Area }, Group = "Targeting" },
            new PropertyMetadata { Name = "TargetCenterOnSelf", DisplayName = "Apply Centered on Self?", Description = "If true and the application AoE mode relies on distance, will be distance from self rather than current target.", Type = typeof(bool), DependsOnProperty = "Target", DependsOnValues = new object[] { TargetModes.Area }, Group = "Targeting" },

            new PropertyMetadata { Name = "MaxTargets", DisplayName = "Max Targets", Description = "The maximum number of targets that an effect can hit. Set to -1 to indicate unlimited targets. If AoE mode is Chain and this is -1, will chain until it can't find another target to hit.", Type = typeof(FormulaJson), DependsOnProperty = "Type", DependsOnValues = new object[] { EffectTypes.Damage, EffectTypes.PeriodicDamage, EffectTypes.SpreadDot, EffectTypes.SpreadHot, EffectTypes.Heal, EffectTypes.PeriodicHeal }, Group = "Targeting" },
            new PropertyMetadata { Name = "RadiusYd", DisplayName = "Radius (yards)", Description = "The radius in yards for an AoE Damage or Heal effect, or for a Spread DoT effect. If AoE mode is Chain, this is how far it can jump between targets.", Type = typeof(FormulaJson), DependsOnProperty = "Type", DependsOnValues = new object[] { EffectTypes.Damage, EffectTypes.PeriodicDamage, EffectTypes.SpreadDot, EffectTypes.SpreadHot, EffectTypes.Heal, EffectTypes.PeriodicHeal }, Group = "Targeting" },
            new PropertyMetadata { Name = "AoeMode", DisplayName = "AoE Mode", Description = "Most AoE is centered on the current target. Chain is for things like chain lightning, by default it will chain and hit up to Max Targets and never hop further than Radius to find a new target, never hitting a target more than once.", Type = typeof(AoeModes), DependsOnProperty = "Type", DependsOnValues = new object[] { EffectTypes.Damage, EffectTypes.PeriodicDamage, EffectTypes.Heal, EffectTypes.PeriodicHeal }, Group = "Targeting" },
            new PropertyMetadata { Name = "AoeCondition", DisplayName = "AoE Condition", Description = "Each target within the AoE range is checked with this condition to determine if the AoE hits that target or not.", Type = typeof(FormulaJson), IsSingleLineFormula = true, DependsOnProperty = "Type", DependsOnValues = new object[] { EffectTypes.Damage, EffectTypes.PeriodicDamage, EffectTypes.Heal, EffectTypes.PeriodicHeal }, Group = "Targeting" },
            new PropertyMetadata { Name = "CanChainBack", DisplayName = "Can Chain Back?", Description = "If true, damage can chain back to targets that have already been hit.", Type = typeof(bool), DependsOnProperty = "AoeMode", DependsOnValues = new object[] { AoeModes.Chain }, Group = "Targeting" },
            new PropertyMetadata { Name = "AoeBuffs", DisplayName = "AoE Buffs", Description = "For Buff Then XXX mode. Will favor targets without these buffs, or with little time remaining.", Type = typeof(List<string>), IsStringList = true, Autocomplete = "Spell", DependsOnProperty = "AoeMode", DependsOnValues = new object[] { AoeModes.BuffThenSmart, AoeModes.BuffThenMostInjured, AoeModes.BuffThenClosest }, Group = "Targeting" },
            new PropertyMetadata { Name = "AoeHots", DisplayName = "AoE HoTs/DoTs", Description = "For Buff Then XXX mode. Will favor targets without these HoTs/DoTs, or with little time remaining.", Type = typeof(List<string>), IsStringList = true, Autocomplete = "Spell", DependsOnProperty = "AoeMode", DependsOnValues = new object[] { AoeModes.BuffThenSmart, AoeModes.BuffThenMostInjured, AoeModes.BuffThenClosest }, Group = "Targeting" },
            new PropertyMetadata { Name = "OnlySecondaryTargets", DisplayName = "Only Secondary Targets", Description = "If true, this Damage or Heal effect will not hit the primary target, only secondary targets.", Type = typeof(bool), DependsOnProperty = "Type", DependsOnValues = new object[] { EffectTypes.Damage, EffectTypes.PeriodicDamage, EffectTypes.Heal, EffectTypes.PeriodicHeal }, Group = "Targeting" },
            new PropertyMetadata { Name = "CenterOnSelf", DisplayName = "Center on Self?", Description = "If true and the AoE mode depends on distance, will be distance from self rather than the current target.", Type = typeof(bool), DependsOnProperty = "Type", DependsOnValues = new object[] { EffectTypes.Damage, EffectTypes.PeriodicDamage, EffectTypes.Heal, EffectTypes.PeriodicHeal }, Group = "Targeting" },
            new PropertyMetadata { Name = "SpreadMode", DisplayName = "Spread Mode", Description = "'Best' will spread to the best targets within the specified range, favoring targets without the DoT first, then targets with the smallest DoT, in order by proximity to current target. 'Random' will randomly choose targets within range with no or a smaller DoT of the same kind. 'Clear or Stack' will first try to spread to any target without the DoT. If none found, will add one stack to the current target. 'Clear or Refresh' will first try to spread to any target without the DoT. If none found, will use Apply (refresh) mode on the best target with the DoT.", Type = typeof(DotSpreadModes), DependsOnProperty = "Type", DependsOnValues = new object[] { EffectTypes.SpreadDot, EffectTypes.SpreadHot }, Group = "Targeting" },
            new PropertyMetadata { Name = "CanSpreadToSource", DisplayName = "Can Spread to Source?", Description = "If true, can spread to the target with the source DoT as well. Really only makes sense if Spread Action is Apply or Execute Spell.", Type = typeof(bool), DependsOnProperty = "Type", DependsOnValues = new object[] { EffectTypes.SpreadDot, EffectTypes.SpreadHot }, Group = "Targeting" },

            new PropertyMetadata { Name = "CooldownSec", DisplayName = "Cooldown (sec)", Description = "Some effects can only occur so often.", Type = typeof(FormulaJson), Group="Miscellaneous" },
            new PropertyMetadata { Name = "MaxCharges", DisplayName = "Cooldown Charges", Description = "Some cooldowns have more than one charge that cool down serially. Only used if Cooldown is specified.", Type = typeof(FormulaJson), FormulaEvaluation = FormulaEvaluationTypes.Initialize, DependsOnProperty = "CooldownSec", Group="Miscellaneous" },
            new PropertyMetadata { Name = "SnapshotCooldown", DisplayName = "Snapshot Cooldown?", Description = "If true, haste changes while the cooldown is running will not change it. This is rare now, but can greatly improve performance with minimal impact in some cases.", Type = typeof(bool), DependsOnProperty = "CooldownSec", Group="Miscellaneous" },
            new PropertyMetadata { Name = "ExecuteCondition", DisplayName = "Execute Condition", Description = "An extra condition that must be met in order to execute this effect, e.g. the DoT effect from Chi Explosion only happens if at least 2 chi was spent. This condition is usually only necessary for unique or complicated cases.", Type = typeof(FormulaJson), IsSingleLineFormula = true, Group="Miscellaneous" },
            new PropertyMetadata { Name = "DisableProcs", DisplayName = "Disable Procs?", Description = "If true, no procs can trigger from this effect unless they specifically whitelist this spell/effect by name.", Type = typeof(bool), Group="Miscellaneous" },
            new PropertyMetadata { Name = "TriggersFrom", DisplayName = "Triggers", Description = "If specified, this effect triggers from these game events (e.g. this effect triggers when another spell hits). Any effect with its own triggers is ONLY caused by these events, and is not executed when the parent spell is cast or triggered.", Type = typeof(ProcTriggerJson), IsList = true, ListItemTitle = "Trigger" },
        } };

        /// <summary>
        /// Resolves the school to use, in order: the effect's override, then the effect's own
        /// school, then the caller's spell school. SpellSchools.None at each level means "not set",
        /// so it falls through to the next.
        /// </summary>
        public SpellSchools GetSchool(SpellSchools spellSchool)
        {
            // For example, with SchoolOverride None, School Fire and spellSchool Frost, the second
            // test returns Fire. If School is also None, Frost is returned. If spellSchool is None
            // too, None comes back unchanged.
            if (SchoolOverride != SpellSchools.None) return SchoolOverride;
            if (School != SpellSchools.None) return School;
            return spellSchool;
        }

        /// <summary>
        /// Only TriggersFrom is initialised here. Every other list, set and formula field starts
        /// null, and every enum and number field starts at its default value until input assigns
        /// it.
        /// </summary>
        public EffectJson() {
            // Initialises TriggersFrom to an empty list, so code that reads it does not need a
            // null check unless the input replaces it with null.
            TriggersFrom = new List<ProcTriggerJson>(); // Everyone gets a list, even if it's empty
        }

        /// <summary>
        /// Yields zero or more messages describing problems. The first yielded item is whatever
        /// ValidateObject returns, which may itself be null or empty, so callers must tolerate that
        /// entry. Because this is an iterator, nothing runs until the sequence is enumerated.
        /// </summary>
        public IEnumerable<string> ValidateAll(bool create) {
            // Normal validation
            yield return InputJsonUtility.ValidateObject(Metadata, this, create);

            // Special validations for creator
            if (!create)
            {
                // Per-type required fields. A null FormulaJson means "not specified" throughout
                // these checks, so an explicit formula evaluating to zero still passes.
                switch (Type)
                {
                    // Each test in a case yields on its own, so one Damage effect can produce up
                    // to four messages here. For example, Damage null, MaxTargets set with
                    // RadiusYd null, CenterOnSelf true and AoeMode Smart yield all four.
                    case EffectTypes.Damage:
                        // Many messages start with Metadata.Title, so this one reads "Effect
                        // Damage formula is required for effects of Type Damage."
                        if (Damage == null) yield return Metadata.Title + " Damage formula is required for effects of Type Damage.";
                        // Max Targets without a radius has no area to pick secondary targets from,
                        // so AoE damage needs both.
                        if (MaxTargets != null && RadiusYd == null) yield return Metadata.Title + " Radius (yards) is required for Damage effects with Max Targets set (AoE damage).";
                        // Both ways of asking for self-centered damage are rejected: the AoE mode
                        // value and the separate Center on Self flag.
                        if (AoeMode == AoeModes.CenterOnSelf || CenterOnSelf) yield return "Center on Self AoE mode is not yet implemented for damage effects. Center on Target is usually sufficient for now.";
                        // This check exists only in the Damage case, so a Heal effect with
                        // AoeModes.Smart passes.
                        if (AoeMode == AoeModes.Smart) yield return "Smart AoE mode is only relevant for heals.";
                        break;
                    // Healing here mirrors the Damage case, with the same
                    // MaxTargets-without-radius rule, but there is no AoE mode check for heals.
                    case EffectTypes.Heal:
                        if (Healing == null) yield return Metadata.Title + " Healing formula is required for effects of Type Heal.";
                        if (MaxTargets != null && RadiusYd == null) yield return Metadata.Title + " Radius (yards) is required for Heal effects with Max Targets set (AoE healing).";
                        break;
                    case EffectTypes.Shield:
                        // A shield needs an amount to absorb and a lifetime; one combined message
                        // covers either field being missing.
                        if (Healing == null || DurationSec == null) yield return "Healing formula and Duration are required for effects of type Shield.";
                        break;
                    // The Buff case checks the ramp interval, the duration-or-always-on rule, the
                    // refresh-flag count and the debuff/ally-buff clash, each independently. A
                    // single Buff can therefore yield up to four messages.
                    case EffectTypes.Buff:
                        // A ramping buff changes stacks on a schedule, so it cannot run without an
                        // interval.
                        if (IsRamping && RampIntervalSec == null) yield return Metadata.Title + " Ramp Interval is required for Ramping Buff effects.";
                        // For example, AlwaysOn false with DurationSec null yields this message.
                        // AlwaysOn true with DurationSec null passes.
                        if (!AlwaysOn && DurationSec == null) yield return Metadata.Title + " Duration is required if Always On is not specified.";
                        // Counts the refresh flags that are switched on. More than one is
                        // contradictory; zero is allowed. For example, Append Duration plus Fixed
                        // Duration gives a count of 2 and is rejected.
                        int refreshTypes = 0;
                        if (AppendDuration) refreshTypes++;
                        if (ReplaceDuration) refreshTypes++;
                        if (FixedDuration) refreshTypes++;
                        if (refreshTypes > 1) yield return "Buffs can use only one of Append Duration, 30% Rule, or Fixed Duration.";
                        if (IsDebuff && IsAllyBuff) yield return "A Buff cannot both be a debuff and an ally buff. Pick one.";
                        break;
                    // Extending a buff needs a length to add. The DoT, HoT and Pet extend types
                    // get the same rule in the second switch instead of here.
                    case EffectTypes.ExtendBuff:
                        if (DurationSec == null) yield return Metadata.Title + " Duration is required for Extend Buff effects.";
                        break;
                    // Only StacksPerApplication is checked. A StackBuff with no AffectedSpells or
                    // Unit still passes.
                    case EffectTypes.StackBuff:
                        if (StacksPerApplication == null) yield return Metadata.Title + " Stacks per Application is required for Stack Buff effects.";
                        break;
                    // PeriodicDamage and PeriodicHeal get only their amount formula checked here.
                    // Their scheduling rules come from the shared periodic block that follows.
                    case EffectTypes.PeriodicDamage:
                        // The Type test repeats the case label, so it is always true here.
                        if (Type == EffectTypes.PeriodicDamage && Damage == null) yield return Metadata.Title + " Damage formula is required for effects of Type Periodic Damage.";
                        break;
                    case EffectTypes.PeriodicHeal:
                        if (Type == EffectTypes.PeriodicHeal && Healing == null) yield return Metadata.Title + " Healing formula is required for effects of Type Periodic Heal.";
                        break;
                }

                // Timers share the periodic scheduling rules with periodic damage and heal
                // effects, so all three are checked together.
                if (Type == EffectTypes.Timer || Type == EffectTypes.PeriodicHeal || Type == EffectTypes.PeriodicDamage)
                {
                    // As a worked case, a PeriodicDamage with Ticks 5, IntervalSec 2, no
                    // DurationSec and Legacy refresh passes every test in this block. Switching
                    // the refresh type to Extend yields two messages: one for the tick count and
                    // one for the missing explicit Duration.
                    if (PeriodicRefreshType == PeriodicRefreshTypes.None) yield return Metadata.Title + " Periodic Refresh Type is required for effects of Type Periodic Damage/Heal and Timers.";
                    // Without a Duration, the length has to come from Ticks times Interval. For
                    // example, 5 ticks at a 2 second interval covers 10 seconds.
                    if (DurationSec == null && (Ticks == null || IntervalSec == null)) yield return "If no Duration is provided for a Periodic effect, both Tick Count and Interval must be specified.";
                    // Extend and Replace (the 30% rule) refresh from a duration, so they cannot be
                    // combined with a tick count.
                    if (Ticks != null && (PeriodicRefreshType == PeriodicRefreshTypes.Extend || PeriodicRefreshType == PeriodicRefreshTypes.Replace)) yield return "If a Tick Count is provided for a Periodic effect, you cannot use the Extend or 30% Rule refresh types. You must use a Duration instead.";
                    // This stands apart from the Duration and Ticks rules. A First Interval on its
                    // own yields this message even when DurationSec is set.
                    if (FirstIntervalSec != null && IntervalSec == null) yield return "If a First Interval is provided for a Periodic effect, you must also provide an Interval.";
                    // Any missile setting together with Calculate on Impact is rejected for
                    // periodic effects.
                    if ((MissileTimeSec != null || MissileSpeed != null) && CalculateOnImpact) yield return "Periodic Effects that launch missiles that calculate on impact are not currently supported. Try a timer instead.";
                    // This condition is a subset of the previous one, so these inputs also produce
                    // that earlier message.
                    if ((MissileTimeSec != null || MissileSpeed != null) && (CalculateOnImpact && DistinctMissiles)) yield return "Using Calculate on Impact and Distinct Missiles at the same time is not currently supported.";
                    // A partial tick is the remainder of a Duration that is not a whole multiple
                    // of the interval, so it needs an explicit Duration.
                    if (PartialTick && DurationSec == null) yield return "If Partial Ticks are allowed, you must have an explicit Duration.";
                    // When DurationSec and IntervalSec are both null, the Tick Count message above
                    // also fires, so that input yields at least two messages from this block.
                    if (DurationSec == null && IntervalSec == null) yield return "A Periodic effect must have either a duration or interval specified.";
                    // For example, Legacy with IntervalSec 2 but neither DurationSec nor Ticks
                    // yields this message and the earlier Tick Count and Interval message.
                    if (PeriodicRefreshType == PeriodicRefreshTypes.Legacy && DurationSec == null && Ticks == null) yield return "Legacy refresh type requires either an explicit Duration or Tick Count.";
                    // Both Extend and Replace fail here when DurationSec is null, independently of
                    // the earlier check that forbids Ticks with these modes.
                    if ((PeriodicRefreshType == PeriodicRefreshTypes.Replace || PeriodicRefreshType == PeriodicRefreshTypes.Extend) && DurationSec == null) yield return "Extend and 30% Rule refresh type requires an explicit Duration.";
                }

                // A second per-type pass for effect types that the first switch does not cover.
                switch (Type)
                {
                    // ExtendDot, ExtendHot and ExtendPet share one message. ExtendBuff was already
                    // handled in the first switch, and none of these four types is a case in both
                    // switches.
                    case EffectTypes.ExtendDot:
                    case EffectTypes.ExtendHot:
                    case EffectTypes.ExtendPet:
                        if (DurationSec == null) yield return Metadata.Title + " Duration is required for Extend DoT/HoT/Pet effects.";
                        break;
                    // A null MaxTargets, a null RadiusYd or SpreadMode None each alone triggers
                    // the single combined message. A Spread effect with all three missing still
                    // yields only one message.
                    case EffectTypes.SpreadDot:
                    case EffectTypes.SpreadHot:
                        // Spreading needs a target count, a search radius and a mode. One message
                        // covers any of the three being missing.
                        if (MaxTargets == null || RadiusYd == null || SpreadMode == DotSpreadModes.None) yield return Metadata.Title + " Max Targets, Radius (yards), and Spread Mode must be set for effects of type Spread DoT/HoT.";
                        break;
                    case EffectTypes.ModifyCooldown:
                        // Either a time change or a charge change is enough for a Modify Cooldown
                        // effect; both may be set.
                        if (DurationSec == null && CooldownCharges == null) yield return Metadata.Title + " Either Duration or Charges is required for Modify Cooldown effects.";
                        break;
                    case EffectTypes.Resource:
                        // For example, Resource set but ResourceAmount null yields the message, as
                        // does a ResourceAmount with Resource None. Only both present passes.
                        if (Resource == PowerTypes.None || ResourceAmount == null) yield return Metadata.Title + " Resource and Resource Amount must be set for effects of type Resource.";
                        break;
                    case EffectTypes.SummonPet:
                        // Null and empty strings both fail, and either missing name alone is
                        // enough to yield the one combined message.
                        if (string.IsNullOrEmpty(PetName) || string.IsNullOrEmpty(PetTitle)) yield return Metadata.Title + " Pet Name and Pet Title must be set for effects of type Summon Pet.";
                        // This check runs only when PetHasPower is true. A pet without a resource
                        // skips it, whatever PetPowerType holds.
                        if (PetHasPower && (PetPowerType == PowerTypes.None || PetPowerMax == null)) yield return "If a pet has a resource, you must specify a type and maximum amount of power.";
                        // The action list is null-checked before its members are read, and only a
                        // non-pre-fight Auto list is accepted.
                        if (PetActionList == null || PetActionList.Type != RotationActionListTypes.Auto || PetActionList.IsPreFight) yield return "A pet must have an action list of type 'Auto', not flagged as pre-fight.";
                        break;
                    case EffectTypes.DismissPet:
                        // Only PetName is needed to dismiss. DismissCount and DismissMode may stay
                        // unset.
                        if (string.IsNullOrEmpty(PetName)) yield return Metadata.Title + " Pet Name is required for effects of type Dismiss Pet.";
                        break;
                    case EffectTypes.IgnoreDamage:
                        // IgnoreDamage needs only a duration. Metadata also lists Target for this
                        // type, but nothing here checks it.
                        if (DurationSec == null) yield return Metadata.Title + " Duration is required for effects of type Ignore Damage.";
                        break;
                    case EffectTypes.SelfDamage:
                        // SelfDamage and SaveValue both require Value, in separate cases with
                        // their own messages.
                        if (Value == null) yield return Metadata.Title + " Value is required for effects of type Self Damage.";
                        break;
                    case EffectTypes.SaveValue:
                        // A SaveValue effect can yield up to three messages from this case:
                        // missing Value, Queue Age with sorting, and more than one attach flag.
                        if (Value == null) yield return Metadata.Title + " Value is required for effects of type Save Value.";
                        // A Queue Age limit and sorting are mutually exclusive for a Save Value
                        // effect.
                        if (QueueAge != null && (QueueSorted || QueueSortedDesc)) yield return "A Save Value effect cannot use the Queue Age property and be sorted.";
                        // Passes when at most one of the three attach flags is set; any pair of
                        // them fails.
                        if ((AttachToUnit && AttachToTarget) || (AttachToUnit && AttachToAlly) || (AttachToTarget && AttachToAlly)) yield return "A Save Value effect can be attached to a friendly unit (player or pet), or an ally, or an enemy target (or none), but you can only choose one option.";
                        break;
                    case EffectTypes.SpawnNpc:
                        // SpawnNpc requires both names. DespawnNpc, below, needs only the code
                        // name.
                        if (string.IsNullOrEmpty(NpcName) || string.IsNullOrEmpty(NpcTitle)) yield return Metadata.Title + " NPC Code Name and NPC Display Name must be set for effects of type Spawn NPC.";
                        break;
                    case EffectTypes.DespawnNpc:
                        if (string.IsNullOrEmpty(NpcName)) yield return Metadata.Title + " NPC Code Name must be set for effects of type Despawn NPC.";
                        break;
                    // This case reads TriggersFrom only for Duplicate effects. Other types may
                    // have an empty trigger list.
                    case EffectTypes.Duplicate:
                        // A Duplicate copies whatever triggers it, so it needs at least one
                        // trigger of its own. A null list counts the same as an empty one.
                        if (TriggersFrom == null || TriggersFrom.Count == 0) yield return "A Duplicate Effect must have a trigger defined directly on it. It will duplicate whatever triggers it.";
                        break;
                    case EffectTypes.StartCast:
                        // Null and empty spell names both fail. Nothing here checks that the name
                        // refers to a known spell.
                        if (string.IsNullOrEmpty(CastSpellName)) yield return "Spell Name is required for Start Cast Effects.";
                        break;
                }

                // A null UnitNames counts as empty. A Specific Pets mode with no names would leave
                // no pets to apply to.
                if ((Type == EffectTypes.Buff || Type == EffectTypes.ConsumeBuff || Type == EffectTypes.StackBuff) && (Unit == UnitModes.SpecificPets || Unit == UnitModes.MasterAndSpecificPets) && (UnitNames?.Count ?? 0) == 0) yield return Metadata.Title + " Pet Names is required for effects with Unit mode set to Specific Pets or Master and Specific Pets.";
                // This check is the PetConditional counterpart of the Pet Names check above and
                // covers the same three Buff-family types. It only checks that a condition formula
                // is present, not what the formula contains.
                if ((Type == EffectTypes.Buff || Type == EffectTypes.ConsumeBuff || Type == EffectTypes.StackBuff) && (Unit == UnitModes.PetConditional && UnitPetCondition == null)) yield return Metadata.Title + " Pet Condition is required for effects with Unit mode set to Pet Conditional.";

                // These are the effect types that can address a named target; Specific mode needs
                // that name to be set.
                switch (Type)
                {
                    // The ten types listed here share one rule. When Target is Specific,
                    // TargetName must be a non-empty string, and any other Target mode skips the
                    // check.
                    case EffectTypes.Buff:
                    case EffectTypes.ConsumeBuff:
                    case EffectTypes.ExtendBuff:
                    case EffectTypes.StackBuff:
                    case EffectTypes.ConsumeDot:
                    case EffectTypes.ExtendDot:
                    case EffectTypes.ConsumeHot:
                    case EffectTypes.ExtendHot:
                    case EffectTypes.Timer:
                    case EffectTypes.StopTimer:
                        // For example, a Timer with Target Specific and TargetName "" yields this
                        // message. The same Timer with Target set to Area passes.
                        if (Target == TargetModes.Specific && string.IsNullOrEmpty(TargetName)) yield return Metadata.Title + " Target Name is required for effects with Target mode set to Specific.";
                        break;
                }
            }
        }

        /// <summary>
        /// Concatenation treats a null Name as empty, so an unnamed effect gives the type's display
        /// text followed by a single trailing space.
        /// </summary>
        public override string ToString()
        {
            // Used for display and debugging. Name may be null for effects that take their
            // identity from the parent spell, which leaves only the type text.
            return Type.ToDisplayText() + " " + Name;
        }
    }
}

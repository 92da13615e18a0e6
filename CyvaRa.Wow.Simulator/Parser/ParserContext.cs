/*
 * Builds the set of methods, Item properties and enum names that rotation formulas may refer to,
 * and holds the caches for compiled formulas. Initialize runs a fixed sequence of AddMethod,
 * AddAllowedProperties and AddAllowedEnum calls. AddMethod resolves each method by reflection and
 * stores a FormulaFunctionInfo in FunctionInfo, while the other two store FormulaTypeInfo entries
 * in TypeInfo. Initialize must finish before the tables are read, because they are plain
 * dictionaries written in place. The concurrent caches start empty, and nothing in this class adds
 * to them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace CyvaRa.Wow.Simulator.Parser
{
    /// <summary>
    /// Holds the names a rotation formula may use and the caches of compiled formulas. The tables
    /// are plain dictionaries filled by Initialize. Concurrent readers are only safe if nothing
    /// writes to them afterwards, while the caches are concurrent dictionaries so they can be
    /// filled while simulations run.
    /// </summary>
    class ParserContext
    {
        /// <summary>
        /// Maps a function name to its registration. The name is the only key, so two registrations
        /// under one name cannot coexist and the later one replaces the earlier.
        /// </summary>
        public readonly Dictionary<String, FormulaFunctionInfo> FunctionInfo = new Dictionary<String, FormulaFunctionInfo>();
        /// <summary>
        /// Keyed by Type.ToString(), the type's full name, not by the short name used for the enum
        /// or type elsewhere.
        /// </summary>
        public readonly Dictionary<String, FormulaTypeInfo> TypeInfo = new Dictionary<String, FormulaTypeInfo>();
        /// <summary>
        /// Maps a name to an expression tree. Initialize never fills it. Like FunctionInfo and
        /// TypeInfo, it is a plain Dictionary, so writes to it must not overlap reads from other
        /// threads.
        /// </summary>
        public readonly Dictionary<String, Expression> Substitutions = new Dictionary<String, Expression>();
        /// <summary>
        /// Compiled lambdas keyed by string. This is a concurrent dictionary because several
        /// simulations may add entries at once.
        /// </summary>
        public readonly ConcurrentDictionary<String, FormulaFunctionInfo> LambdaCache = new ConcurrentDictionary<String, FormulaFunctionInfo>();

        /// <summary>
        /// Compiled formulas keyed by their text, one cache per result type. The same text compiled
        /// for a different result type lands in a different cache.
        /// </summary>
        public readonly ConcurrentDictionary<String, Func<WowSimulator, Double>> DoubleFuncCache = new ConcurrentDictionary<String, Func<WowSimulator, Double>>();
        /// <summary>
        /// The simulator is an argument of each cached delegate rather than part of the key. So the
        /// key is the formula text alone, and one entry serves every call whatever simulator is
        /// passed.
        /// </summary>
        public readonly ConcurrentDictionary<String, Func<WowSimulator, Int32>> IntFuncCache = new ConcurrentDictionary<String, Func<WowSimulator, Int32>>();
        /// <summary>
        /// Boolean results get their own cache. A text used both as a condition and as a number is
        /// compiled and stored separately in BoolFuncCache and DoubleFuncCache.
        /// </summary>
        public readonly ConcurrentDictionary<String, Func<WowSimulator, Boolean>> BoolFuncCache = new ConcurrentDictionary<String, Func<WowSimulator, Boolean>>();

        /// <summary>
        /// Starts false. As a public, non-readonly field it can be set directly by any code holding
        /// the context.
        /// </summary>
        public Boolean HasCache = false;

        /// <summary>
        /// Registers every function, readable property and enum a formula may use. Any registration
        /// whose method cannot be found throws, so a renamed or retyped simulator method makes this
        /// fail at startup rather than when a formula first uses it.
        /// </summary>
        public void Initialize()
        {
            // These Type locals make up the parameter lists handed to GetMethod. An enum parameter
            // such as Slots or WowStats must be given as its enum type, not as Int32, because the
            // lookup matches exact types.
            var typeDouble = typeof(Double);
            // Int32 appears only where the simulator method takes an int. Examples are the digits
            // argument of Round, both arguments of HasSetBonus, and the first argument of CanAoe
            // and SecondsUntilAoe.
            var typeInt32 = typeof(Int32);
            // Boolean is used by AlliesInExplicitRadius, InjuredAlliesInExplicitRadius and the
            // condition of Iif.
            var typeBool = typeof(Boolean);
            var typeWowStats = typeof(WowStats);
            // Slots is the parameter type for Gear and ItemLockoutSec. The same enum is also
            // registered near the end of Initialize, which puts its member names in TypeInfo.
            var typeSlot = typeof(Slots);
            // String is the most common parameter type in the registrations below.
            var typeString = typeof(String);
            // Used by a single registration, TotalDamage. Input.TargetModes is also among the
            // allowed enums, so its member names are listed in TypeInfo.
            var typeTargetMode = typeof(Input.TargetModes);
            // AllyTypes is the parameter type of IsAllyOfType, HotCount and
            // MostInjuredAllyHealthPercent. It is also the one enum registered with allowNone at
            // the end of Initialize.
            var typeAllyType = typeof(Input.AllyTypes);
            // Used by SecondsUntilHealPhase and NextHealPhaseDurationSec. SimHealEventTypes is
            // registered as an allowed enum as well.
            var typeSimHealEventType = typeof(SimHealEventTypes);

            // Purpose: Math functions

            {
                // The parameter types must match a Math overload exactly, because GetMethod picks
                // the overload by its exact signature; the double versions are chosen here.
                var type = typeof(Math);

                // No instanceType is passed, so the Math registrations keep the Static default,
                // which matches Math.Floor and the others being static methods. Floor(2.7) gives
                // 2.0 and Floor(-1.5) gives -2, still as a double.
                AddMethod(type, "Floor", new[] { typeDouble },
                    isSimple: true);
                // Ceiling rounds toward positive infinity, so Ceiling(-1.5) is -1 while
                // Floor(-1.5) is -2.
                AddMethod(type, "Ceiling", new[] { typeDouble },
                    isSimple: true);
                // The int argument is the number of fractional digits, so Round(2.345, 1) gives
                // 2.3.
                AddMethod(type, "Round", new[] { typeDouble, typeInt32 },
                    isSimple: true);
                // The double overload is chosen. It never throws OverflowException, whereas
                // Math.Abs(Int32.MinValue) would.
                AddMethod(type, "Abs", new[] { typeDouble },
                    isSimple: true);
                // With doubles, Math.Min returns NaN when either argument is NaN, so a NaN from an
                // earlier step passes through rather than being replaced by the other value.
                AddMethod(type, "Min", new[] { typeDouble, typeDouble },
                    isSimple: true);
                // Same NaN behaviour as Min. Max(3.0, 5.0) gives 5.0.
                AddMethod(type, "Max", new[] { typeDouble, typeDouble },
                    isSimple: true);
                // A negative argument gives NaN rather than an exception, so Sqrt(-4) yields NaN.
                AddMethod(type, "Sqrt", new[] { typeDouble },
                    isSimple: true);
                // Pow(2, 10) gives 1024, and Pow(0, 0) gives 1. The double overload is the only
                // one Math offers for Pow.
                AddMethod(type, "Pow", new[] { typeDouble, typeDouble },
                    isSimple: true);
            }

            // Purpose: Player functions

            {
                // These are instance methods called on the player. Marking them Simple means they
                // do not change during a fight, such as gear, talents, class and spec.
                var type = typeof(WowSimulatorPlayer);

                // InstanceType Player marks these as methods looked up on WowSimulatorPlayer
                // rather than on the simulator types used further down. The Slots argument must
                // match Gear's parameter type exactly.
                AddMethod(type, "Gear", new[] { typeSlot },
                    instanceType: FormulaFunctionInstanceTypes.Player, isSimple: true);
                // The item is identified by a string here, while Gear takes a Slots value.
                AddMethod(type, "HasItem", new[] { typeString },
                    instanceType: FormulaFunctionInstanceTypes.Player, isSimple: true);
                // new Type[] { } matches only a parameterless overload. An empty array is
                // required, because GetMethod throws ArgumentNullException when the types argument
                // is null.
                AddMethod(type, "SubSpec", new Type[] { },
                    instanceType: FormulaFunctionInstanceTypes.Player, isSimple: true);
                // Like SubSpec, this must be a public parameterless method on WowSimulatorPlayer,
                // or Initialize throws at this call.
                AddMethod(type, "Class", new Type[] { },
                    instanceType: FormulaFunctionInstanceTypes.Player, isSimple: true);
                // The spec and role checks below are all parameterless and Simple, like SubSpec
                // and Class.
                AddMethod(type, "IsStrengthSpec", new Type[] { },
                    instanceType: FormulaFunctionInstanceTypes.Player, isSimple: true);
                AddMethod(type, "IsAgilitySpec", new Type[] { },
                    instanceType: FormulaFunctionInstanceTypes.Player, isSimple: true);
                AddMethod(type, "IsIntellectSpec", new Type[] { },
                    instanceType: FormulaFunctionInstanceTypes.Player, isSimple: true);
                // Role checks are registered next to the spec checks and carry the same Simple
                // flag.
                AddMethod(type, "IsTank", new Type[] { },
                    instanceType: FormulaFunctionInstanceTypes.Player, isSimple: true);
                AddMethod(type, "IsHealer", new Type[] { },
                    instanceType: FormulaFunctionInstanceTypes.Player, isSimple: true);
                AddMethod(type, "IsDps", new Type[] { },
                    instanceType: FormulaFunctionInstanceTypes.Player, isSimple: true);
                // IsMelee and IsDualWielding follow the same pattern: a public parameterless
                // method on the player, marked Simple.
                AddMethod(type, "IsMelee", new Type[] { },
                    instanceType: FormulaFunctionInstanceTypes.Player, isSimple: true);
                AddMethod(type, "IsDualWielding", new Type[] { },
                    instanceType: FormulaFunctionInstanceTypes.Player, isSimple: true);
                // Level and race are also registered Simple, so they are grouped with the other
                // fixed player facts.
                AddMethod(type, "PlayerLevel", new Type[] { },
                    instanceType: FormulaFunctionInstanceTypes.Player, isSimple: true);
                AddMethod(type, "Race", new Type[] { },
                    instanceType: FormulaFunctionInstanceTypes.Player, isSimple: true);
                // Takes a single String. A method of the same name with another parameter list
                // would not be found by this lookup.
                AddMethod(type, "HasTalent", new[] { typeString },
                    instanceType: FormulaFunctionInstanceTypes.Player, isSimple: true);
                // Simple, unlike EffectiveAzeriteTraitRank below, which takes the same String
                // argument but is marked Dynamic.
                AddMethod(type, "AzeriteTraitRank", new[] { typeString },
                    instanceType: FormulaFunctionInstanceTypes.Player, isSimple: true);
                // Both parameters must be Int32. For example, a method declared as (Int32, Double)
                // would not match, and Initialize would throw ChillFormatException naming
                // HasSetBonus.
                AddMethod(type, "HasSetBonus", new[] { typeInt32, typeInt32 },
                    instanceType: FormulaFunctionInstanceTypes.Player, isSimple: true);
                // From here on the player queries are marked Dynamic because their values change
                // during the fight, such as power, health and the global cooldown.
                AddMethod(type, "EffectiveAzeriteTraitRank", new[] { typeString },
                    instanceType: FormulaFunctionInstanceTypes.Player, isDynamic: true);
                // The three budget queries take a String followed by a Double. The argument order
                // must match the method declarations exactly.
                AddMethod(type, "AzeriteItemBudget", new[] { typeString, typeDouble },
                    instanceType: FormulaFunctionInstanceTypes.Player, isDynamic: true);
                // Same (String, Double) signature and Dynamic flag as AzeriteItemBudget.
                AddMethod(type, "AzeriteItemEffectBudget", new[] { typeString, typeDouble },
                    instanceType: FormulaFunctionInstanceTypes.Player, isDynamic: true);
                // Same (String, Double) signature and Dynamic flag as AzeriteItemBudget.
                AddMethod(type, "AzeriteItemRatingBudget", new[] { typeString, typeDouble },
                    instanceType: FormulaFunctionInstanceTypes.Player, isDynamic: true);
                // The expected health and stamina queries are parameterless and Dynamic.
                AddMethod(type, "ExpectedMaxHealth", new Type[] { },
                    instanceType: FormulaFunctionInstanceTypes.Player, isDynamic: true);
                AddMethod(type, "ExpectedStaminaBudget", new Type[] { },
                    instanceType: FormulaFunctionInstanceTypes.Player, isDynamic: true);
                // Power and alternate power are registered in matching pairs: current, max, regen
                // and to-max.
                AddMethod(type, "Power", new Type[] { },
                    instanceType: FormulaFunctionInstanceTypes.Player, isDynamic: true);
                AddMethod(type, "AlternatePower", new Type[] { },
                    instanceType: FormulaFunctionInstanceTypes.Player, isDynamic: true);
                AddMethod(type, "MaxPower", new Type[] { },
                    instanceType: FormulaFunctionInstanceTypes.Player, isDynamic: true);
                AddMethod(type, "MaxAlternatePower", new Type[] { },
                    instanceType: FormulaFunctionInstanceTypes.Player, isDynamic: true);
                AddMethod(type, "PowerRegen", new Type[] { },
                    instanceType: FormulaFunctionInstanceTypes.Player, isDynamic: true);
                AddMethod(type, "AlternatePowerRegen", new Type[] { },
                    instanceType: FormulaFunctionInstanceTypes.Player, isDynamic: true);
                // The to-max and time-to-max queries are Dynamic like the power readings above.
                AddMethod(type, "PowerToMax", new Type[] { },
                    instanceType: FormulaFunctionInstanceTypes.Player, isDynamic: true);
                AddMethod(type, "PowerSecToMax", new Type[] { },
                    instanceType: FormulaFunctionInstanceTypes.Player, isDynamic: true);
                // The only power query with an argument. It takes a Double, so a threshold written
                // as an integer has to reach this method as a double.
                AddMethod(type, "PowerSecToThreshold", new[] { typeDouble },
                    instanceType: FormulaFunctionInstanceTypes.Player, isDynamic: true);
                AddMethod(type, "AlternatePowerToMax", new Type[] { },
                    instanceType: FormulaFunctionInstanceTypes.Player, isDynamic: true);
                // The global cooldown length is Dynamic, so it is re-read rather than treated as
                // fixed for the fight.
                AddMethod(type, "GlobalCooldownSec", new Type[] { },
                    instanceType: FormulaFunctionInstanceTypes.Player, isDynamic: true);
                // The player's own health queries are parameterless and Dynamic.
                AddMethod(type, "Health", new Type[] { },
                    instanceType: FormulaFunctionInstanceTypes.Player, isDynamic: true);
                AddMethod(type, "HealthToMax", new Type[] { },
                    instanceType: FormulaFunctionInstanceTypes.Player, isDynamic: true);
                AddMethod(type, "HealthPercent", new Type[] { },
                    instanceType: FormulaFunctionInstanceTypes.Player, isDynamic: true);
                // Stat queries are marked Cacheable rather than Dynamic. They are neither fixed
                // for the whole fight nor re-read on every call.
                AddMethod(type, "StatRating", new[] { typeWowStats },
                    instanceType: FormulaFunctionInstanceTypes.Player, isCacheable: true);
                // StatGear takes the same WowStats argument and carries the same Cacheable flag as
                // StatRating.
                AddMethod(type, "StatGear", new[] { typeWowStats },
                    instanceType: FormulaFunctionInstanceTypes.Player, isCacheable: true);
            }

            // Purpose: Simulator functions

            {
                // Fight-time queries come from SimulatorBase. GetMethod finds them only if they
                // are public methods declared on or inherited by this type.
                var type = typeof(SimulatorBase);

                // InstanceType is Sim even though the lookup type is SimulatorBase. These three
                // fight-time queries are marked the same way as the WowSimulator methods that
                // follow.
                AddMethod(type, "FightPercentRemaining", new Type[] { },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                // Parameterless and Dynamic, like FightPercentRemaining.
                AddMethod(type, "FightSecRemaining", new Type[] { },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                // Parameterless and Dynamic, like the two fight queries above.
                AddMethod(type, "FightDurationSec", new Type[] { },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);

                // The rest are looked up on WowSimulator. A method moved between the two classes
                // must have its registration moved to the matching type.
                type = typeof(WowSimulator);

                // The Sim-side stat queries take a WowStats value and are Cacheable, the same flag
                // as the player's StatRating and StatGear.
                AddMethod(type, "StatExtra", new[] { typeWowStats },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isCacheable: true);
                // Same WowStats parameter and Cacheable flag as StatExtra.
                AddMethod(type, "StatMultiplier", new[] { typeWowStats },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isCacheable: true);
                // Unlike StatMultiplier above, the target's multiplier is Dynamic, since the
                // current target can change during the fight.
                AddMethod(type, "TargetStatMultiplier", new[] { typeWowStats },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                // The target queries here are parameterless and Dynamic.
                AddMethod(type, "TargetLevel", new Type[] { },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                AddMethod(type, "TargetCreatureType", new Type[] { },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                AddMethod(type, "TargetCreatureClass", new Type[] { },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                // The ally queries are Dynamic, like the target queries.
                AddMethod(type, "AllyType", new Type[] { },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                // Takes an AllyTypes value. AllyTypes is the only enum registered with its None
                // member allowed.
                AddMethod(type, "IsAllyOfType", new[] { typeAllyType },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                // Spell charge queries take a String. The pet variant below takes two Strings, in
                // the order the method declares them.
                AddMethod(type, "SpellCharges", new[] { typeString },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                // Two String parameters. GetMethod needs both, so a one-argument PetSpellCharges
                // would not match this registration.
                AddMethod(type, "PetSpellCharges", new[] { typeString, typeString },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                // Random values must stay Dynamic. Treating them as Simple or Cacheable would
                // reuse one roll.
                AddMethod(type, "Random", new[] { typeDouble, typeDouble },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                // The parameterless random query, Dynamic like Random.
                AddMethod(type, "RandomFloat", new Type[] { },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                // Same (Double, Double) signature as Random but a different name, so both get
                // their own FunctionInfo entries.
                AddMethod(type, "RandomInRange", new[] { typeDouble, typeDouble },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                // The current pet, target and ally queries are parameterless and Dynamic.
                AddMethod(type, "CurrentPet", new Type[] { },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                AddMethod(type, "IsPet", new Type[] { },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                AddMethod(type, "CurrentTarget", new Type[] { },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                AddMethod(type, "HaveTarget", new Type[] { },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                AddMethod(type, "CurrentAlly", new Type[] { },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                // The health-percent queries are parameterless and Dynamic.
                AddMethod(type, "TargetHealthPercent", new Type[] { },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                AddMethod(type, "BossHealthPercent", new Type[] { },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                AddMethod(type, "HighestTargetHealthPercent", new Type[] { },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                // The time-remaining and time-until-death queries for the target and boss are
                // parameterless and Dynamic.
                AddMethod(type, "TargetSecRemaining", new Type[] { },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                AddMethod(type, "TargetSecUntilDeath", new Type[] { },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                AddMethod(type, "BossSecRemaining", new Type[] { },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                AddMethod(type, "BossSecUntilDeath", new Type[] { },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                // The Trigger queries take no arguments and are all Dynamic, so each call reads
                // the simulator again.
                AddMethod(type, "TriggerHeal", new Type[] { },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                AddMethod(type, "TriggerEffectiveHeal", new Type[] { },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                AddMethod(type, "TriggerDamage", new Type[] { },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                AddMethod(type, "TriggerBaseDamage", new Type[] { },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                AddMethod(type, "TriggerIsAvoidable", new Type[] { },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                AddMethod(type, "TriggerIsPhysical", new Type[] { },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                AddMethod(type, "TriggerIsMelee", new Type[] { },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                AddMethod(type, "TriggerPower", new Type[] { },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                // TriggerSpell and TriggerSpellId are registered separately because each name maps
                // to one method in FunctionInfo.
                AddMethod(type, "TriggerSpell", new Type[] { },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                AddMethod(type, "TriggerSpellId", new Type[] { },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                AddMethod(type, "TriggerFromDirectCast", new Type[] { },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                AddMethod(type, "TriggerType", new Type[] { },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                // ThisSpell, ChainCount and the power-spent queries follow the same parameterless,
                // Dynamic pattern.
                AddMethod(type, "ThisSpell", new Type[] { },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                AddMethod(type, "ChainCount", new Type[] { },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                AddMethod(type, "PowerSpent", new Type[] { },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                AddMethod(type, "AlternatePowerSpent", new Type[] { },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                // TargetsInRadius takes a String, while TargetsInRange and TargetsAvailable take
                // nothing. Each name must match its own parameter list.
                AddMethod(type, "TargetsInRadius", new[] { typeString },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                AddMethod(type, "TargetsInRange", new Type[] { },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                AddMethod(type, "TargetsAvailable", new Type[] { },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                // AlliesInRadius takes a String, and the injured variant adds a Double.
                AddMethod(type, "AlliesInRadius", new[] { typeString },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                // (String, Double) in that order. Swapped parameter types would fail the exact
                // GetMethod match.
                AddMethod(type, "InjuredAlliesInRadius", new[] { typeString, typeDouble },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                // Same (String, Double) signature as InjuredAlliesInRadius.
                AddMethod(type, "InjuredAlliesWithHot", new[] { typeString, typeDouble },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                // Takes (Double, Boolean), the numeric first, unlike the String-keyed radius
                // queries above.
                AddMethod(type, "AlliesInExplicitRadius", new[] { typeDouble, typeBool },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                // Three parameters, (Double, Boolean, Double). The order must match the method
                // exactly for GetMethod to find it.
                AddMethod(type, "InjuredAlliesInExplicitRadius", new[] { typeDouble, typeBool, typeDouble },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                // The distance queries are parameterless and Dynamic.
                AddMethod(type, "DistanceToAlly", new Type[] { },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                AddMethod(type, "DistanceToTarget", new Type[] { },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                // The Int32 comes before the Double. SecondsUntilAoe below uses the same order.
                AddMethod(type, "CanAoe", new[] { typeInt32, typeDouble },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                // IsMoving is parameterless and Dynamic.
                AddMethod(type, "IsMoving", new Type[] { },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                // Same (Int32, Double) signature as CanAoe.
                AddMethod(type, "SecondsUntilAoe", new[] { typeInt32, typeDouble },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                // The parameterless SecondsUntil and Next...DurationSec queries are Dynamic.
                AddMethod(type, "SecondsUntilMove", new Type[] { },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                AddMethod(type, "SecondsUntilNoTarget", new Type[] { },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                // Takes a SimHealEventTypes value. That enum's member names are registered near
                // the end of Initialize.
                AddMethod(type, "SecondsUntilHealPhase", new[] { typeSimHealEventType },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                AddMethod(type, "NextMovementDurationSec", new Type[] { },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                AddMethod(type, "NextNoTargetDurationSec", new Type[] { },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                // Shares SecondsUntilHealPhase's single SimHealEventTypes parameter.
                AddMethod(type, "NextHealPhaseDurationSec", new[] { typeSimHealEventType },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                // The aggro and big-hit timers are parameterless and Dynamic.
                AddMethod(type, "SecondsUntilAggro", new Type[] { },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                AddMethod(type, "SecondsUntilLoseAggro", new Type[] { },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                AddMethod(type, "SecondsUntilBigHit", new Type[] { },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                AddMethod(type, "SecondsUntilBigMagicHit", new Type[] { },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                AddMethod(type, "SecondsUntilBigPhysicalHit", new Type[] { },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                AddMethod(type, "SecondsUntilBigAvoidableHit", new Type[] { },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                // The shield, cooldown and charge queries take a String and are Dynamic.
                AddMethod(type, "ShieldAmountRemaining", new[] { typeString },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                AddMethod(type, "CooldownSecRemaining", new[] { typeString },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                AddMethod(type, "ChargeSecRemaining", new[] { typeString },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                AddMethod(type, "ChargesRemaining", new[] { typeString },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                // The pet cooldown and charge variants take two Strings, like PetSpellCharges.
                AddMethod(type, "PetCooldownSecRemaining", new[] { typeString, typeString },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                AddMethod(type, "PetChargeSecRemaining", new[] { typeString, typeString },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                AddMethod(type, "PetChargesRemaining", new[] { typeString, typeString },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                // IsOnGcd is parameterless and Dynamic.
                AddMethod(type, "IsOnGcd", new Type[] { },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                // The Cast and Spell history checks come in 1st, 2nd and 3rd pairs. Each pair
                // takes a String.
                AddMethod(type, "WasLastCast", new[] { typeString },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                AddMethod(type, "WasLastSpell", new[] { typeString },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                AddMethod(type, "Was2ndLastCast", new[] { typeString },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                AddMethod(type, "Was2ndLastSpell", new[] { typeString },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                AddMethod(type, "Was3rdLastCast", new[] { typeString },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                AddMethod(type, "Was3rdLastSpell", new[] { typeString },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                // The three SpellId history queries are parameterless and Dynamic.
                AddMethod(type, "LastSpellId", new Type[] { },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                AddMethod(type, "SecondLastSpellId", new Type[] { },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                AddMethod(type, "ThirdLastSpellId", new Type[] { },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                // IsCasting and IsPlayerCasting take a String, while the pet variant takes two
                // Strings.
                AddMethod(type, "IsCasting", new[] { typeString },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                AddMethod(type, "IsPlayerCasting", new[] { typeString },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                AddMethod(type, "IsPetCasting", new[] { typeString, typeString },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                // The channeling checks mirror the casting checks' parameter lists.
                AddMethod(type, "IsChanneling", new[] { typeString },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                AddMethod(type, "IsPlayerChanneling", new[] { typeString },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                AddMethod(type, "IsPetChanneling", new[] { typeString, typeString },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                // InFlight, CanUse and the switch checks take a String and are Dynamic.
                AddMethod(type, "InFlight", new[] { typeString },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                AddMethod(type, "CanUse", new[] { typeString },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                // InActiveCast is parameterless and Dynamic.
                AddMethod(type, "InActiveCast", new Type[] { },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                AddMethod(type, "IsSwitchOn", new[] { typeString },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                AddMethod(type, "IsSwitchOff", new[] { typeString },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                // The timer and tick-number queries take a String and are Dynamic.
                AddMethod(type, "TimerSecRemaining", new[] { typeString },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                AddMethod(type, "TimerTickNumber", new[] { typeString },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                AddMethod(type, "HotTickNumber", new[] { typeString },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                AddMethod(type, "DotTickNumber", new[] { typeString },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                // PetCount takes a String, and PetsWithBuff takes two.
                AddMethod(type, "PetCount", new[] { typeString },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                AddMethod(type, "PetsWithBuff", new[] { typeString, typeString },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                // HasItemBuff takes nothing, while HasItemStatBuff takes a WowStats value. Both
                // are Dynamic.
                AddMethod(type, "HasItemBuff", new Type[] { },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                // Takes a WowStats value, the same parameter type as the stat queries.
                AddMethod(type, "HasItemStatBuff", new[] { typeWowStats },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                // The remaining-time, refresh and count queries for buffs, dots and hots take a
                // String and are Dynamic.
                AddMethod(type, "BuffRemainingSec", new[] { typeString },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                AddMethod(type, "DotRemainingSec", new[] { typeString },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                AddMethod(type, "CanRefreshDot", new[] { typeString },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                AddMethod(type, "DotCount", new[] { typeString },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                AddMethod(type, "DotTickDamage", new[] { typeString },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                AddMethod(type, "HotRemainingSec", new[] { typeString },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                AddMethod(type, "CanRefreshHot", new[] { typeString },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                // HotCount adds an AllyTypes parameter after the String, unlike DotCount, which
                // takes only a String.
                AddMethod(type, "HotCount", new[] { typeString, typeAllyType },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                AddMethod(type, "HotTickHealing", new[] { typeString },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                // The three item budget queries take a single Double, unlike the Azerite budget
                // queries on the player, which also take a String.
                AddMethod(type, "ItemBudget", new[] { typeDouble },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                AddMethod(type, "ItemEffectBudget", new[] { typeDouble },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                AddMethod(type, "ItemRatingBudget", new[] { typeDouble },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                // The saved-value functions read or remove queued state. Dequeue changes that
                // state, so caching its result would skip removals.
                AddMethod(type, "DequeueSavedValue", new[] { typeString },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                // Peek and the length and total queries take the same String as Dequeue.
                AddMethod(type, "PeekSavedValue", new[] { typeString },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                AddMethod(type, "SavedValueLength", new[] { typeString },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                AddMethod(type, "SavedValueTotal", new[] { typeString },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                // IgnoredDamage takes a String and is Dynamic.
                AddMethod(type, "IgnoredDamage", new[] { typeString },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                // The only registration whose parameter is Input.TargetModes.
                AddMethod(type, "TotalDamage", new[] { typeTargetMode },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                // The spell damage, healing and power-cost queries take a String and are Dynamic.
                AddMethod(type, "SpellDamage", new[] { typeString },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                AddMethod(type, "SpellHealing", new[] { typeString },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                AddMethod(type, "SpellPowerCost", new[] { typeString },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                AddMethod(type, "SpellAlternatePowerCost", new[] { typeString },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                AddMethod(type, "SpellBasePowerCost", new[] { typeString },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                AddMethod(type, "SpellBaseAlternatePowerCost", new[] { typeString },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                // WowStats comes before the spell String. The same order is used by
                // SpellStatMultiplier and BuffStat.
                AddMethod(type, "SpellStatExtra", new[] { typeWowStats, typeString },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                // Same (WowStats, String) signature as SpellStatExtra.
                AddMethod(type, "SpellStatMultiplier", new[] { typeWowStats, typeString },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                // The spell timing queries take a String and are Dynamic.
                AddMethod(type, "SpellCooldownSec", new[] { typeString },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                // Takes a Slots value, the same parameter type as the player's Gear.
                AddMethod(type, "ItemLockoutSec", new[] { typeSlot },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                AddMethod(type, "SpellCastTimeSec", new[] { typeString },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                AddMethod(type, "SpellChannelTimeSec", new[] { typeString },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                // The missile travel queries take a String and are Dynamic.
                AddMethod(type, "MissileTravelTimeSec", new[] { typeString },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                AddMethod(type, "WillArriveInTime", new[] { typeString },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                // The duration, interval, next-tick and max-stack queries take a String and are
                // Dynamic.
                AddMethod(type, "BuffDurationSec", new[] { typeString },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                AddMethod(type, "DotDurationSec", new[] { typeString },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                AddMethod(type, "DotIntervalSec", new[] { typeString },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                AddMethod(type, "DotNextTickSec", new[] { typeString },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                AddMethod(type, "DotTotalDurationSec", new[] { typeString },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                AddMethod(type, "DotTicksDone", new[] { typeString },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                AddMethod(type, "DotExtendCount", new[] { typeString },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                AddMethod(type, "HotDurationSec", new[] { typeString },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                AddMethod(type, "HotIntervalSec", new[] { typeString },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                AddMethod(type, "HotNextTickSec", new[] { typeString },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                AddMethod(type, "BuffMaxStack", new[] { typeString },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                AddMethod(type, "DotMaxStack", new[] { typeString },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                AddMethod(type, "HotMaxStack", new[] { typeString },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                // PetPower and BuffCount take a String. OutOfCombat takes nothing.
                AddMethod(type, "PetPower", new[] { typeString },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                AddMethod(type, "BuffCount", new[] { typeString },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                AddMethod(type, "OutOfCombat", new Type[] { },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                // The four LearnedValue queries take a String and are Dynamic.
                AddMethod(type, "LearnedValueAverage", new[] { typeString },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                AddMethod(type, "LearnedValueMax", new[] { typeString },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                AddMethod(type, "LearnedValueMin", new[] { typeString },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                AddMethod(type, "LearnedValueCount", new[] { typeString },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                // RotationParameter takes a String and is Dynamic.
                AddMethod(type, "RotationParameter", new[] { typeString },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                // AllyHealthPercent and AllyMaxHealth are parameterless and Dynamic.
                AddMethod(type, "AllyHealthPercent", new Type[] { },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                AddMethod(type, "AllyMaxHealth", new Type[] { },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                // Takes an AllyTypes value, like IsAllyOfType and HotCount.
                AddMethod(type, "MostInjuredAllyHealthPercent", new[] { typeAllyType },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                // AllyHasDebuff and LatestPetGeneration take a String. PetGeneration takes
                // nothing.
                AddMethod(type, "AllyHasDebuff", new[] { typeString },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                AddMethod(type, "LatestPetGeneration", new[] { typeString },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);
                AddMethod(type, "PetGeneration", new Type[] { },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isDynamic: true);

                // Buff, dot and hot presence and stacks are Cacheable, as are the Sim stat queries
                // above.
                AddMethod(type, "HasBuff", new[] { typeString },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isCacheable: true);
                // Same String parameter and Cacheable flag as HasBuff.
                AddMethod(type, "BuffStack", new[] { typeString },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isCacheable: true);
                // Takes (WowStats, String), the same order as SpellStatExtra.
                AddMethod(type, "BuffStat", new[] { typeWowStats, typeString },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isCacheable: true);
                // The only parameterless Cacheable registration among the Sim methods.
                AddMethod(type, "CanExecuteTarget", new Type[] { },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isCacheable: true);
                // Dot and hot presence and stacks take a String and are Cacheable, like HasBuff.
                AddMethod(type, "HasDot", new[] { typeString },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isCacheable: true);
                AddMethod(type, "DotStack", new[] { typeString },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isCacheable: true);
                AddMethod(type, "HasHot", new[] { typeString },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isCacheable: true);
                AddMethod(type, "HotStack", new[] { typeString },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isCacheable: true);

                // These Sim queries are Simple, so their values count as constant for the whole
                // fight.
                AddMethod(type, "SpellSlot", new[] { typeString },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isSimple: true);
                // The parameterless Simple Sim queries are grouped here.
                AddMethod(type, "ImmunitiesDisabled", new Type[] { },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isSimple: true);
                AddMethod(type, "IsHealerMelee", new Type[] { },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isSimple: true);
                AddMethod(type, "NpcArmorConstant", new Type[] { },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isSimple: true);
                AddMethod(type, "ReoriginationMultiplier", new Type[] { },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isSimple: true);
                AddMethod(type, "IsGiftOfTheLoaEnabled", new Type[] { },
                    instanceType: FormulaFunctionInstanceTypes.Sim, isSimple: true);
                // Iif has no Simple, Dynamic or Cacheable flag, so it keeps all three false.
                AddMethod(type, "Iif", new[] { typeBool, typeDouble, typeDouble },
                    instanceType: FormulaFunctionInstanceTypes.Sim);
            }

            // Only these Item properties may be read from a formula. Any other property name is
            // left out of the allowed set.
            AddAllowedProperties(typeof(Item), "Id", "UniqueId", "Name", "Slot", "Subclass", "ArmorType", "WeaponType", "ItemLevel", "Dps", "IsRanged", "IsDagger", "IsTwoHander", "IsOneHander", "WeaponSpeed");

            // Each call keys its entry by the enum's Type.ToString(). Entries for different enums
            // therefore never collide, nor does any of them collide with the Item entry above.
            // Every member name except None is listed, so a member added to one of these enums
            // becomes a registered name with no change here.
            AddAllowedEnum<SubSpecs>();
            AddAllowedEnum<ClassRoles>();
            AddAllowedEnum<Classes>();
            AddAllowedEnum<Races>();
            // WowStats is the parameter type of the stat queries above, so its member names are
            // needed there.
            AddAllowedEnum<WowStats>();
            // Slots is the parameter type of Gear and ItemLockoutSec.
            AddAllowedEnum<Slots>();
            AddAllowedEnum<ArmorTypes>();
            AddAllowedEnum<WeaponTypes>();
            AddAllowedEnum<ItemSubclasses>();
            AddAllowedEnum<Factions>();
            // TargetModes is the parameter type of TotalDamage.
            AddAllowedEnum<Input.TargetModes>();
            AddAllowedEnum<RampPatterns>();
            AddAllowedEnum<CreatureClasses>();
            AddAllowedEnum<CreatureTypes>();
            AddAllowedEnum<MasteryCoefficientTypes>();
            AddAllowedEnum<TargetLevels>();
            // Registered with the default allowNone of false, like every other enum here except
            // AllyTypes.
            AddAllowedEnum<GemColors>();
            // AllyTypes is the only enum registered with allowNone, so its None member is usable.
            // Every other enum here hides a member named None.
            AddAllowedEnum<Input.AllyTypes>(true);
            // A member named None in AllyHealers would be skipped, unlike in AllyTypes just above.
            AddAllowedEnum<AllyHealers>();
            AddAllowedEnum<AllyHealTypes>();
            // SimHealEventTypes is the parameter type of SecondsUntilHealPhase and
            // NextHealPhaseDurationSec.
            AddAllowedEnum<SimHealEventTypes>();
            AddAllowedEnum<AllyInjuredFilters>();
            AddAllowedEnum<AllySearchOrders>();
            // Last registration. If two entries share a TypeInfo key, the later one overwrites the
            // earlier, so the order matters.
            AddAllowedEnum<ProcTriggerTypes>();
        }

        /// <summary>
        /// The flag defaults give a static function with no Simple, Dynamic or Cacheable marking.
        /// Callers pass at most one flag in this file.
        /// </summary>
        private void AddMethod(Type baseType, String name, Type[] paramTypes, FormulaFunctionInstanceTypes instanceType = FormulaFunctionInstanceTypes.Static, Boolean isSimple = false, Boolean isDynamic = false, Boolean isCacheable = false)
        {
            // Type.GetMethod with a type array returns null rather than throwing when no public
            // method matches name and parameter types exactly.
            var method = baseType.GetMethod(name, paramTypes);

            // Throwing here stops Initialize at the first unresolved registration. Entries added
            // by earlier calls stay in FunctionInfo and TypeInfo.
            if (method == null)
            {
                // The message carries only the name, not the type or the parameter list. It reads
                // the same whether the name or the signature failed to match.
                throw new ChillFormatException($@"Unknown function: {name}");
            }

            // A trailing WowSimulator parameter is treated as supplied by the engine, not written
            // in the formula. An empty parameter array gives null from LastOrDefault, and the
            // comparison with true makes that false.
            var hasImplicitSimParameter = paramTypes.LastOrDefault()?.Equals(typeof(WowSimulator)) == true;

            // Assigning through the indexer replaces an earlier entry with the same name instead
            // of throwing as Add would.
            var functionInfo = FunctionInfo[name] = new FormulaFunctionInfo
            {
                Name = name,
                Method = method,
                ParameterTypes = paramTypes.Take(hasImplicitSimParameter ? paramTypes.Length - 1 : paramTypes.Length).ToList(),
                CalledMethods = new List<KeyValuePair<String, List<Expression>>>(),
                InstanceType = instanceType,
                IsSimple = isSimple,
                IsDynamic = isDynamic,
                IsCacheable = isCacheable,
            };

            // Example: parameter types (String, Double, WowSimulator) have length 3, so Take keeps
            // two and ParameterTypes becomes [String, Double], and ImplicitParameters is set to
            // ["__sim"]. Without a trailing WowSimulator, all the types are kept and
            // ImplicitParameters is left unassigned.
            if (hasImplicitSimParameter)
            {
                // The dropped simulator parameter is bound under the name "__sim".
                functionInfo.ImplicitParameters = new List<String> { "__sim" };
            }
        }

        /// <summary>
        /// Replaces any earlier allowed set for the same type, so all properties for a type must be
        /// passed in one call.
        /// </summary>
        private void AddAllowedProperties(Type type, params String[] propertyNames)
        {
            // The HashSet uses the default, case-sensitive string comparer, so "Name" and "name"
            // are different entries, and a name passed twice is stored once. Unlike AddMethod,
            // nothing here looks the names up on the type.
            TypeInfo[type.ToString()] = new FormulaTypeInfo
            {
                Type = type,
                AllowedProperties = new HashSet<String>(propertyNames),
            };
        }

        /// <summary>
        /// Registers an enum's member names. A member named exactly "None" is skipped unless
        /// allowNone is true.
        /// </summary>
        private void AddAllowedEnum<T>(Boolean allowNone = false) where T : struct, Enum
        {
            // The struct, Enum constraint lets only enum types through. typeof(T).ToString() then
            // gives the same key format as AddAllowedProperties uses.
            var type = typeof(T);

            // A later registration of the same enum replaces this entry along with its value list.
            var enumInfo = TypeInfo[type.ToString()] = new FormulaTypeInfo
            {
                Type = type,
                IsEnum = true,
            };

            // EnumValues is not assigned in the initializer above, so each Add goes into the
            // collection that the new FormulaTypeInfo starts with. Because every call creates a
            // fresh entry, names from an earlier registration of the same enum are not carried
            // over.
            foreach (var name in TrEnum.GetNames<T>())
            {
                // The comparison is exact and case-sensitive, so only a member spelled "None" is
                // filtered.
                if (allowNone || name != $@"None")
                {
                    // Example: for members None, A and B, the default registration gives A and B,
                    // while allowNone true gives None, A and B.
                    enumInfo.EnumValues.Add(name);
                }
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using CyvaRa;
using CyvaRa.OpenSource;
using CyvaRa.Wow.Simulator;
using CyvaRa.Wow.Simulator.Effects;
using CyvaRa.Wow.Simulator.Input;

namespace CyvaRa.Wow.Simulator
{
    internal partial class WowSimulator : SimulatorBase
    {
        #region State

        /// <summary>
        /// Returns the seconds until the item's cooldown completes, or 0 if the item has no cd active.
        /// </summary>
        public double ItemLockoutSec(Slots slot)
        {
            // A null code name means no usable item is in the slot.
            string codeName = Player.ItemCodeName(slot);
            if (codeName == null) return 0;
            else if (SpellActions.TryGetValue(codeName, out SpellAction spell))
                return spell.LockoutMsFunc == -1 ? 0 : ExecuteIntFormula(spell.LockoutMsFunc) / 1000d;
            else return 0;
        }

        /// <summary>
        /// Returns the maximum charges of the spell, or 0 if the spell is not found.
        /// </summary>
        public double SpellCharges(string name)
        {
            // A null pet asks for the player's own charges of the spell.
            if (SpellActions.TryGetValue(name, out SpellAction spell)) return spell.MaxCharges(null);
            else return 0;
        }

        /// <summary>
        /// Returns the power cost of a spell cast by the player, or 0 if the spell has no cost.
        /// </summary>
        public double SpellPowerCost(string name)
        {
            if (SpellActions.TryGetValue(name, out SpellAction spell)) return spell.PowerCost();
            else return 0;
        }

        /// <summary>
        /// Returns the unmodified base cost of the spell.
        /// </summary>
        public double SpellBasePowerCost(string name)
        {
            if (SpellActions.TryGetValue(name, out SpellAction spell)) return spell.BasePowerCost();
            else return 0;
        }

        /// <summary>
        /// Returns the unmodified base alternate power cost of the spell.
        /// </summary>
        public double SpellBaseAlternatePowerCost(string name)
        {
            if (SpellActions.TryGetValue(name, out SpellAction spell)) return spell.BaseAlternatePowerCost();
            else return 0;
        }

        /// <summary>
        /// Returns the alternate power cost of a spell cast by the player, or 0 if the spell has no cost.
        /// </summary>
        public double SpellAlternatePowerCost(string name)
        {
            if (SpellActions.TryGetValue(name, out SpellAction spell)) return spell.AlternatePowerCost();
            else return 0;
        }

        /// <summary>
        /// Returns the extra amount of the stat on the spell or effect, or 0 if it is not found.
        /// </summary>
        public double SpellStatExtra(WowStats stat, string name)
        {
            // Damage and heal or shield stats are read from the effect tables, and any other stat
            // from the spell action. So the same name can resolve to different objects depending
            // on the stat.
            if (stat.IsDamageEffectModifier())
            {
                if (DamageEffects.TryGetValue(name, out DamageEffect damageEffect))
                    return damageEffect.StatExtra(stat);
                else return 0;
            }
            else if (stat.IsHealEffectModifier() || stat.IsShieldEffectModifier())
            {
                // Heal effects are checked before shield effects, so a name found in both tables
                // reads the heal effect.
                if (HealEffects.TryGetValue(name, out HealEffect healEffect))
                    return healEffect.StatExtra(stat);
                else if (ShieldEffects.TryGetValue(name, out ShieldEffect shieldEffect))
                    return shieldEffect.StatExtra(stat);
                else return 0;
            }
            else if (SpellActions.TryGetValue(name, out SpellAction spell)) return spell.StatExtra(stat);
            else return 0;
        }

        /// <summary>
        /// Returns the multiplier of the stat on the spell or effect, or 0 if it is not found.
        /// </summary>
        public double SpellStatMultiplier(WowStats stat, string name)
        {
            if (stat.IsDamageEffectModifier())
            {
                if (DamageEffects.TryGetValue(name, out DamageEffect damageEffect))
                    return damageEffect.StatMultiplier(stat);
                else return 0;
            }
            else if (stat.IsHealEffectModifier() || stat.IsShieldEffectModifier())
            {
                if (HealEffects.TryGetValue(name, out HealEffect healEffect))
                    return healEffect.StatMultiplier(stat);
                else if (ShieldEffects.TryGetValue(name, out ShieldEffect shieldEffect))
                    return shieldEffect.StatMultiplier(stat);
                else return 0;
            }
            else if (SpellActions.TryGetValue(name, out SpellAction spell)) return spell.StatMultiplier(stat);
            else return 0;
        }

        /// <summary>
        /// Returns the maximum charges of the pet's spell, or 0 if the spell is not found.
        /// </summary>
        public double PetSpellCharges(string name, string pet)
        {
            if (SpellActions.TryGetValue(name, out SpellAction spell)) return spell.MaxCharges(pet);
            else return 0;
        }

        /// <summary>
        /// Returns the cast time of the spell on the player, or 0 if the spell has no cast.
        /// Doesn't account for cast time buffs.
        /// </summary>
        public double SpellCastTimeSec(string name)
        {
            if (SpellActions.TryGetValue(name, out SpellAction spell)) return spell.CastTimeMs() / 1000d;
            else return 0;
        }

        /// <summary>
        /// Returns the channel time of the spell on the player, or 0 if the spell has no channel.
        /// Doesn't account for cast time buffs.
        /// </summary>
        public double SpellChannelTimeSec(string name)
        {
            if (SpellActions.TryGetValue(name, out SpellAction spell)) return spell.ChannelTimeMs() / 1000d;
            else return 0;
        }

        /// <summary>
        /// Returns the missile travel time of the effect to the current target, or 0 if the effect is not found.
        /// </summary>
        public double MissileTravelTimeSec(string name)
        {
            // Damage effects are checked first and measured to the current npc. Heal effects are
            // measured to the current ally.
            if (DamageEffects.TryGetValue(name, out DamageEffect damageEff)) return damageEff.GetMissileTimeMs(CurrentNpcTask) / 1000d;
            else if (HealEffects.TryGetValue(name, out HealEffect healEff)) return healEff.GetMissileTimeMs(CurrentAllyTask) / 1000d;
            else return 0;
        }

        /// <summary>
        /// Returns true if the spell's cast and missile travel complete before the target is gone.
        /// </summary>
        public bool WillArriveInTime(string name)
        {
            // Returns false with no npc target, even for a spell with no cast or travel time.
            if (CurrentNpcTask == null) return false;
            // Cast time ignores haste buffs, since SpellCastTimeSec does not account for them.
            // Example: a 2 second cast plus 0.5 seconds of travel needs at least 2.5 seconds of
            // target life.
            return SpellCastTimeSec(name) + MissileTravelTimeSec(name) <= TargetSecRemaining();
        }

        /// <summary>
        /// Determines if a spell can be cast successfully at the current moment.
        /// </summary>
        public bool CanUse(string name) =>
            SpellActions.TryGetValue(name, out SpellAction spell) && spell.CanExecute();

        /// <summary>
        /// True when the trigger stack is empty. That means the script is running from a direct
        /// evaluation, not from a proc chain.
        /// </summary>
        public bool InActiveCast() => TriggerStackCount == 0;

        /// <summary>
        /// Returns the level of the target. This can be higher than max level for npcs.
        /// </summary>
        public double TargetLevel() => Player.PlayerLevel() + (CurrentNpcTask?.Json.Level.ToLevelDifference() ?? 0);
        public CreatureTypes TargetCreatureType() => CurrentNpcTask?.Json.CreatureType ?? CreatureTypes.Unspecified;
        public CreatureClasses TargetCreatureClass() => CurrentNpcTask?.Json.CreatureClass ?? CreatureClasses.WarriorCreature;
        public AllyTypes AllyType() => CurrentAllyTask?.Type ?? AllyTypes.None;
        public bool IsAllyOfType(AllyTypes type) => CurrentAllyTask?.Type == type;

        /// <summary>
        /// Returns the heal damage done for the triggering ally-aura, or 0 if the ability was not triggered by a ally-aura.
        /// </summary>
        public double TriggerHeal()
        {
            return TriggerHealValue;
        }

        /// <summary>
        /// Returns the effective heal damage done for the triggering ally-aura, or 0 if the ability was not triggered by a ally-aura.
        /// </summary>
        public double TriggerEffectiveHeal()
        {
            return TriggerEffHealValue;
        }
        /// <summary>
        /// Returns the damage done for the triggering proc, or 0 if the ability was not triggered by a ability.
        /// </summary>
        public double TriggerDamage()
        {
            return TriggerDamageValue;
        }
        /// <summary>
        /// Returns the base damage done for the triggering proc, or 0 if the ability was not triggered by a ability.
        /// </summary>
        public double TriggerBaseDamage()
        {
            return TriggerBaseDamageValue;
        }
        /// <summary>
        /// Returns true if the proc is avoidable, false otherwise.
        /// </summary>
        public bool TriggerIsAvoidable()
        {
            return TriggerIsAvoidableValue;
        }
        /// <summary>
        /// Returns true if the proc is physical damage, false otherwise.
        /// </summary>
        public bool TriggerIsPhysical()
        {
            return TriggerIsPhysicalValue;
        }
        /// <summary>
        /// Returns true if the proc is melee, false otherwise.
        /// </summary>
        public bool TriggerIsMelee()
        {
            return TriggerIsMeleeValue;
        }
        /// <summary>
        /// Returns the power cast for the triggering proc, or 0 if the ability was not triggered by a ability.
        /// </summary>
        public double TriggerPower()
        {
            return TriggerPowerValue;
        }
        /// <summary>
        /// Returns the name of the spell.
        /// </summary>
        public string TriggerSpell()
        {
            return TriggerSpellValue?.Name;
        }
        /// <summary>
        /// Returns the id of the spell.
        /// </summary>
        public int TriggerSpellId()
        {
            return TriggerSpellValue?.Identifier.SpellId ?? 0;
        }
        /// <summary>
        /// Returns true if the proc is a direct cast, false otherwise.
        /// </summary>
        public bool TriggerFromDirectCast()
        {
            return TriggerSpellIsDirectCast;
        }
        /// <summary>
        /// Returns the type of the triggering proc.
        /// </summary>
        public ProcTriggerTypes TriggerType()
        {
            return TriggerTypeValue;
        }
        /// <summary>
        /// Returns the name of the spell.
        /// </summary>
        public string ThisSpell()
        {
            return CurrentSpellValue?.Name;
        }
        /// <summary>
        /// Returns the power spent by player when the proc was triggered.
        /// Can only be used in SpellCast or SpellGcd.
        /// </summary>
        public double PowerSpent() => PowerSpentValue;

        /// <summary>
        /// Returns the alt power spent by player when the proc was triggered.
        /// Can only be used in SpellCast or SpellGcd.
        /// </summary>
        public double AlternatePowerSpent() => AlternatePowerSpentValue;

        /// <summary>
        /// Returns true if the player is currently in a global cooldown.
        /// </summary>
        public bool IsOnGcd() => Gcd.ScheduledTimeMs != SimulatorTask.NOT_SCHEDULED;

        /// <summary>
        /// Returns true if the spell was the last global cooldown cast.
        /// </summary>
        public bool WasLastCast(string name) => LastGcdSpellName == name;

        /// <summary>
        /// Returns true if the spell was the last spell cast.
        /// </summary>
        public bool WasLastSpell(string name) => LastSpellName == name;

        /// <summary>
        /// Returns true if the spell was the second last global cooldown cast.
        /// </summary>
        public bool Was2ndLastCast(string name) => LastLastGcdSpellName == name;

        /// <summary>
        /// Returns true if the spell was the second last spell cast.
        /// </summary>
        public bool Was2ndLastSpell(string name) => LastLastSpellName == name;

        /// <summary>
        /// Returns true if the spell was the third last global cooldown cast.
        /// </summary>
        public bool Was3rdLastCast(string name) => ThirdLastGcdSpellName == name;

        /// <summary>
        /// Returns true if the spell was the third last spell cast.
        /// </summary>
        public bool Was3rdLastSpell(string name) => ThirdLastSpellName == name;

        /// <summary>
        /// Returns the id the last spell cast,
        /// or 0 if there was no spell or it was not found.
        /// </summary>
        public int LastSpellId()
        {
            return LastSpellName != null && SpellActions.TryGetValue(LastSpellName, out SpellAction spell) ? spell.Identifier.SpellId : 0;
        }

        /// <summary>
        /// Returns the id the second last spell cast,
        /// or 0 if there was no spell or it was not found.
        /// </summary>
        public int SecondLastSpellId()
        {
            return LastLastSpellName != null && SpellActions.TryGetValue(LastLastSpellName, out SpellAction spell) ? spell.Identifier.SpellId : 0;
        }

        /// <summary>
        /// Returns the id the third last spell cast,
        /// or 0 if there was no spell or it was not found.
        /// </summary>
        public int ThirdLastSpellId()
        {
            return ThirdLastSpellName != null && SpellActions.TryGetValue(ThirdLastSpellName, out SpellAction spell) ? spell.Identifier.SpellId : 0;
        }

        /// <summary>
        /// Returns the seconds until the spell's cooldown completes, or 0 if the spell has no cd active.
        /// </summary>
        public double CooldownSecRemaining(string name)
        {
            if (SpellActions.TryGetValue(name, out SpellAction spell)) return spell.CooldownRemainingMs() / 1000d;
            else return 0;
        }

        /// <summary>
        /// Returns the seconds until the spell's next charge is regenerated, or 0 if the spell is at max charges.
        /// </summary>
        public double ChargeSecRemaining(string name)
        {
            if (SpellActions.TryGetValue(name, out SpellAction spell)) return spell.ChargeTimeRemainingMs() / 1000d;
            else return 0;
        }

        /// <summary>
        /// Returns the seconds until the spell's cooldown completes, or 0 if the spell has no cd active.
        /// </summary>
        public double PetCooldownSecRemaining(string name, string pet)
        {
            if (SpellActions.TryGetValue(name, out SpellAction spell)) return spell.CooldownRemainingMs(pet) / 1000d;
            else return 0;
        }

        /// <summary>
        /// Returns the seconds until the spell's next charge is regenerated, or 0 if the spell is at max charges.
        /// </summary>
        public double PetChargeSecRemaining(string name, string pet)
        {
            if (SpellActions.TryGetValue(name, out SpellAction spell)) return spell.ChargeTimeRemainingMs(pet) / 1000d;
            else return 0;
        }

        /// <summary>
        /// Returns the charges of the spell available, or 0 if the spell is not found.
        /// </summary>
        public double ChargesRemaining(string name)
        {
            if (SpellActions.TryGetValue(name, out SpellAction spell)) return spell.ChargesRemaining();
            else return 0;
        }

        /// <summary>
        /// Returns the charges of the spell available, or 0 if the spell is not found.
        /// </summary>
        public double PetChargesRemaining(string name, string pet)
        {
            if (SpellActions.TryGetValue(name, out SpellAction spell)) return spell.ChargesRemaining(pet);
            else return 0;
        }

        public double ItemBudget(double coefficient)
        {
            // The budget is rounded to a whole number after scaling. Example: 0.5 times a budget
            // of 301 gives 150.5, which rounds to 150, because Math.Round rounds halves to even by
            // default.
            return Math.Round(coefficient * Player.ItemBudget(SpellSlotValue));
        }

        public double ItemEffectBudget(double coefficient)
        {
            return Math.Round(coefficient * Player.ItemEffectBudget(SpellSlotValue));
        }

        public double ItemRatingBudget(double coefficient)
        {
            return WowConstants.ApplyRatingMultiplier(coefficient, Player.ItemBudget(SpellSlotValue), Player.ItemRatingMultiplier(SpellSlotValue));
        }

        public bool CanExecuteTarget()
        {
            return CurrentNpcTask != null && CurrentNpcTask.InExecuteRange;
        }

        public bool IsCasting(string name)
        {
            // With a source task set, this checks what that source is casting, not the player.
            return CurrentSourceTask == null ? CurrentCastingSpellName == name
                : CurrentSourceTask.CurrentCastingSpellName == name;
        }

        public bool IsPlayerCasting(string name)
        {
            return CurrentCastingSpellName == name;
        }

        public bool IsPetCasting(string pet, string spell)
        {
            return PetsByName.TryGetValue(pet, out HashSet<PetInstanceTask> petInstances)
                && petInstances.Any(x => x.CurrentCastingSpellName == spell);
        }

        public bool IsChanneling(string name)
        {
            return CurrentSourceTask == null ? CurrentChannelingSpellName == name
                : CurrentSourceTask.CurrentChannelingSpellName == name;
        }

        public bool IsPlayerChanneling(string name)
        {
            return CurrentChannelingSpellName == name;
        }

        public bool IsPetChanneling(string pet, string spell)
        {
            return PetsByName.TryGetValue(pet, out HashSet<PetInstanceTask> petInstances)
                && petInstances.Any(x => x.CurrentChannelingSpellName == spell);
        }

        /// <summary>
        /// Checks if a spell is currently in missile-flight.
        /// </summary>
        public double InFlight(string name)
        {
            return MissilesInFlight.GetOrDefault(name, 0);
        }

        /// <summary>
        /// Checks if a switch is on.
        /// </summary>
        public bool IsSwitchOn(string name)
        {
            return Switches.Contains(name);
        }

        /// <summary>
        /// Checks if a switch is off
        /// </summary>
        public bool IsSwitchOff(string name)
        {
            return !Switches.Contains(name);
        }

        public bool HasItemBuff()
        {
            // Returns true as soon as any trinket buff is active.
            foreach (string buff in _trinketBuffEffects) if (HasBuff(buff)) return true;
            return false;
        }

        public bool HasItemStatBuff(WowStats stat)
        {
            foreach (string buff in _trinketBuffEffects) if (BuffStat(stat, buff) > 0) return true;
            return false;
        }

        public bool HasBuff(string name)
        {
            // Every lookup flag is set to true, so the best match across all variants of the named
            // buff is used.
            return GetBestMatchingBuffEffect(name, true, true, true, true) != null;
        }

        public double BuffStat(WowStats stat, string name)
        {
            BuffEffect buff = GetBestMatchingBuffEffect(name, true, true, true, true);
            return buff == null ? 0 : buff.GetStat(stat);
        }

        public double BuffStack(string name)
        {
            BuffEffect buff = GetBestMatchingBuffEffect(name, true, true, true, true);
            return buff == null ? 0 : buff.GetStacks();
        }

        public double BuffCount(string name)
        {
            // Returns the active count of the first variant that has any, not the sum over all
            // variants.
            if (_buffEffects.TryGetValue(name, out List<BuffEffect> buffs))
                foreach (BuffEffect buff in buffs)
                {
                    var result = buff.GetActiveCount();
                    if (result > 0) return result;
                }
            return 0;
        }

        public double BuffRemainingSec(string name)
        {
            BuffEffect buff = GetBestMatchingBuffEffect(name, true, true, true, true);
            return buff == null ? 0 : buff.GetTimeRemainingSec();
        }

        public double BuffDurationSec(string name)
        {
            if (_buffEffects.TryGetValue(name, out List<BuffEffect> buffs))
            {
                // Duration and max stacks come from the first registered variant only. The list is
                // assumed not to be empty whenever the name is present.
                return ExecuteIntFormula(buffs[0].DurationMsFunc) / 1000d;
            }
            return 0d;
        }

        public double BuffMaxStack(string name)
        {
            if (_buffEffects.TryGetValue(name, out List<BuffEffect> buffs)) return buffs[0].MaxStacks;
            return 0d;
        }

        public double DotMaxStack(string name)
        {
            // TryGetValue leaves dot null on a miss, and the null-conditional then gives 0.
            _dotEffects.TryGetValue(name, out DotEffect dot);
            return dot?.MaxStacks ?? 0;
        }
        public double HotMaxStack(string name)
        {
            _hotEffects.TryGetValue(name, out HotEffect hot);
            return hot?.MaxStacks ?? 0;
        }
        public double DotStack(string name)
        {
            return CurrentNpcTask != null ? CurrentNpcTask.DotStack(name) : 0;
        }
        public double HotStack(string name)
        {
            return CurrentAllyTask != null ? CurrentAllyTask.HotStack(name) : 0;
        }
        public double DotRemainingSec(string name)
        {
            return CurrentNpcTask != null ? CurrentNpcTask.DotRemainingSec(name) : 0;
        }
        public double HotRemainingSec(string name)
        {
            return CurrentAllyTask != null ? CurrentAllyTask.HotRemainingSec(name) : 0;
        }
        public double DotDurationSec(string name)
        {
            if (_dotEffects.TryGetValue(name, out DotEffect dot))
                return dot.GetDurationSec();
            else return 0d;
        }
        public double HotDurationSec(string name)
        {
            if (_hotEffects.TryGetValue(name, out HotEffect hot))
                return hot.GetDurationSec();
            else return 0d;
        }
        public double DotIntervalSec(string name)
        {
            if (_dotEffects.TryGetValue(name, out DotEffect dot))
                return dot.MasterIntervalMs() / 1000d;
            else return 0d;
        }
        public double HotIntervalSec(string name)
        {
            if (_hotEffects.TryGetValue(name, out HotEffect hot))
                return hot.MasterIntervalMs() / 1000d;
            else return 0d;
        }

        /// <summary>
        /// Returns the seconds until the next tick, or 0 if not found.
        /// </summary>
        public double DotNextTickSec(string name)
        {
            double seconds = 0;
            if (_dotEffects.TryGetValue(name, out DotEffect dot))
            {
                int ms = dot.MasterNextTickMs();
                // This sentinel marks a dot with no scheduled tick, and it yields 0 seconds. The
                // same value is tested in IsOnGcd and HotNextTickSec.
                if (ms != SimulatorTask.NOT_SCHEDULED)
                {
                    // The result is an absolute tick time minus now. Example: a tick at 12500 ms
                    // with now at 11000 ms gives 1.5 seconds.
                    seconds = (ms - CurrentTimeMs) / 1000d;
                }
            }
            return seconds;
        }

        /// <summary>
        /// Returns the total durations of all active ticks added up (including decimals), or 0 if not found.
        /// </summary>
        public double DotTotalDurationSec(string name)
        {
            double seconds = 0;
            if (_dotEffects.TryGetValue(name, out DotEffect dot))
            {
                seconds = dot.MasterDurationMs() / 1000d;
            }
            return seconds;
        }

        /// <summary>
        /// Returns the count of ticks done, or 0 if not found.
        /// </summary>
        public double DotTicksDone(string name)
        {
            double result = 0;
            if (_dotEffects.TryGetValue(name, out DotEffect dot))
            {
                result = dot.MasterTicksDone();
            }
            return result;
        }

        /// <summary>
        /// Returns the count of the amoutn of times the dot has been extended, or 0 if not found.
        /// </summary>
        public double DotExtendCount(string name)
        {
            double result = 0;
            if (_dotEffects.TryGetValue(name, out DotEffect dot))
            {
                result = dot.MasterExtendCount();
            }
            return result;
        }

        /// <summary>
        /// Returns the seconds until the next heal-over-time tick, or 0 if not found.
        /// </summary>
        public double HotNextTickSec(string name)
        {
            double seconds = 0;
            if (_hotEffects.TryGetValue(name, out HotEffect hot))
            {
                int ms = hot.MasterNextTickMs();
                if (ms != SimulatorTask.NOT_SCHEDULED)
                {
                    seconds = (ms - CurrentTimeMs) / 1000d;
                }
            }
            return seconds;
        }

        public bool CanRefreshDot(string name)
        {
            if (CurrentNpcTask == null) return false;
            else if (IsCasting(name) && (CurrentSourceTask == null ?
                CurrentCastingTarget == CurrentNpcTask :
                CurrentSourceTask.CurrentCastingTarget == CurrentNpcTask)) return false;
            else return CurrentNpcTask.CanRefreshDot(name);
        }

        public bool CanRefreshHot(string name)
        {
            if (CurrentAllyTask == null) return false;
            else if (IsCasting(name) && (CurrentSourceTask == null ?
                CurrentCastingAlly == CurrentAllyTask :
                CurrentSourceTask.CurrentCastingAlly == CurrentAllyTask)) return false;
            else return CurrentAllyTask.CanRefreshHot(name);
        }

        public double DotCount(string name)
        {
            int result = 0;
            // Counts npcs that carry the dot from any caster.
            foreach (NpcTask npc in _npcTasks)
                if (npc.HasDot(name)) result++;
            return result;
        }

        public double HotCount(string name, AllyTypes type)
        {
            return _hotEffects.TryGetValue(name, out HotEffect hot) ? hot.GetActiveCount(type) : 0;
        }

        public bool HasDot(string name)
        {
            return CurrentNpcTask != null && CurrentNpcTask.HasDot(name);
        }

        public bool HasHot(string name)
        {
            return CurrentAllyTask != null && CurrentAllyTask.HasHot(name);
        }

        public double DotTickDamage(string name)
        {
            if (CurrentNpcTask == null) return 0;
            else
            {
                // Looks up the dot applied by the current source, such as a pet, or by the player
                // when there is no source. A dot from another caster on the same npc is not seen.
                int id = CurrentSourceTask?.Id ?? Player.Id;
                DotEffect dot = CurrentNpcTask.GetDot(id, name);
                if (dot == null) return 0;
                else return dot.TickDamage();
            }
        }

        public double DotTickNumber(string name)
        {
            if (CurrentNpcTask == null) return 0;
            else
            {
                int id = CurrentSourceTask?.Id ?? Player.Id;
                DotEffect dot = CurrentNpcTask.GetDot(id, name);
                if (dot == null) return 0;
                else return dot.CurrentTick();
            }
        }

        public double HotTickHealing(string name)
        {
            if (CurrentAllyTask == null) return 0;
            else
            {
                int id = CurrentSourceTask?.Id ?? Player.Id;
                HotEffect hot = CurrentAllyTask.GetHot(id, name);
                if (hot == null) return 0;
                else return hot.TickHealing();
            }
        }

        public double TimerSecRemaining(string name)
        {
            if (TimerEffects.TryGetValue(name, out Timer2Effect timer))
            {
                return timer.MasterTimeRemainingMs() / 1000d;
            }
            return 0;
        }

        public double TimerTickNumber(string name)
        {
            if (TimerEffects.TryGetValue(name, out Timer2Effect timer))
            {
                return timer.MasterCurrentTick();
            }
            return 0;
        }

        public double HotTickNumber(string name)
        {
            if (CurrentAllyTask == null) return 0;
            else
            {
                int id = CurrentSourceTask?.Id ?? Player.Id;
                HotEffect hot = CurrentAllyTask.GetHot(id, name);
                if (hot == null) return 0;
                else return hot.CurrentTick();
            }
        }

        public double ChainCount()
        {
            return ChainCountValue;
        }

        public double PetCount(string name)
        {
            if (PetsByName.TryGetValue(name, out HashSet<PetInstanceTask> pets))
            {
                return pets.Count;
            }
            return 0;
        }

        public double PetPower(string name)
        {
            if (PetsByName.TryGetValue(name, out HashSet<PetInstanceTask> pets))
            {
                // Power is read from an arbitrary instance, because a HashSet has no order.
                // Instances are assumed to share the value.
                return pets.FirstOrDefault()?.Power() ?? 0;
            }
            return 0;
        }

        public double PetsWithBuff(string pet, string buff)
        {
            int result = 0;
            if (PetsByName.TryGetValue(pet, out HashSet<PetInstanceTask> pets))
            {
                foreach (PetInstanceTask _pet in pets)
                {
                    foreach (BuffEffect _buff in _pet.GetBuffs())
                    {
                        // Only buffs that are currently active are counted, so expired buff
                        // entries are skipped.
                        if (_buff.Name == buff && _buff.GetIsActive()) result++;
                    }
                }
            }
            return result;
        }

        #endregion
        #region Functions

        public double StatExtra(WowStats stat)
        {
            // Extras add up across the player, source, npc and ally that are present. Example: 10
            // + 5 gives 15.
            double result = Player.StatExtra(stat);
            if (CurrentSourceTask != null) result += CurrentSourceTask.StatExtra(stat);
            if (CurrentNpcTask != null) result += CurrentNpcTask.StatExtra(stat);
            if (CurrentAllyTask != null) result += CurrentAllyTask.StatExtra(stat);
            return result;
        }

        public double StatMultiplier(WowStats stat)
        {
            // Multipliers multiply instead of adding. Example: 1.1 × 1.2 gives 1.32.
            double result = Player.StatMultiplier(stat);
            if (CurrentSourceTask != null) result *= CurrentSourceTask.StatMultiplier(stat);
            if (CurrentNpcTask != null) result *= CurrentNpcTask.StatMultiplier(stat);
            if (CurrentAllyTask != null) result *= CurrentAllyTask.StatMultiplier(stat);
            return result;
        }

        public double TargetStatMultiplier(WowStats stat)
        {
            // The player's own multiplier is left out here. With no npc target the result is 1,
            // and the formula effect's multiplier applies only when there is an npc target.
            double result = 1;
            if (CurrentNpcTask != null)
            {
                result *= CurrentNpcTask.StatMultiplier(stat);
                if (FormulaEffect != null) result *= FormulaEffect.TargetStatMultiplier(stat);
            }
            return result;
        }
        #endregion
        #region Simulations
        public double SecondsUntilAggro()
        {
            return _bossTask.AggroMs() / 1000d;
        }

        public double SecondsUntilLoseAggro()
        {
            return _bossTask.LoseAggroMs() / 1000d;
        }

        public double SecondsUntilBigHit()
        {
            return _bossTask.NextBigHitMs() / 1000d;
        }

        public double SecondsUntilBigPhysicalHit()
        {
            return _bossTask.NextBigHitMs(false, true) / 1000d;
        }

        public double SecondsUntilBigMagicHit()
        {
            return _bossTask.NextBigHitMs(true) / 1000d;
        }

        public double SecondsUntilBigAvoidableHit()
        {
            return _bossTask.NextBigHitMs(false, false, true) / 1000d;
        }

        public double SecondsUntilHealPhase(SimHealEventTypes evt)
        {
            // Returns 6000 seconds when the event type has no checkpoints, no cursor, an empty
            // list, or a cursor past the end. Callers comparing against a small threshold then
            // read this as "no phase coming".
            if (!HealEventCheckpoints.TryGetValue(evt, out List<AoeCheckpoint> checkpoints)
                || !_healEventCheckpointPos.TryGetValue(evt, out int index)
                || checkpoints.Count == 0 || index >= checkpoints.Count) return 6000;
            var checkpoint = checkpoints[index];

            // The phase counts as active through its end, since both bounds are inclusive, so this
            // returns 0 for the whole window including its last millisecond.
            if (CurrentTimeMs >= checkpoint.TimeMs && CurrentTimeMs <= checkpoint.TimeMs + checkpoint.DurationMs)
                return 0;
            else for (int i = index; i < checkpoints.Count; i++)
                {
                    checkpoint = checkpoints[i];
                    // This query moves state forward as well as reading it. Checkpoints that
                    // started before now are skipped for good by advancing the stored cursor.
                    // Passing an Aoe checkpoint also clears _healCdUsed, so calling this can reset
                    // that flag.
                    if (checkpoint.TimeMs < CurrentTimeMs)
                    {
                        _healEventCheckpointPos[evt]++;
                        if (evt == SimHealEventTypes.Aoe)
                            _healCdUsed = false;
                    }
                    else return (checkpoint.TimeMs - CurrentTimeMs) / 1000d;
                }
            // Reached only when every remaining checkpoint has already started, which leaves the
            // cursor at the end of the list.
            return 6000;
        }

        public bool ImmunitiesDisabled()
        {
            return _bossTask.Json.DisableImmunities;
        }

        public double NextHealPhaseDurationSec(SimHealEventTypes evt)
        {
            // Returns 0 on the same missing-data cases for which SecondsUntilHealPhase returns
            // 6000.
            if (!HealEventCheckpoints.TryGetValue(evt, out List<AoeCheckpoint> checkpoints)
                || !_healEventCheckpointPos.TryGetValue(evt, out int index)
                || checkpoints.Count == 0 || index >= checkpoints.Count) return 0;
            var checkpoint = checkpoints[index];

            // During an active phase this gives the time left in it. Otherwise it gives the full
            // length of the next phase. Example: a phase at 10000 ms lasting 4000 ms, checked at
            // 11000 ms, gives 3 seconds.
            if (CurrentTimeMs >= checkpoint.TimeMs && CurrentTimeMs <= checkpoint.TimeMs + checkpoint.DurationMs)
                return (checkpoint.TimeMs + checkpoint.DurationMs - CurrentTimeMs) / 1000d;
            else for (int i = index; i < checkpoints.Count; i++)
                {
                    checkpoint = checkpoints[i];
                    // This advances the cursor and resets _healCdUsed exactly as
                    // SecondsUntilHealPhase does, so either query can be the one that moves past a
                    // checkpoint.
                    if (checkpoint.TimeMs < CurrentTimeMs)
                    {
                        _healEventCheckpointPos[evt]++;
                        if (evt == SimHealEventTypes.Aoe)
                            _healCdUsed = false;
                    }
                    else return checkpoint.DurationMs / 1000d;
                }
            return 0;
        }
        #endregion
        #region Unit Conditions
        public double ShieldAmountRemaining(string name)
        {
            IShield shieldHandle = null;
            // With no ally target this returns 0. The first shield whose code name matches wins.
            if (CurrentAllyTask == null) return 0;
            foreach (var shield in CurrentAllyTask.Shields)
                if (shield.CodeName == name)
                {
                    shieldHandle = shield;
                    break;
                }
            return shieldHandle != null ? shieldHandle.AmountRemaining : 0;
        }
        public double AllyHealthPercent()
        {
            return CurrentAllyTask?.HealthPercent() ?? 0d;
        }

        public double AllyMaxHealth()
        {
            return CurrentAllyTask?.MaxHealth() ?? 0d;
        }

        public double MostInjuredAllyHealthPercent(AllyTypes type)
        {
            // AllyTypes.None means all allies. The result starts at 1 and only goes down, so an
            // empty set reports full health.
            if (type == AllyTypes.None)
            {
                double result = 1;
                foreach (AllyTask ally in _allyTasks)
                {
                    result = Math.Min(ally.HealthPercent(), result);
                }
                return result;
            }
            else
            {
                if (AlliesByTypeRandom.TryGetValue(type, out List<AllyTask> allies))
                {
                    double result = 1d;
                    foreach (AllyTask ally in allies)
                    {
                        result = Math.Min(ally.HealthPercent(), result);
                    }
                    return result;
                }
                // An ally type with no entry also reports full health, not 0.
                return 1;
            }
        }

        public bool AllyHasDebuff(string name)
        {
            return CurrentAllyTask?.HasAllyDebuff(name) ?? false;
        }

        #endregion
        #region Pet Conditions
        public double LatestPetGeneration(string name)
        {
            // A pet name that was never generated reads as 0.
            _petGenerationCounters.TryGetValue(name, out int result);
            return result;
        }

        public double PetGeneration()
        {
            // Gives 0 when the current source is not a pet, meaning the player.
            return CurrentSourceTask?.Generation ?? 0;
        }
        #endregion
        #region Boolean Functions

        public bool IsHealerMelee()
        {
            return _healerPosition == SimHealerPositions.Melee;
        }

        /// <summary>
        /// Both values are always evaluated, because they are arguments. Only the choice between
        /// them is conditional.
        /// </summary>
        public double Iif(bool condition, double trueVal, double falseVal) => condition ? trueVal : falseVal;
        #endregion

        #region Private

        /// <summary>
        /// Returns the Npc Armor value for the given raid difficulty.
        /// </summary>
        public double NpcArmorConstant()
        {
            // Scales the base armor constant by difficulty and rounds to a whole number. Lfr and
            // MythicDungeon share one factor, and any other difficulty gets the unscaled constant.
            // Example: a constant of 1000 gives 1344, 1485, 1642 or 1822 from Lfr up to Mythic.
            switch (_boss.Difficulty)
            {
                case Difficulties.Lfr:
                case Difficulties.Mythic5:
                    return Math.Round(_npcArmorConstant * 1.344);
                case Difficulties.Normal:
                    return Math.Round(_npcArmorConstant * 1.485);
                case Difficulties.Heroic:
                    return Math.Round(_npcArmorConstant * 1.642);
                case Difficulties.Mythic:
                    return Math.Round(_npcArmorConstant * 1.822);
                default:
                    return _npcArmorConstant;
            }
        }

        /// <summary>
        /// Returns the reorigination array multiplier, or 0.
        /// Does not take into effect any modifiers.
        /// </summary>
        public double ReoriginationMultiplier()
        {
            return _reoriginationMult;
        }

        /// <summary>
        /// Returns whether gift of the loa stacks are enabled.
        /// </summary>
        public bool IsGiftOfTheLoaEnabled()
        {
            return _giftOfTheLoaEnabled;
        }

        public bool OutOfCombat()
        {
            return IsOutOfCombat;
        }
        #endregion
    }
}

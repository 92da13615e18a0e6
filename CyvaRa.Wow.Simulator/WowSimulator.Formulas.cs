using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using CyvaRa.Wow.Simulator.Effects;
using CyvaRa.Wow.Simulator.Input;

namespace CyvaRa.Wow.Simulator
{
    partial class WowSimulator : SimulatorBase
    {
        /// <summary>
        /// Flags stat buff formulas that are dependent on the value of other stats as certain types so they snapshot on the correct stats.
        /// </summary>
        private void FlagStatDependentBuffStatFormulas()
        {
            // This must run before CreateExpressionCacheEntry, which reads StatsDependOnTheseStats
            // to pull in the buffs of the stats a stat buff depends on.
            foreach (PendingCacheEntry entry in _expressionsToCache)
            {
                if (entry.StatBuff != null)
                {
                    foreach (KeyValuePair<string, List<Expression>> call in entry.Calls.Where(x => Parser.Context.FunctionInfo[x.Key].IsCacheable))
                    {
                        if (call.Key == "StatExtra" || call.Key == "StatMultiplier" || call.Key == "StatRating" ||
                            call.Key == "StatGear")
                        {
                            ConstantExpression statExpression = call.Value[0] as ConstantExpression;
                            // A non-constant stat argument cannot be recorded as a dependency.
                            // That is only an error for regen formulas; other entries go on
                            // without it.
                            if (statExpression == null || statExpression.Type != typeof(WowStats))
                            {
                                if (entry.IsPowerRegen || entry.IsAlternatePowerRegen)
                                {
                                    throw new ChillFormatException("A spec power or alt power regen formula depends on a quantity that cannot be cached: " + call.Key +
                                        ". This is not currently supported because it would cause major slowdown. Please contact CyvaRa if this prevents you from properly implementing regen.");
                                }
                            }
                            else
                            {
                                WowStats stat = (WowStats) statExpression.Value;
                                if (entry.StatBuff.StatsDependOnTheseStats == null)
                                {
                                    entry.StatBuff.StatsDependOnTheseStats = new HashSet<WowStats>();
                                }
                                entry.StatBuff.StatsDependOnTheseStats.Add(stat);
                            }
                        }
                    }
                }
            }
        }

        //2^64 - 1 = 18446744073709551615
        //resulting binary: 1111111111111111111111111111111111111111111111111111111111111111
        //each binary digit represents the value necessary to satisfy a buffable's expression.
        private bool CreateExpressionCacheEntry<T>(PendingCacheEntry pendingEntry, Dictionary<int, BuffEffect> usedBuffs, Dictionary<WowStats, List<BuffEffect>> statToBuff, HashSet<SpellAction> hastedCooldowns, ref int pos)
        {
            // Register the entry in its typed table before deciding its type, so that even a
            // formula returning false here can still be executed by id.
            CacheEntry<T> entry = new CacheEntry<T>()
            {
                Id = pendingEntry.Id,
                Func = (Func<WowSimulator, T>)pendingEntry.Func
            };

            if (typeof(T) == typeof(bool))
            {
                _boolFuncs[pendingEntry.Id] = entry as CacheEntry<bool>;
            }
            else if (typeof(T) == typeof(double))
            {
                _doubleFuncs[pendingEntry.Id] = entry as CacheEntry<double>;
            }
            else if (typeof(T) == typeof(int))
            {
                _intFuncs[pendingEntry.Id] = entry as CacheEntry<int>;
            }

            if (pendingEntry.Calls.Any(x => _allyDependentFunctions.Contains(x.Key)))
            {
                AllyDependentFuncs.Add(entry.Id);
            }

            // Dynamic functions make the result vary independently of buff state, so the entry is
            // never cached. Regen formulas are refused here because they would then run uncached
            // on every evaluation.
            if (pendingEntry.Calls.Any(x => Parser.Context.FunctionInfo[x.Key].IsDynamic))
            {
                if (pendingEntry.IsPowerRegen || pendingEntry.IsAlternatePowerRegen || pendingEntry.CooldownSpell != null)
                {
                    //We don't allow a cache miss in a situation where an icon hasn't been reset yet as its going to cause a major performance hit
                    var dynamicCall = pendingEntry.Calls.First(x => Parser.Context.FunctionInfo[x.Key].IsDynamic);
                    if (pendingEntry.IsPowerRegen || pendingEntry.IsAlternatePowerRegen)
                    {
                        throw new ChillFormatException("A spec power or alt power regen formula depends on a quantity that cannot be cached: " + dynamicCall.Key +
                                                       ". This is not currently supported because it would cause major slowdown. Please contact CyvaRa if this prevents you from properly implementing regen.");
                    }
                }

                entry.Type = CacheEntryTypes.Dynamic;
                return false; //Having a dynamic function means we can't cache no matter what. We evaluate dynamic functions dynamically. A few dynamic functions can be cached by this class but it is not allowed.
            }

            List<BuffEffect> buffs = new List<BuffEffect>();
            List<DotEffect> dots = new List<DotEffect>();
            List<HotEffect> hots = new List<HotEffect>();
            HashSet<WowStats> stats = new HashSet<WowStats>();

            foreach (KeyValuePair<string, List<Expression>> call in pendingEntry.Calls.Where(x => Parser.Context.FunctionInfo[x.Key].IsCacheable))
            {
                //Map the extracted function calls to buffs based on how their parameters match the buffs that are loaded.

                if (call.Key == "HasBuff" || call.Key == "BuffStack" || call.Key == "BuffStat")
                {
                    // BuffStat takes the stat first and the buff name second; the other two take
                    // the name first.
                    string buffName = (((ConstantExpression) (call.Key == "BuffStat" ? call.Value[1] : call.Value[0])).Value as string);
                    if (SpellActions.TryGetValue(buffName, out SpellAction spell))
                    {
                        buffs.AddRange(spell.Effects.OfType<BuffEffect>());
                    }
                    else
                    {
                        // When the name is not a spell, match buff effects by their own name
                        // across all loaded spells. This can collect several effects that share
                        // the name.
                        foreach (SpellAction loadedSpell in SpellActions.Values)
                        {
                            if (loadedSpell.Effects != null)
                            {
                                foreach (SpellEffectBase effect in loadedSpell.Effects)
                                {
                                    if (effect is BuffEffect && effect.Name == buffName)
                                    {
                                        buffs.Add((BuffEffect)effect);
                                    }
                                }
                            }
                        }
                    }
                }
                else if (call.Key == "CanExecuteTarget")
                {
                    buffs.Add(ExecuteDebuff);
                }
                else if (call.Key == "HasDot" || call.Key == "DotStack" || call.Key == "HasHot" || call.Key == "HotStack")
                {
                    string effectName = ((ConstantExpression)call.Value[0]).Value as string;
                    bool isHot = call.Key.Contains("Hot");
                    if (SpellActions.TryGetValue(effectName, out SpellAction spell))
                    {
                        if (isHot)
                        {
                            hots.AddRange(spell.Effects.OfType<HotEffect>());
                        }
                        else
                        {
                            dots.AddRange(spell.Effects.OfType<DotEffect>());
                        }
                    }
                    else
                    {
                        foreach (SpellAction loadedSpell in SpellActions.Values)
                        {
                            if (loadedSpell.Effects != null)
                            {
                                foreach (SpellEffectBase effect in loadedSpell.Effects)
                                {
                                    if (isHot)
                                    {
                                        if (effect is HotEffect && effect.Name == effectName)
                                        {
                                            hots.Add((HotEffect)effect);
                                        }
                                    }
                                    else //Is Dot
                                    {
                                        if (effect is DotEffect && effect.Name == effectName)
                                        {
                                            dots.Add((DotEffect)effect);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    // A stat function is cacheable only when its stat argument is a compile-time
                    // constant. Without that, the stat read cannot be mapped to buffs, so the
                    // entry becomes dynamic.
                    ConstantExpression statConstantExpr = call.Value[0] as ConstantExpression;
                    if (statConstantExpr == null || statConstantExpr.Type != typeof(WowStats))
                    {
                        if (pendingEntry.IsPowerRegen || pendingEntry.IsAlternatePowerRegen)
                        {
                            throw new ChillFormatException("A spec power or alt power regen formula depends on a quantity that cannot be cached: " + call.Key +
                                ". This is not currently supported because it would cause major slowdown. Please contact CyvaRa if this prevents you from properly implementing regen.");
                        }
                        entry.Type = CacheEntryTypes.Dynamic;
                        return false; //We just have to assume a dynamic value
                    }

                    WowStats stat = (WowStats)statConstantExpr.Value;
                    stats.Add(stat);

                    statToBuff.TryGetValue(stat, out List<BuffEffect> relevantBuffs);

                    // Narrow the stat's buffs to those that can affect this spell. All inputs to
                    // Passes are fixed at load time, so filtering once here is enough.
                    if (pendingEntry.SpellName != null && relevantBuffs != null)
                    {
                        SpellAction spell = SpellActions[pendingEntry.SpellName];
                        //Because this only happens during load we never need another call back, all the other parameters are known at load time so we can do this check here.
                        relevantBuffs = relevantBuffs.Where(x => (x.Json.AffectedSpells == null) || x.Json.AffectedSpells.Passes(spell, Character.SubSpec, x.AffectedSpellsCondition, this)).ToList();
                    }

                    if (pendingEntry.CooldownSpell != null)
                    {
                        // A cooldown read from haste is fixed when the cooldown starts, so haste
                        // changes must trigger a recalculation even if the formula itself is
                        // constant.
                        if (stat == WowStats.Haste || stat == WowStats.HasteRatingMultiplier)
                        {
                            //Cooldown formulas that cared about haste need to be recalculated when haste changes because the icon "started" when they were created regardless of whether the formula is static or not
                            hastedCooldowns.Add(pendingEntry.CooldownSpell);
                        }
                    }

                    if (relevantBuffs != null)
                    {
                        buffs.AddRange(relevantBuffs);
                    }
                }
            }

            // Iterate a copy because the loop appends to buffs. If a buff's stat value is built
            // from other stats, the buffs on those stats also change this formula's result, so
            // they join the key. This expansion goes only one level deep, since buffs added here
            // are not re-examined.
            foreach (BuffEffect buff in buffs.ToList())
            {
                if (buff.StatsDependOnTheseStats != null)
                {
                    foreach (WowStats stat in buff.StatsDependOnTheseStats)
                    {
                        stats.Add(stat);

                        if (statToBuff.TryGetValue(stat, out List<BuffEffect> relevantBuffs))
                        {
                            buffs.AddRange(relevantBuffs);
                        }
                    }
                }
            }

            // With no buff, dot or hot inputs, the result cannot change with buff state and is
            // computed once. Recording its stats lets UpdateFunctionCache recompute it when a gear
            // stat override touches one of them.
            if (buffs.Count == 0 && dots.Count == 0 && hots.Count == 0)
            {
                entry.Type = CacheEntryTypes.Constant;
                if (stats.Count > 0)
                {
                    entry.DependsOnStats = stats;
                }
            }
            else
            {
                // One buff that opts out of caching makes every formula that reads it dynamic.
                if (buffs.Any(x => x.DisableCaching))
                {
                    entry.Type = CacheEntryTypes.Dynamic;
                    return false;
                }

                entry.Type = CacheEntryTypes.Cached;
                bool success = true;
                // Distinct avoids placing or masking a buff twice when several calls name it.
                // Ordering by UniqueId makes bit placement follow a stable order rather than the
                // order the calls were listed.
                foreach (BuffEffect buff in buffs.Distinct().OrderBy(x => x.UniqueId))
                {
                    if (pendingEntry.IsPowerRegen) buff.AffectsPowerRegen = true;
                    if (pendingEntry.IsAlternatePowerRegen) buff.AffectsAltPowerRegen = true;

                    // A buff gets its bit range once, the first time any formula needs it. Later
                    // formulas reuse the same CacheBit and CacheBitMask, so pos only advances for
                    // newly placed buffs and stays shared across all entries created in one pass.
                    if (buff.CacheBit == -1)
                    {
                        buff.CacheBitWidth = 1;
                        if (buff.MaxStacks > 1)
                        {
                            // Widen until the field can hold MaxStacks: 3 stacks need 2 bits
                            // ((1<<2)-1 = 3), 5 stacks need 3 bits ((1<<3)-1 = 7). A buff with one
                            // stack keeps the single on/off bit.
                            while ((1 << buff.CacheBitWidth) - 1 < buff.MaxStacks)
                            {
                                buff.CacheBitWidth++;
                            }
                        }

                        // The key is a single ulong, so bit positions run from 0 to 63. A buff
                        // that would overflow gets width 0 and no bit, and this entry falls back
                        // to dynamic evaluation.
                        if (pos + buff.CacheBitWidth > 64)
                        {
                            buff.CacheBitWidth = 0;
                            success = false;
                        }
                        else
                        {
                            buff.CacheBit = pos;
                            pos += buff.CacheBitWidth;
                            for (int i = 0; i < buff.CacheBitWidth; i++)
                            {
                                // Example: CacheBit 5 and width 3 set bits 5, 6 and 7, so the mask
                                // is 0xE0.
                                buff.CacheBitMask |= (1ul << (buff.CacheBit + i));
                            }
                        }
                    }

                    // The entry's mask is the union of every buff it reads. Bits from buffs it
                    // ignores are stripped from the key before lookup, so states that differ only
                    // in those buffs share one cached result.
                    entry.Mask |= buff.CacheBitMask;
                }

                foreach (DotEffect dot in dots.Distinct())
                {
                    entry.Mask |= dot.CacheBitMask;
                }

                foreach (HotEffect hot in hots.Distinct())
                {
                    entry.Mask |= hot.CacheBitMask;
                }

                // Any buff that could not get a bit makes the whole mask unusable, so the mask is
                // cleared and the entry always evaluates directly.
                if (!success)
                {
                    entry.Mask = 0;
                    entry.Type = CacheEntryTypes.Dynamic;
                    return false;
                }
            }

            return true;
        }

        private void UpdateFunctionCache<T>(CacheEntry<T>[] list)
        {
            foreach (CacheEntry<T> entry in list)
            {
                // Cached results are discarded on every update. A constant is recomputed only when
                // a gear stat override touches a stat it depends on.
                entry?.Cache.Clear();

                if (GearStatOverrides?.Count > 0 && entry?.Type == CacheEntryTypes.Constant && 
                    entry?.DependsOnStats?.Any(x => GearStatOverrides.ContainsKey(x)) == true)
                {
                    entry.ConstSet = false;
                }
            }
        }

        private T ExecuteFormula<T>(CacheEntry<T> entry)
        {
            switch (entry.Type)
            {
                case CacheEntryTypes.Cached:
                {
                    ulong buffKey;
                    // In snapshot mode the key comes from snapshot buff state, so results are
                    // stored under the buff state the spell snapshotted.
                    if (UseSnapshots)
                    {
                        buffKey = _snapshotBuffKey;
                        if (CurrentSourceTask != null)
                        {
                            //Player buffs are the base, which saves a bit of work
                            buffKey |= CurrentSourceTask.GetSnapshotBuffKey();
                        }

                        if (_hasAllies && CurrentAllyTask != null)
                        {
                            buffKey |= CurrentAllyTask.GetSnapshotBuffKey();
                        }

                        if (CurrentNpcTask != null)
                        {
                            buffKey |= CurrentNpcTask.GetSnapshotBuffKey();
                        }
                    }
                    else
                    {
                        buffKey = _buffKey;
                        if (CurrentSourceTask != null)
                        {
                            //Player buffs are the base, which saves a bit of work
                            buffKey |= CurrentSourceTask.BuffKey;
                        }

                        if (_hasAllies && CurrentAllyTask != null)
                        {
                            buffKey |= CurrentAllyTask.BuffKey;
                        }

                        if (CurrentNpcTask != null)
                        {
                            buffKey |= CurrentNpcTask.BuffKey;
                        }
                    }

                    // The buff key is built from the player, pet, ally and target keys OR-ed
                    // together, then reduced to the bits this formula reads.
                    buffKey &= entry.Mask; //We remove all the buffs we don't care about, ensured common entries.

                    if (!entry.Cache.TryGetValue(buffKey, out T result))
                    {
                        // On a miss in snapshot mode, every buff whose live stack count differs
                        // from its snapshot is swapped from live stats to snapshot stats before
                        // the formula runs. Afterwards the swap is reversed in the same order.
                        // Both halves must use the same conditions, or stats leak between
                        // evaluations.
                        if (UseSnapshots)
                        {
                            foreach (BuffEffect buff in Player.GetBuffs())
                            {
                                if (buff.Stack != buff.GetStacks())
                                {
                                    if (buff.IsActive)
                                    {
                                        buff.RemoveStats();
                                    }

                                    if (buff.GetIsActive())
                                    {
                                        buff.AddSnapshotStats();
                                    }
                                }
                            }

                            if (CurrentSourceTask != null)
                            {
                                foreach (BuffEffect buff in CurrentSourceTask.GetBuffs())
                                {
                                    if (buff.Stack != buff.GetStacks())
                                    {
                                        if (buff.IsActive)
                                        {
                                            buff.RemoveStats();
                                        }

                                        if (buff.GetIsActive())
                                        {
                                            buff.AddSnapshotStats();
                                        }
                                    }
                                }
                            }

                            if (_hasAllies && CurrentAllyTask != null)
                            {
                                foreach (BuffEffect buff in CurrentAllyTask.GetBuffs())
                                {
                                    if (buff.Stack != buff.GetStacks())
                                    {
                                        if (buff.IsActive)
                                        {
                                            buff.RemoveStats();
                                        }

                                        if (buff.GetIsActive())
                                        {
                                            buff.AddSnapshotStats();
                                        }
                                    }
                                }
                            }

                            if (CurrentNpcTask != null)
                            {
                                foreach (BuffEffect debuff in CurrentNpcTask.GetDebuffs())
                                {
                                    if (debuff.Stack != debuff.GetStacks())
                                    {
                                        if (debuff.IsActive)
                                        {
                                            debuff.RemoveStats();
                                        }

                                        if (debuff.GetIsActive())
                                        {
                                            debuff.AddSnapshotStats();
                                        }
                                    }
                                }
                            }

                            // The result is stored under the masked key, so later calls with
                            // matching relevant buff state skip evaluation.
                            result = entry.Cache[buffKey] = entry.Func(this);

                            foreach (BuffEffect buff in Player.GetBuffs())
                            {
                                if (buff.Stack != buff.GetStacks())
                                {
                                    if (buff.GetIsActive())
                                    {
                                        buff.RemoveSnapshotStats();
                                    }

                                    if (buff.IsActive)
                                    {
                                        buff.AddStats();
                                    }
                                }
                            }

                            if (CurrentSourceTask != null)
                            {
                                foreach (BuffEffect buff in CurrentSourceTask.GetBuffs())
                                {
                                    if (buff.Stack != buff.GetStacks())
                                    {
                                        if (buff.GetIsActive())
                                        {
                                            buff.RemoveSnapshotStats();
                                        }

                                        if (buff.IsActive)
                                        {
                                            buff.AddStats();
                                        }
                                    }
                                }
                            }

                            if (_hasAllies && CurrentAllyTask != null)
                            {
                                foreach (BuffEffect buff in CurrentAllyTask.GetBuffs())
                                {
                                    if (buff.Stack != buff.GetStacks())
                                    {
                                        if (buff.GetIsActive())
                                        {
                                            buff.RemoveSnapshotStats();
                                        }

                                        if (buff.IsActive)
                                        {
                                            buff.AddStats();
                                        }
                                    }
                                }
                            }

                            if (CurrentNpcTask != null)
                            {
                                foreach (BuffEffect debuff in CurrentNpcTask.GetDebuffs())
                                {
                                    if (debuff.Stack != debuff.GetStacks())
                                    {
                                        if (debuff.GetIsActive())
                                        {
                                            debuff.RemoveSnapshotStats();
                                        }

                                        if (debuff.IsActive)
                                        {
                                            debuff.AddStats();
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            result = entry.Cache[buffKey] = entry.Func(this);
                        }
                    }

                    return result;
                }
                case CacheEntryTypes.Constant:
                {
                    // A constant is evaluated on first use and reused until ConstSet is cleared.
                    if (!entry.ConstSet)
                    {
                        entry.Const = entry.Func(this);
                        entry.ConstSet = true;
                    }

                    return entry.Const;
                }
                // Dynamic entries, and any other type, run the formula on every call.
                default:
                {
                    return entry.Func(this);
                }
            }
        }

        public bool ExecuteBoolFormula(int funcId)
        {
            // -1 is the parser's id for a formula that was not given (e.g. the player's HealthMin).
            return funcId < 0 ? default : ExecuteFormula(_boolFuncs[funcId]);
        }

        public double ExecuteDoubleFormula(int funcId)
        {
            // -1 is the parser's id for a formula that was not given (e.g. the player's HealthMin).
            return funcId < 0 ? default : ExecuteFormula(_doubleFuncs[funcId]);
        }

        public int ExecuteIntFormula(int funcId)
        {
            // -1 is the parser's id for a formula that was not given (e.g. the player's HealthMin).
            return funcId < 0 ? default : ExecuteFormula(_intFuncs[funcId]);
        }

        public bool IsConstantFormula(int funcId)
        {
            //Zero is an invalid id, no formula was defined
            return _boolFuncs[funcId]?.Type == CacheEntryTypes.Constant || _doubleFuncs[funcId]?.Type == CacheEntryTypes.Constant || _intFuncs[funcId]?.Type == CacheEntryTypes.Constant;
        }

        /// <summary>
        /// Generates a random whole value between the lower bound, inclusively, and the upper bound, exclusively.
        /// </summary>
        public double Random(double lowerInclusive, double upperExclusive)
        {
            // Both bounds are rounded to the nearest integer by Convert.ToInt32, and Rng.Next
            // excludes the upper bound, so Random(1, 4) yields 1, 2 or 3.
            return Rng.Next(Convert.ToInt32(lowerInclusive), Convert.ToInt32(upperExclusive));
        }

        /// <summary>
        /// Generates a random value between 0 and 1.
        /// </summary>
        public double RandomFloat()
        {
            return Rng.NextDouble();
        }

        /// <summary>
        /// Returns the amount of damage dealt so far to the given targets.
        /// </summary>
        public double TotalDamage(TargetModes target)
        {
            switch (target)
            {
                case TargetModes.Current:
                    return CurrentNpcTask?.Damage ?? 0;
                case TargetModes.All:
                    return Damage;
                case TargetModes.AllExceptCurrent:
                    double allExcept = 0;
                    foreach (NpcTask npc in _npcTasks)
                    {
                        if (npc != CurrentNpcTask)
                        {
                            allExcept += npc.Damage;
                        }
                    }

                    return allExcept;
                default:
                    throw new ChillNotImplementedException(target + " is not a valid target mode for the TotalDamage function.");
            }
        }

        /// <summary>
        /// Returns 0 when no ignore-damage effect has that name.
        /// </summary>
        public double IgnoredDamage(string name)
        {
            if (!IgnoreDamageEffects.TryGetValue(name, out IgnoreDamageEffect effect))
            {
                return 0;
            }

            return effect.TotalDamage();
        }

        /// <summary>
        /// Removes and returns the oldest queued value from a saved value, or the default of 0 if it was never saved.
        /// </summary>
        public double DequeueSavedValue(string name)
        {
            if (!SavedValueEffects.TryGetValue(name, out SaveValueEffect effect))
            {
                return 0;
            }

            return effect.Dequeue();
        }

        /// <summary>
        /// Returns the oldest queued value from a saved value, or the default of 0 if it was never saved.
        /// </summary>
        public double PeekSavedValue(string name)
        {
            if (!SavedValueEffects.TryGetValue(name, out SaveValueEffect effect))
            {
                return 0;
            }

            return effect.Peek();
        }

        public double SavedValueLength(string name)
        {
            if (!SavedValueEffects.TryGetValue(name, out SaveValueEffect effect))
            {
                return 0;
            }

            return effect.Length();
        }

        public double SavedValueTotal(string name)
        {
            if (!SavedValueEffects.TryGetValue(name, out SaveValueEffect effect))
            {
                return 0;
            }

            return effect.Total();
        }

        /// <summary>
        /// Returns the name of the pet that cast the spell, or null if the player did.
        /// </summary>
        public string CurrentPet()
        {
            return CurrentSourceTask?.Name;
        }

        /// <summary>
        /// Indicates whether a pet cast the spell.
        /// </summary>
        public bool IsPet()
        {
            return CurrentSourceTask != null;
        }

        /// <summary>
        /// Returns the name of the target the spell is hitting, or null if there is none.
        /// </summary>
        public string CurrentTarget()
        {
            return CurrentNpcTask?.Json.Name;
        }

        /// <summary>
        /// Indicates whether the simulation has an active target that is alive at the moment.
        /// </summary>
        public bool HaveTarget()
        {
            // Before the fight starts, when the time is below zero, the pre-fight target counts as
            // a target even though it is not present.
            return CurrentNpcTask?.IsPresent == true //Was assigned a target, has one now and the target is alive
                   || CurrentTimeMs < 0 && CurrentNpcTask == PreFightNpcTask; //Have the pre-fight assigned as the target
        }

        /// <summary>
        /// Generates the number of active targets in range of a spell.
        /// </summary>
        public double TargetsInRadius(string name)
        {
            DamageEffects.TryGetValue(name, out DamageEffect target);

            return target?.TargetsInRadius().Count ?? 0;
        }

        /// <summary>
        /// Generates the number of active targets that the player can hit with abilities.
        /// </summary>
        public double TargetsInRange()
        {
            List<NpcTask> targets = GetTargetsInRange();
            return targets.Count;
        }

        /// <summary>
        /// Generates the number of active targets regardless of range.
        /// </summary>
        public double TargetsAvailable()
        {
            List<NpcTask> targets = GetTargetsAvailable();
            return targets.Count;
        }

        /// <summary>
        /// Returns the target's remaining health, or 1 if there is no target.
        /// </summary>
        public double TargetHealthPercent()
        {
            // With no target, health counts as full (1), so health-threshold checks do not fire.
            if (CurrentNpcTask == null)
            {
                return 1;
            }

            return CurrentNpcTask.HealthRemaining();
        }

        /// <summary>
        /// Generates the amount of time remaining on a target, in seconds, which is effectively its max lifespan.
        /// </summary>
        public double TargetSecRemaining()
        {
            if (CurrentNpcTask == null)
            {
                return 0;
            }

            return CurrentNpcTask.SecRemainingInInterval();
        }

        public double TargetSecUntilDeath()
        {
            if (CurrentNpcTask == null)
            {
                return 0;
            }

            return CurrentNpcTask.SecRemainingUntilDeath();
        }

        public double BossHealthPercent()
        {
            if (BossNpcTask == null)
            {
                return 1;
            }

            return BossNpcTask.HealthRemaining();
        }

        public double BossSecRemaining()
        {
            if (BossNpcTask == null)
            {
                // With no boss this returns 1, whereas BossSecUntilDeath returns 0 in the same
                // case.
                return 1;
            }

            return BossNpcTask.SecRemainingInInterval();
        }

        public double BossSecUntilDeath()
        {
            if (BossNpcTask == null)
            {
                return 0;
            }

            return BossNpcTask.SecRemainingUntilDeath();
        }

        /// <summary>
        /// Returns the remaining health of the highest health target in range, or 0 if there is none.
        /// </summary>
        public double HighestTargetHealthPercent()
        {
            double highestPercent = 0;
            foreach (NpcTask task in GetTargetsInRange())
            {
                double percent = task.HealthRemaining();
                if (percent > highestPercent)
                {
                    highestPercent = percent;
                }
            }

            return highestPercent;
        }

        /// <summary>
        /// Returns the name of the ally the spell is being cast on, or null if there is none.
        /// </summary>
        public string CurrentAlly()
        {
            return CurrentAllyTask?.Json.Name;
        }

        /// <summary>
        /// Generates the number of active allies being hit by the spell, including ones with 100% health.
        /// </summary>
        public double AlliesInRadius(string name)
        {
            HealEffects.TryGetValue(name, out HealEffect targetData);

            return targetData != null ? targetData.AlliesInRadius(targetData.AoeMode == AoeModes.CenterOnSelf).Count : 0;
        }

        /// <summary>
        /// Generates the number of active allies being hit by the spell with health lower than the specified threshold percent, exclusively.
        /// </summary>
        public double InjuredAlliesInRadius(string name, double threshold)
        {
            // A threshold of 0 is read as 1, so every ally below full health counts.
            if (threshold == 0)
            {
                threshold = 1;
            }

            HealEffects.TryGetValue(name, out HealEffect targetData);

            // Dead allies are never counted, even when they are within the radius.
            return targetData != null ? targetData.AlliesInRadius(targetData.AoeMode == AoeModes.CenterOnSelf).Count(x => !x.IsDead && x.HealthPercent() < threshold) : 0;
        }

        /// <summary>
        /// Returns the number of allies in an arbitrary radius, optionally centered on the player.
        /// </summary>
        public double AlliesInExplicitRadius(double radiusYd, bool centerOnSelf)
        {
            return GetAlliesInRadius(radiusYd, centerOnSelf).Count;
        }

        /// <summary>
        /// Returns the number of injured allies in an arbitrary radius, optionally centered on the player.
        /// </summary>
        public double InjuredAlliesInExplicitRadius(double radiusYd, bool centerOnSelf, double threshold)
        {
            if (threshold == 0)
            {
                threshold = 1;
            }

            return GetAlliesInRadius(radiusYd, centerOnSelf).Count(x => !x.IsDead && x.HealthPercent() < threshold);
        }

        /// <summary>
        /// Returns the number of injured allies that have a specific hot attached.
        /// </summary>
        public double InjuredAlliesWithHot(string name, double threshold)
        {
            if (threshold == 0)
            {
                threshold = 1;
            }

            int count = 0;
            for (AllyTask t = _firstAlly; t != null; t = t.NextAlly)
            {
                if (!t.IsDead && t.HealthPercent() < threshold && t.HasHot(name))
                {
                    count++;
                }
            }

            return count;
        }

        /// <summary>
        /// Returns the number of yards from the player to the ally, or 0 if there is no ally.
        /// </summary>
        public double DistanceToAlly()
        {
            return CurrentAllyTask?.DistanceYd ?? 0;
        }

        /// <summary>
        /// Returns the number of yards from the player to the target, or 0 if there is no target.
        /// </summary>
        public double DistanceToTarget()
        {
            return CurrentNpcTask?.DistanceYd ?? 0;
        }

        /// <summary>
        /// Returns the slot the passed spell is in, or None if it was not loaded.
        /// </summary>
        public Slots SpellSlot(string name)
        {
            if (SpellActions.TryGetValue(name, out SpellAction spell))
            {
                return spell.Json.Slot;
            }

            // Names that are not spells are looked up among effects, which carry their own slot.
            if (_allEffects.TryGetValue(name, out SpellEffectBase spellEffect))
            {
                return spellEffect.Slot;
            }

            return Slots.None;
        }

        /// <summary>
        /// Generates the amount of damage the passed damage effect would do right now, if called by itself.
        /// </summary>
        public double SpellDamage(string name)
        {
            if (!DamageEffects.TryGetValue(name, out DamageEffect effect))
            {
                return 0;
            }

            // FormulaEffect is swapped so that the damage formula sees this effect as its context,
            // then restored, so nested formula calls leave the caller's context intact. An
            // exception from the formula would skip the restore.
            var oldEffect = FormulaEffect;
            FormulaEffect = effect;
            double dmg = ExecuteDoubleFormula(effect.DamageFunc);
            FormulaEffect = oldEffect;
            return dmg;
        }

        /// <summary>
        /// Generates the amount of healing the passed ability would do right now, if called by itself.
        /// </summary>
        public double SpellHealing(string name)
        {
            if (!HealEffects.TryGetValue(name, out HealEffect effect))
            {
                return 0;
            }

            var oldEffect = FormulaEffect;
            FormulaEffect = effect;
            double heal = ExecuteDoubleFormula(effect.HealFunc);
            FormulaEffect = oldEffect;
            return heal;
        }

        /// <summary>
        /// Generates the number of seconds remaining on the named spell's cooldown.
        /// </summary>
        public double SpellCooldownSec(string name)
        {
            if (SpellActions.TryGetValue(name, out SpellAction spell))
            {
                // The cooldown formula yields milliseconds; divide as double so 1500 becomes 1.5
                // seconds rather than 1.
                return ExecuteIntFormula(spell.CooldownMsFunc) / (double)1000;
            }

            return 0;
        }
    }
}

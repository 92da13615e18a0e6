/*
 * Turns one spell effect's targeting settings into the allies or enemy NPCs the effect reaches.
 * Create and CreateForTarget fill an instance from an EffectJson and compile its count, radius and
 * condition into formula ids through sim.Parser; a value of -1 means no formula. ForEachAlly
 * pushes allies into a callback, and GetNpcs lazily yields NPCs. Both make each candidate the
 * simulator's current ally or target before testing and handing it over, so that formulas see that
 * unit. They also store the zero-based hit index in ChainCountValue and restore the caller's unit
 * afterwards.
 */
using System;
using System.Collections.Generic;
using CyvaRa.OpenSource;
using CyvaRa.Wow.Simulator.Input;

namespace CyvaRa.Wow.Simulator
{
	class TargetModeInfo
	{
		/// <summary>
		/// Shared simulator. Its current ally, current target and ChainCountValue are overwritten
		/// while units are picked.
		/// </summary>
		WowSimulator _sim;

		public TargetModes Mode;
		/// <summary>
		/// Formula id for the target count. When it is -1, Area mode hits one unit.
		/// </summary>
		public int FuncMaxTargets = -1;
		public int FuncRadiusYd = -1;
		public string TargetName;

		public AoeModes AoeMode;
		/// <summary>
		/// Boolean formula id, or -1 for no condition. It is evaluated after SetAlly/SetTarget, so
		/// it tests the candidate unit, and units that fail it do not count as hits.
		/// </summary>
		public int FuncCondition = -1;
		/// <summary>
		/// Read only by GetNpcs, and only in Chain mode.
		/// </summary>
		public bool CanChainBack;
		/// <summary>
		/// When set, the caller's current unit is skipped and does not count as a hit.
		/// </summary>
		public bool OnlySecondary;
		public bool CenterOnSelf;
		public List<string> AoeBuffs;
		public List<string> AoeHots;

		public TargetModeInfo(WowSimulator sim)
		{
			_sim = sim;
		}
		
		/// <summary>
		/// Always builds Area mode. The count and radius ids come already parsed from the caller,
		/// and only the condition is parsed here. When spell is null, a null name is passed to the
		/// parser.
		/// </summary>
		public static TargetModeInfo Create(SpellAction spell, EffectJson json, int funcMaxTargets, int funcRadiusYd, WowSimulator sim)
		{
			var ret = new TargetModeInfo(sim)
			{
				Mode = TargetModes.Area,
				FuncMaxTargets = funcMaxTargets,
				FuncRadiusYd = funcRadiusYd,
				AoeMode = json.AoeMode,
				CanChainBack = json.CanChainBack,
				OnlySecondary = json.OnlySecondaryTargets,
				CenterOnSelf = json.CenterOnSelf
			};

			if (json.AoeCondition != null)
			{
				ret.FuncCondition = sim.Parser.ParseBooleanFormula(spell?.Json.Name, "AoeCondition", json.AoeCondition, false);
			}

			ret.AoeBuffs = json.AoeBuffs;
			ret.AoeHots = json.AoeHots;

			return ret;
		}

		/// <summary>
		/// The mode comes from json.Target. Count and radius are parsed only when present,
		/// otherwise they stay -1.
		/// </summary>
		public static TargetModeInfo CreateForTarget(SpellAction spell, EffectJson json, WowSimulator sim)
		{
			var ret = new TargetModeInfo(sim) { Mode = json.Target, TargetName = json.TargetName };
			if (json.TargetMaxTargets != null) ret.FuncMaxTargets = sim.Parser.ParseDoubleFormula(spell?.Json.Name, "TargetMaxTargets", json.TargetMaxTargets);
			if (json.TargetRadiusYd != null) ret.FuncRadiusYd = sim.Parser.ParseDoubleFormula(spell?.Json.Name, "TargetRadiusYd", json.TargetRadiusYd);
			ret.AoeMode = json.TargetAoeMode;
			ret.OnlySecondary = json.TargetOnlySecondaryTargets;
			ret.CenterOnSelf = json.TargetCenterOnSelf;

			if (json.TargetCondition != null)
			{
				ret.FuncCondition = sim.Parser.ParseBooleanFormula(spell?.Json.Name, "TargetCondition", json.TargetCondition, false);
			}

			ret.AoeBuffs = json.TargetAoeBuffs;
			ret.AoeHots = json.TargetAoeHots;

			return ret;
		}

		public void ForEachAlly(AllyTask currentAlly, Action<AllyTask> action)
		{
			switch (Mode)
			{
				// The current ally is passed on without SetAlly. The final SetAlly(currentAlly) at
				// the end still leaves it current.
				case TargetModes.Current:
					if (currentAlly != null)
						action(currentAlly);
					break;
				case TargetModes.All:
					foreach (var ally in _sim.AllAllies)
					{
						_sim.SetAlly(ally);
						action(ally);
					}
					break;
				case TargetModes.AllExceptCurrent:
					foreach (var ally in _sim.AllAllies)
					{
						if (ally != currentAlly)
						{
							_sim.SetAlly(ally);
							action(ally);
						}
					}
					break;
				case TargetModes.Specific:
					// If the name is unknown, no ally is visited.
					if (_sim.AllyTasks.TryGetValue(TargetName, out var allies))
					{
						foreach (var ally in allies)
						{
							_sim.SetAlly(ally);
							action(ally);
						}
					}

					break;
				case TargetModes.Area:
					int targetsHit = 0;
					// The formula result is truncated, so 3.7 gives 3. A result of 0 or less makes
					// the count unlimited, because every stop check also requires maxTargets > 0.
					int maxTargets = (FuncMaxTargets == -1) ? 1 : (int)_sim.ExecuteDoubleFormula(FuncMaxTargets);

					// Only the MostInjured and BuffThen modes use this centre. The other modes
					// take their allies from AlliesInRadius.
					var centerUnit = CenterOnSelf ? _sim.ClosestAlly[AllyTypes.Self] : currentAlly;

					switch (AoeMode)
					{
						case AoeModes.Random:
							// The callback returns true to keep going and false to stop. Skipped
							// allies return true without counting. With maxTargets 2, the first
							// hit makes targetsHit 1, and 1 < 2 continues; the second hit makes it
							// 2 and stops.
							_sim.Rng.ShuffleForEach(AlliesInRadius(), ally =>
							{
								if (ally.IsDead || (OnlySecondary && ally == currentAlly)) return true;

								_sim.SetAlly(ally);

								if (FuncCondition != -1 && !_sim.ExecuteBoolFormula(FuncCondition)) return true;

								_sim.ChainCountValue = targetsHit;
								action(ally);

								return ++targetsHit < maxTargets || maxTargets <= 0;
							});
							break;

						case AoeModes.RandomInjured:
							_sim.Rng.ShuffleForEach(AlliesInRadius(), ally =>
							{
								// Also skips allies not flagged in InjuredAllies.
								if (ally.IsDead || (OnlySecondary && ally == currentAlly) || !_sim.InjuredAllies[ally.Id]) return true;

								_sim.SetAlly(ally);
								if (FuncCondition != -1 && !_sim.ExecuteBoolFormula(FuncCondition)) return true;

								_sim.ChainCountValue = targetsHit;
								action(ally);

								return ++targetsHit < maxTargets || maxTargets <= 0;
							});
							break;

						case AoeModes.Smart:
							_sim.SmartHealForEach(AlliesInRadius(), true, ally =>
							{
								if (ally.IsDead || (OnlySecondary && ally == currentAlly)) return true;

								_sim.SetAlly(ally);
								if (FuncCondition != -1 && !_sim.ExecuteBoolFormula(FuncCondition)) return true;

								_sim.ChainCountValue = targetsHit;
								action(ally);

								return ++targetsHit < maxTargets || maxTargets <= 0;
							});
							break;

						case AoeModes.MostInjured:
							_sim.MostInjuredHealForEach(_sim.ExecuteDoubleFormula(FuncRadiusYd), centerUnit, ally =>
							{
								if (ally.IsDead || (OnlySecondary && ally == currentAlly)) return true;

								_sim.SetAlly(ally);
								if (FuncCondition != -1 && !_sim.ExecuteBoolFormula(FuncCondition)) return true;

								_sim.ChainCountValue = targetsHit;
								action(ally);

								return ++targetsHit < maxTargets || maxTargets <= 0;
							});
							break;

						case AoeModes.BuffThenSmart:
							// The three BuffThen modes share this call and differ only in the
							// bool? argument: false here, true for MostInjured, null for Closest.
							_sim.BuffThenSmartHealForEach(AoeBuffs, AoeHots, _sim.ExecuteDoubleFormula(FuncRadiusYd), centerUnit, false, ally =>
							{
								if (ally.IsDead || (OnlySecondary && ally == currentAlly)) return true;

								_sim.SetAlly(ally);
								if (FuncCondition != -1 && !_sim.ExecuteBoolFormula(FuncCondition)) return true;

								_sim.ChainCountValue = targetsHit;
								action(ally);

								return ++targetsHit < maxTargets || maxTargets <= 0;
							});
							break;

						case AoeModes.BuffThenMostInjured:
							_sim.BuffThenSmartHealForEach(AoeBuffs, AoeHots, _sim.ExecuteDoubleFormula(FuncRadiusYd), centerUnit, true, ally =>
							{
								if (ally.IsDead || (OnlySecondary && ally == currentAlly)) return true;

								_sim.SetAlly(ally);
								if (FuncCondition != -1 && !_sim.ExecuteBoolFormula(FuncCondition)) return true;

								_sim.ChainCountValue = targetsHit;
								action(ally);

								return ++targetsHit < maxTargets || maxTargets <= 0;
							});
							break;

						case AoeModes.BuffThenClosest:
							_sim.BuffThenSmartHealForEach(AoeBuffs, AoeHots, _sim.ExecuteDoubleFormula(FuncRadiusYd), centerUnit, null, ally =>
							{
								if (ally.IsDead || (OnlySecondary && ally == currentAlly)) return true;

								_sim.SetAlly(ally);
								if (FuncCondition != -1 && !_sim.ExecuteBoolFormula(FuncCondition)) return true;

								_sim.ChainCountValue = targetsHit;
								action(ally);

								return ++targetsHit < maxTargets || maxTargets <= 0;
							});
							break;

						default:
							// Walks allies in the order AlliesInRadius returns them, using the
							// same skip and count rules as the callback modes.
							foreach (var ally in AlliesInRadius())
							{
								if (ally.IsDead || (OnlySecondary && ally == currentAlly)) continue;

								_sim.SetAlly(ally);
								if (FuncCondition != -1 && !_sim.ExecuteBoolFormula(FuncCondition)) continue;

								_sim.ChainCountValue = targetsHit;
								action(ally);
								if (++targetsHit >= maxTargets && maxTargets > 0) break;
							}
							break;
					}

					// Cleared so that formulas run after targeting do not see a stale hit index.
					_sim.ChainCountValue = 0;
					break;

				default:
					throw new NotImplementedException();
			}

			// Gives the caller's ally back its place as current ally after other allies were set.
			_sim.SetAlly(currentAlly);
		}

		List<AllyTask> AlliesInRadius()
		{
			// The area is centred on self when either the CenterOnSelf flag is set or the AoE mode
			// is CenterOnSelf.
			return _sim.GetAlliesInRadius(_sim.ExecuteDoubleFormula(FuncRadiusYd),
				CenterOnSelf || AoeMode == AoeModes.CenterOnSelf);
		}

		/// <summary>
		/// This is an iterator, so nothing here, including the exceptions, runs until enumeration
		/// starts. Each NPC is made the current target right before it is yielded, so the consumer
		/// acts on it while it is current.
		/// </summary>
		public IEnumerable<NpcTask> GetNpcs(NpcTask currentTarget)
		{
			switch (Mode)
			{
				case TargetModes.All:
					foreach (var npc in _sim.AllNpcs)
					{
						_sim.SetTarget(npc);
						yield return npc;
					}
					break;

				case TargetModes.AllExceptCurrent:
					foreach (var npc in _sim.AllNpcs)
					{
						if (npc != currentTarget)
						{
							_sim.SetTarget(npc);
							yield return npc;
						}
					}
					break;
				case TargetModes.Specific:
					if (_sim.NpcTasks.TryGetValue(TargetName, out var npcs))
						foreach (var npc in npcs)
						{
							_sim.SetTarget(npc);
							yield return npc;
						}
					break;
				case TargetModes.Current:
					// Yielded without SetTarget.
					if (currentTarget != null)
						yield return currentTarget;
					break;
				case TargetModes.Area:
					if (CenterOnSelf) throw new ChillFormatException("Center on Self option cannot be used for picking enemy targets right now.");
					IEnumerable<NpcTask> targets;

					switch (AoeMode)
					{
						case AoeModes.Random:
							targets = _sim.Rng.ShuffleIterate(_sim.GetTargetsInRadius(_sim.ExecuteDoubleFormula(FuncRadiusYd)));
							break;
						case AoeModes.BuffThenClosest:
							targets = _sim.BuffThenClosestNpcIterate(AoeBuffs, AoeHots, _sim.ExecuteDoubleFormula(FuncRadiusYd));
							break;
						case AoeModes.Smart:
						case AoeModes.MostInjured:
						case AoeModes.BuffThenSmart:
						case AoeModes.BuffThenMostInjured:
							throw new ChillFormatException($"{AoeMode} AoE mode is not supported for effects that target enemy units.");
						default:
							targets = _sim.GetTargetsInRadius(_sim.ExecuteDoubleFormula(FuncRadiusYd));
							break;
					}

					// targetsHit counts all hits. chainCounter counts hits since the sequence last
					// started, and the chain-back check uses it.
					int targetsHit = 0, chainCounter = 0;
					int maxTargets = (FuncMaxTargets == -1) ? 1 : (int)_sim.ExecuteDoubleFormula(FuncMaxTargets);

					var enumerator = targets.GetEnumerator();
						while (true)
						{
							bool moveNext = enumerator.MoveNext();

							// Check if chain forward ended and whether we need to chain back
							if (!moveNext)
							{
								// Restarts only if the pass that just ended produced a hit. If a
								// full pass yields nothing, for example because OnlySecondary
								// skipped the only NPC, chainCounter stays 0 and the loop ends
								// instead of cycling. Example, if Reset restarts from the first
								// item: NPCs A and B with maxTargets 4 give A, B, A, B.
								if (AoeMode == AoeModes.Chain && CanChainBack && chainCounter > 0 && maxTargets > 0)
								{
									// Chain back
									enumerator.Reset();
									moveNext = enumerator.MoveNext();
									chainCounter = 0;
								}

								if (!moveNext) break;
							}

							var npc = enumerator.Current;

							if (OnlySecondary && npc == currentTarget)
								continue;

							_sim.SetTarget(npc);
							if (FuncCondition != -1 && !_sim.ExecuteBoolFormula(FuncCondition)) continue;

							_sim.ChainCountValue = targetsHit;
							yield return npc;
							// This stop check comes before ++chainCounter, so the last hit is not
							// added to the pass count.
							if (++targetsHit >= maxTargets && maxTargets > 0) break;
							++chainCounter;
						}

					// Resets the hit index for formulas evaluated after targeting.
					_sim.ChainCountValue = 0;
					break;

				default:
					throw new NotImplementedException();
			}

			// Runs only when enumeration reaches its end. If the consumer stops early, the last
			// yielded NPC stays the current target.
			_sim.SetTarget(currentTarget);
		}
	}
}

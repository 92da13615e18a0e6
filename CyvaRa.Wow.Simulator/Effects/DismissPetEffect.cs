/*
 * Dismisses pets by name when executed, with the configured mode choosing which instances. The
 * modes are: the pet currently acting as the simulation source, every instance, the
 * earliest-scheduled ones, or a random subset. The count formula for the Oldest and Random modes
 * is parsed once at initialization and evaluated on each execution.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyvaRa.OpenSource;
using CyvaRa.Wow.Simulator.Input;

namespace CyvaRa.Wow.Simulator.Effects
{
    internal class DismissPetEffect : SpellEffectBase
    {
        public string PetName;
        private PetDismissModes _dismissMode;
        /// <summary>
        /// Stays -1 in Current mode or when no DismissCount formula is given.
        /// </summary>
        private int _dismissCountFunc = -1;

        public DismissPetEffect(WowSimulator sim, EffectJson json, SpellAction spell)
            : base(sim, json, spell)
        {
            Initialize();
        }

        protected override void OnInitialize()
        {
            PetName = Json.PetName;
            _dismissMode = Json.DismissMode;
            if (_dismissMode != PetDismissModes.Current && Json.DismissCount != null)
            {
                _dismissCountFunc = _sim.Parser.ParseIntFormula(Spell?.Name, nameof(Json.DismissCount), Json.DismissCount);
            }
        }

        protected override void OnReset()
        {
        }

        protected override void OnExecute()
        {
            if (_dismissMode == PetDismissModes.Current)
            {
                // Current mode dismisses the source only if its name matches, so firing from
                // another source does nothing.
                if (_sim.CurrentSourceTask != null && _sim.CurrentSourceTask.Name == PetName)
                {
                    _sim.CurrentSourceTask.Dismiss();
                }
            }
            else
            {
                if (_sim.PetsByName.TryGetValue(PetName, out HashSet<PetInstanceTask> hashSet))
                {
                    switch (_dismissMode)
                    {
                        case PetDismissModes.All:
                            // Loops over a copy, so the loop does not depend on whether Dismiss
                            // changes the set.
                            foreach (var pet in hashSet.ToList())
                            {
                                pet.Dismiss();
                            }

                            break;
                        case PetDismissModes.Oldest:
                            int count = _sim.ExecuteIntFormula(_dismissCountFunc);
                            // Orders pets by next scheduled time, with unscheduled pets last and
                            // ties broken by Id. For example, times 500, 200 and unscheduled with
                            // count 2 dismiss the 200 and 500 pets.
                            var l_old = hashSet.OrderBy(x => x.ScheduledTimeMs == SimulatorTask.NOT_SCHEDULED ? int.MaxValue : x.ScheduledTimeMs).ThenBy(x => x.Id).ToList();

                            // The count is capped at the number of pets, so a larger count
                            // dismisses all of them and zero or a negative count dismisses none.
                            for (int i = 0; i < Math.Min(l_old.Count, count); i++)
                            {
                                l_old[i].Dismiss();
                            }

                            break;
                        case PetDismissModes.Random:
                            count = _sim.ExecuteIntFormula(_dismissCountFunc);
                            var l_rand = hashSet.ToList();
                            // The shuffle draws from the simulator's shared RNG and works on a
                            // copy of the set.
                            _sim.Rng.Shuffle(l_rand);

                            for (int i = 0; i < Math.Min(l_rand.Count, count); i++)
                            {
                                l_rand[i].Dismiss();
                            }

                            break;
                        default:
                            throw new NotImplementedException();
                    }
                }
            }
        }
    }
}

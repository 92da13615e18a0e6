/*
 * Decides whether a triggered effect or spell fires, and runs it when it does. The constructor
 * reads the JSON and picks one of four chance models: guaranteed, flat percent, real
 * procs-per-minute, or a shuffled deck of cards. It compiles each formula through the simulator's
 * parser and ends by calling Reset, which restores per-run timing state and must run again before
 * each new simulation. TryEffects sets the simulator's slot and unpredictable flag, calls Try to
 * roll, and passes each success to DoEffects. DoEffects runs the effect with the simulator's
 * trigger fields swapped in and then restored. Cooldown and last-proc times are kept globally, per
 * target NPC, or per source, keyed through the simulator's current source and NPC tasks.
 */
using MathNet.Numerics.Distributions;
using System;
using System.Collections.Generic;
using CyvaRa.Wow.Simulator.Data;
using CyvaRa.Wow.Simulator.Effects;
using CyvaRa.Wow.Simulator.Input;
using CyvaRa.OpenSource;
using System.Linq;

namespace CyvaRa.Wow.Simulator
{
  internal class Proc
  {
    /// <summary>
    /// Last-proc time used when a proc starts combat ready: 120 s before zero. At time 0 with 1
    /// proc per minute, the real-PPM multiplier is 1 + (120000/60000 - 1.5) * 3 = 2.5, and any
    /// cooldown of 120 s or less is already over.
    /// </summary>
    private const double LAST_PROC_MS = -120000;
    /// <summary>
    /// Cap on the time since the last successful proc that feeds the real-PPM bad-luck multiplier.
    /// </summary>
    private const double RPPM_LAST_SUCCESSFUL_PROC_MAX = 1000000;
    /// <summary>
    /// Cap on the time since the last chance. However long the gap, a single real-PPM roll
    /// accumulates at most 10 s worth of chance.
    /// </summary>
    private const double RPPM_LAST_CHANCE_MAX = 10000;

    private WowSimulator _sim;
    private double _lastProcMs;
    private double _lastProcChanceMs;
    private int _cdMs;
    private int _procs;

    /// <summary>
    /// Per-target state, keyed by NPC id. Reset allocates these maps only when the cooldown is per
    /// target.
    /// </summary>
    private Dictionary<int, int> _cdByTargetMs;
    private Dictionary<int, double> _lastProcMsByTarget;
    private Dictionary<int, double> _lastProcChanceMsByTarget;

    /// <summary>
    /// Per-source state, keyed by pet id or player id. Reset allocates these maps only when the
    /// cooldown is per source and not per target.
    /// </summary>
    private Dictionary<int, int> _cdBySourceMs;
    private Dictionary<int, double> _lastProcMsBySource;
    private Dictionary<int, double> _lastProcChanceMsBySource;

    /// <summary>
    /// -1 means no count formula was given, so each proc runs its effect once. The other _func
    /// fields hold parser handles that are later evaluated through the simulator's Execute*Formula
    /// methods.
    /// </summary>
    private readonly int _funcCount = -1;
    private readonly ProcTriggerTypes _triggerType;
    private readonly SimProcTypes _type;
    private readonly int _funcChance;
    private readonly int _funcCooldownMs;
    private readonly bool _cdPerTarget;
    private readonly bool _cdPerSource;
    private readonly bool _disableUsp;
    private readonly bool _procsOnEnterCombat;
    /// <summary>
    /// Try sets this when the outcome was random. TryEffects then ORs it into the simulator's
    /// unpredictable-event flag.
    /// </summary>
    private bool _unpredictable;

    private int _deckPos;
    /// <summary>
    /// Cards that are true proc; _deckPos is the index of the next card to draw.
    /// </summary>
    private bool[] _deck;

    private readonly ProcTriggerUnitFilters _units;

    private readonly UnitModes _actorMode;
    private readonly HashSet<string> _actorNames;
    private readonly int _actorPetCondFunc;

    private SpellEffectBase _effect;
    private SpellAction _spell;

    /// <summary>
    /// Sort key for SortProcs. Explicit values are 100 or less, or 10,000 or more. Default values
    /// are 100 + defaultOrder, which falls between those two ranges.
    /// </summary>
    public int Order;

    public Proc(WowSimulator sim, SpellAction spell, SpellEffectBase effect, ProcTriggerJson json, int defaultOrder)
    {
      _sim = sim;
      _effect = effect;
      _spell = spell;

      _triggerType = json.Type;

      if (json.Order != 0)
      {
        // An explicit order of 500 throws, while 50 or 10,000 is accepted. Negative values also
        // pass this check.
        if (json.Order > 100 && json.Order < 10000)
        {
          throw new ChillFormatException($"A proc with a specific order must have a value 100 or less (to go before unordered procs) or 10,000 or more (to go after unordered procs). You specified {json.Order}.");
        }

        Order = json.Order;
      }
      else
      {
        // A defaultOrder of 5 gives 105. A defaultOrder of 9,899 gives 9,999, which throws.
        Order = 100 + defaultOrder;
        if (Order >= 9999)
        {
          throw new ChillFormatException("Too many procs wired up.");
        }
      }

      if (json.Filter != null)
      {
        _units = json.Filter.Units;
      }

      // Precedence when several are set: guaranteed, then Rppm, then DeckProcs, then
      // ChancePercent.
      if (json.IsGuaranteed)
      {
        _type = SimProcTypes.Guaranteed;
        _funcCooldownMs = _sim.Parser.ParseSecFormulaAsMs(spell?.Json?.Name, nameof(ProcTriggerJson.CooldownSec), json.CooldownSec);
      }
      else if (json.Rppm != null)
      {
        _type = SimProcTypes.RealPpm;
        _funcChance = _sim.Parser.ParseDoubleFormula(spell?.Json?.Name, nameof(ProcTriggerJson.Rppm), json.Rppm);
        _procsOnEnterCombat = json.ProcsOnEnterCombat;
        _disableUsp = json.DisableUsp;
        _funcCooldownMs = _sim.Parser.ParseSecFormulaAsMs(spell?.Json?.Name, nameof(ProcTriggerJson.CooldownSec), json.CooldownSec);
      }
      else if (json.DeckProcs != null)
      {
        _type = SimProcTypes.DeckOfCards;
        // The deck counts are evaluated once, here, against the current simulator state, not on
        // each roll.
        int deckProcs = Convert.ToInt32(_sim.Parser.ParseDoubleFormulaNoCache(spell?.Json?.Name, nameof(ProcTriggerJson.DeckProcs), json.DeckProcs)(_sim));
        int deckSize = Convert.ToInt32(_sim.Parser.ParseDoubleFormulaNoCache(spell?.Json?.Name, nameof(ProcTriggerJson.DeckSize), json.DeckSize)(_sim));
        // Clamped to the deck size, so 5 procs in a deck of 3 makes every card a proc.
        if (deckProcs >= deckSize)
        {
          deckProcs = deckSize;
        }

        // a deck of 0 cards, or a zero chance should result in a non-procing proc
        // work around by turning it into a non-procing chance proc
        if (deckSize <= 0 || deckProcs <= 0)
        {
          _type = SimProcTypes.Percent;
          _funcChance = _sim.Parser.ParseDoubleFormula(spell?.Json?.Name, nameof(ProcTriggerJson.ChancePercent), null);
          _funcCooldownMs = _sim.Parser.ParseSecFormulaAsMs(spell?.Json?.Name, nameof(ProcTriggerJson.CooldownSec), null);
        }
        else
        {
          // Two procs in a deck of 5 gives [true, true, false, false, false] before Reset shuffles
          // it.
          _deck = new bool[deckSize];
          for (int i = 0; i < _deck.Length; i++)
          {
            _deck[i] = i < deckProcs;
          }
          _funcCooldownMs = _sim.Parser.ParseSecFormulaAsMs(spell?.Json?.Name, nameof(ProcTriggerJson.CooldownSec), json.CooldownSec);
        }
      }
      else
      {
        _type = SimProcTypes.Percent;
        _funcChance = _sim.Parser.ParseDoubleFormula(spell?.Json?.Name, nameof(ProcTriggerJson.ChancePercent), json.ChancePercent);
        _funcCooldownMs = _sim.Parser.ParseSecFormulaAsMs(spell?.Json?.Name, nameof(ProcTriggerJson.CooldownSec), json.CooldownSec);
      }

      _cdPerTarget = json.IsCooldownPerTarget;
      _cdPerSource = json.IsCooldownPerSource;

      if (json.Count != null)
      {
        _funcCount = _sim.Parser.ParseIntFormula(spell?.Json?.Name, nameof(ProcTriggerJson.Count), json.Count);
      }

      _actorMode = json.Unit;
      _actorNames = json.UnitNames;
      // The pet condition is compiled only in pet-conditional mode; otherwise the handle stays 0.
      if (_actorMode == UnitModes.PetConditional)
      {
        _actorPetCondFunc = _sim.Parser.ParseBooleanFormula(spell?.Json?.Name, nameof(ProcTriggerJson.UnitPetCondition), json.UnitPetCondition);
      }

      // Reset also shuffles the deck and creates the keyed maps, so the proc is usable straight
      // after construction.
      Reset();
    }

    /// <summary>Reset for a new simulation.</summary>
    public void Reset()
    {
      // With enter-combat procs, the last chance is set 10 s in the past, so the first real-PPM
      // roll at time 0 gets the full window. Otherwise both times start at 0, and a first roll at
      // time t only counts t ms.
      if (_procsOnEnterCombat)
      {
        _lastProcMs = LAST_PROC_MS;
        _lastProcChanceMs = 0 - RPPM_LAST_CHANCE_MAX;
      }
      else
      {
        _lastProcMs = 0;
        _lastProcChanceMs = 0;
      }

      _cdMs = 0;
      _procs = 0;
      _unpredictable = false;

      if (_deck != null)
      {
        _sim.Rng.Shuffle(_deck);
        _deckPos = 0;
      }

      // Per-target takes precedence when both flags are set, which matches the branch order in
      // Try.
      if (_cdPerTarget)
      {
        _cdByTargetMs = new Dictionary<int, int>();
        _lastProcMsByTarget = new Dictionary<int, double>();
        _lastProcChanceMsByTarget = new Dictionary<int, double>();
      }
      else if (_cdPerSource)
      {
        _cdBySourceMs = new Dictionary<int, int>();
        _lastProcMsBySource = new Dictionary<int, double>();
        _lastProcChanceMsBySource = new Dictionary<int, double>();
      }
    }

    /// <summary>Execute a bunch of effects.</summary>
    public void TryEffects(SpellAction triggerSpell = null, SpellEffectBase trigger = null, string label = null)
    {
      // The slot and unpredictable flag are saved so they can be restored, because procs can fire
      // inside another effect's execution.
      bool oldUnpredictable = _sim.InUnpredictableEvent;
      Slots oldSlot = _sim.SpellSlotValue;
      if (_effect != null)
      {
        _sim.SpellSlotValue = _effect.Slot;
      }
      else if (_spell != null)
      {
        _sim.SpellSlotValue = _spell.Json.Slot;
      }
      // if the slot is "-", make sure it doesn't pick up the hit_trigger that caused this proc
      if (_sim.SpellSlotValue == Slots.None)
      {
        _sim.SpellSlotValue = Slots.Special;
      }

      // The unpredictable flag, unit loop and effects are only touched when the roll succeeds.
      if (Try())
      {
        // Effects run from here count as unpredictable if the outer context was unpredictable or
        // this roll was random.
        _sim.InUnpredictableEvent = oldUnpredictable || _unpredictable;

        int effectCount = 1;
        if (_funcCount != -1)
        {
          // The count formula is evaluated on each successful proc, after the roll.
          effectCount = _sim.ExecuteIntFormula(_funcCount);
        }

        if (_actorMode == UnitModes.Self)
        {
          DoEffects(effectCount, triggerSpell, trigger, label);
        }
        else
        {
          // doing a unit mode lookup is essentially a way of doing a for each at runtime, but has to happen in a submethod to preserve closure behavior
          PetInstanceTask caster = _sim.CurrentSourceTask;
          // The caster and target are captured once and restored after each unit, so every unit
          // starts from the same context and the caller gets its own context back.
          NpcTask target = _sim.CurrentNpcTask;

          var units = _sim.GetUnitModeUnits(_actorMode, _actorNames, _actorPetCondFunc);
          foreach (var unit in units)
          {
            _sim.SetSource(unit, true);
            DoEffects(effectCount, triggerSpell, trigger, label);
            _sim.SetSource(caster);
            _sim.SetTarget(target);
          }
        }

        _sim.InUnpredictableEvent = oldUnpredictable;
      }

      _sim.SpellSlotValue = oldSlot;
    }

    private void DoEffects(int count, SpellAction triggerSpell, SpellEffectBase trigger, string label)
    {
      // A count of 0 or less runs nothing.
      for (int j = 0; j < count; j++)
      {
        if (_effect != null)
        {
          // Pushed only when logging is on and a label is given; the matching Pop below uses the
          // same test, keeping the stack balanced.
          if (_sim.IsLoggingEnabled && label != null)
          {
            _sim.TriggerLabelStack.Push(label);
          }

          // set the "current proc" so it can be read in effects
          SpellAction oldTriggerSpell = _sim.TriggerSpellAction;
          SpellEffectBase oldTriggerEffect = _sim.TriggerEffect;
          bool oldTriggerSpellIsDirect = _sim.TriggerSpellIsDirectCast;
          ProcTriggerTypes oldTriggerType = _sim.TriggerTypeValue;

          _sim.TriggerSpellAction = triggerSpell;
          _sim.TriggerEffect = trigger;
          _sim.TriggerSpellIsDirectCast = false;
          _sim.TriggerTypeValue = _triggerType;
          // The trigger fields and stack depth are restored after Execute, so nested procs see
          // their own trigger and the outer one sees its own again.
          _sim.TriggerStackCount++;

          _effect.Execute();

          _sim.TriggerSpellAction = oldTriggerSpell;
          _sim.TriggerEffect = oldTriggerEffect;
          _sim.TriggerSpellIsDirectCast = oldTriggerSpellIsDirect;
          _sim.TriggerTypeValue = oldTriggerType;
          _sim.TriggerStackCount--;

          if (_sim.IsLoggingEnabled && label != null)
          {
            _sim.TriggerLabelStack.Pop();
          }
        }
        else if (_spell != null)
        {
          // The spell path passes only the label; it does not set the trigger fields.
          _spell.ExecuteFromTrigger(label);
        }
      }
    }

    /// <summary>Executes this and figures out whether it procced.</summary>
    public bool Try()
    {
      double rng = 0;
      // Cleared first, so a roll that is filtered out or on cooldown never leaves a stale true
      // behind.
      _unpredictable = false;

      // any triggers that dont meet this target filter are ignored
      switch (_units)
      {
        case ProcTriggerUnitFilters.Player:
          if (_sim.CurrentSourceTask != null)
          {
            return false;
          }
          break;
        case ProcTriggerUnitFilters.Pet:
          if (_sim.CurrentSourceTask == null)
          {
            return false;
          }
          break;
      }

      // The source key: the current pet's id, or the player's id when no pet is the source.
      int id = _sim.CurrentSourceTask?.Id ?? _sim.Player.Id;
      double lastProcMs = _lastProcMs;
      int cdMs = _cdMs;
      if (_cdPerTarget)
      {
        cdMs = _cdByTargetMs.GetOrDefault(_sim.CurrentNpcTask.Id, 0);
        lastProcMs = _lastProcMsByTarget.GetOrDefault(_sim.CurrentNpcTask.Id, _procsOnEnterCombat ? LAST_PROC_MS : 0);
      }
      else if (_cdPerSource)
      {
        cdMs = _cdBySourceMs.GetOrDefault(id, 0);
        lastProcMs = _lastProcMsBySource.GetOrDefault(id, _procsOnEnterCombat ? LAST_PROC_MS : 0);
      }
      // Clamped so the elapsed time computed from it is never negative.
      lastProcMs = Math.Min(lastProcMs, _sim.CurrentTimeMs);

      switch (_type)
      {
        case SimProcTypes.Guaranteed:
          // With a last proc at 5,000 ms and a 3,000 ms cooldown, the proc is ready again from
          // 8,000 ms.
          if (cdMs == 0 || lastProcMs + cdMs <= _sim.CurrentTimeMs)
          {
            rng = 1;
          }
          break;
        case SimProcTypes.Percent:
          if (cdMs == 0 || lastProcMs + cdMs <= _sim.CurrentTimeMs)
          {
            // The formula result is used directly as a probability against NextDouble, so 0.25
            // means 25% and 1 or more always procs.
            rng = _sim.ExecuteDoubleFormula(_funcChance);
          }

          break;
        case SimProcTypes.RealPpm:
          // this implements the blizzard heuristic
          if (cdMs == 0 || lastProcMs + cdMs <= _sim.CurrentTimeMs)
          {
            // Here the formula gives procs per minute.
            double chance = _sim.ExecuteDoubleFormula(_funcChance);
            if (chance > 0)
            {
              double myLastProcChanceMs = _lastProcChanceMs;
              if (_cdPerTarget)
              {
                myLastProcChanceMs = _lastProcChanceMsByTarget.GetOrDefault(_sim.CurrentNpcTask.Id, _procsOnEnterCombat ? 0 - RPPM_LAST_CHANCE_MAX : 0);
              }
              else if (_cdPerSource)
              {
                myLastProcChanceMs = _lastProcChanceMsBySource.GetOrDefault(id, _procsOnEnterCombat ? 0 - RPPM_LAST_CHANCE_MAX : 0);
              }
              myLastProcChanceMs = Math.Min(myLastProcChanceMs, _sim.CurrentTimeMs);

              // At 2 procs per minute with 3,000 ms since the last chance: 2 * 3000 / 60000 = 0.1.
              var chanceSince = Math.Min(_sim.CurrentTimeMs - myLastProcChanceMs, RPPM_LAST_CHANCE_MAX);
              rng = chance * chanceSince / 60000.0;

              if (!_disableUsp)
              {
                // Bad-luck boost. At 2 procs per minute the expected interval is 30,000 ms. With
                // 60,000 ms since the last proc, the multiplier is 1 + (2 - 1.5) * 3 = 2.5,
                // raising 0.1 to 0.25. Below 1.5 intervals the multiplier floors at 1.
                var rppmMs = 60000.0 / chance;
                var uspSince = Math.Min(_sim.CurrentTimeMs - lastProcMs, RPPM_LAST_SUCCESSFUL_PROC_MAX);
                rng *= Math.Max(1, 1 + (uspSince / rppmMs - 1.5) * 3);
              }
            }
          }

          break;
        case SimProcTypes.DeckOfCards:
          if (cdMs == 0 || lastProcMs + cdMs <= _sim.CurrentTimeMs)
          {
            // A card is drawn only when off cooldown. When the deck runs out it is reshuffled and
            // drawing starts again from the first card.
            rng = _deck[_deckPos++] ? 1 : 0;
            if (_deckPos >= _deck.Length)
            {
              _sim.Rng.Shuffle(_deck);
              _deckPos = 0;
            }
          }
          break;
        default:
          throw new NotImplementedException();
      }

      bool didProc = false;
      // A zero chance, whether from cooldown or the formula, skips the roll and leaves the
      // last-chance time unchanged. Ineligible attempts therefore keep building real-PPM chance.
      if (rng > 0)
      {
        // A deck draw counts as unpredictable even when the card makes it certain.
        _unpredictable = rng < 1 || _type == SimProcTypes.DeckOfCards;
        if (rng == 1 || _sim.Rng.NextDouble() <= rng)
        {
          // The global last-proc time and cooldown are written even in keyed modes; keyed reads
          // use the maps instead.
          _lastProcMs = _sim.CurrentTimeMs;
          if (_cdPerTarget)
          {
            _lastProcMsByTarget[_sim.CurrentNpcTask.Id] = _lastProcMs;
          }
          else if (_cdPerSource)
          {
            _lastProcMsBySource[id] = _lastProcMs;
          }

          // The cooldown formula is evaluated at proc time.
          _cdMs = _sim.ExecuteIntFormula(_funcCooldownMs);
          if (_cdPerTarget)
          {
            _cdByTargetMs[_sim.CurrentNpcTask.Id] = _cdMs;
          }
          else if (_cdPerSource)
          {
            _cdBySourceMs[id] = _cdMs;
          }

          _procs++;
          didProc = true;
        }

        // The last-chance time is updated after every actual roll, whether it succeeded or not.
        _lastProcChanceMs = _sim.CurrentTimeMs;
        if (_cdPerTarget)
        {
          _lastProcChanceMsByTarget[_sim.CurrentNpcTask.Id] = _lastProcChanceMs;
        }
        else if (_cdPerSource)
        {
          _lastProcChanceMsBySource[id] = _lastProcChanceMs;
        }
      }

      return didProc;
    }

    /// <summary>
    /// Sorts in place by ascending Order; a null array is ignored.
    /// </summary>
    public static void SortProcs(Proc[] procs)
    {
      if (procs == null) return;

      Array.Sort(procs, (a, b) => a.Order - b.Order);
    }
  }
}

/*
 * Base for a spell's effects. The constructor finds or registers a shared spell identifier, turns
 * the optional cooldown and execute-condition formulas into parser handles, and picks an equipment
 * slot. Execute checks the condition and sets the simulator's current slot. It then runs OnExecute
 * either through a per-actor cooldown or under the recursion counter, and restores the slot
 * afterwards. Subclasses supply OnInitialize, OnExecute and OnReset, and call Initialize from
 * their own constructors. The logging helpers stamp each event with the current time, actor and
 * identifier, and add trigger-chain text when the effect runs from a proc.
 */
namespace CyvaRa.Wow.Simulator.Effects
{
    using Log;
    using Log.Events;
    using Simulator.Input;
    using System.Collections.Generic;
    using System.Linq;

    internal abstract class SpellEffectBase : WowSimulatorActionBase
    {
        /// <summary>
        /// Copied from Json.NoReport; IsReportEnabled combines it with the simulator-wide flag.
        /// </summary>
        private bool _noReport;

        public SpellAction Spell { get; private set; }
        public EffectJson Json { get; private set; }
        /// <summary>
        /// Drawn from the simulator's effect counter; other effects sort by it to get a stable
        /// order.
        /// </summary>
        public int UniqueId;
        public string Name;
        public SpellIdentifier Identifier;

        public PetInstanceTask Source { get; protected set; }
        public NpcTask Target { get; protected set; }
        public AllyTask AllyTarget { get; protected set; }
        public PetInstanceTask Pet { get; protected set; }

        public int SourceId
        {
            get { return Source != null ? Source.Id : _sim.Player.Id; }
        }

        public bool IsActive { get; protected set; }

        protected Slots _slot;
        public Slots Slot { get { return _slot; } }

        /// <summary>
        /// A value of -1 means no cooldown formula was given; otherwise it holds the parser's
        /// formula handle.
        /// </summary>
        private int _funcCooldownMs = -1;
        /// <summary>
        /// Keyed by CurrentActorUniqueId, so the player and each pet instance get a separate
        /// CooldownTask for this effect.
        /// </summary>
        private Dictionary<int, CooldownTask> _cdTasks = new Dictionary<int, CooldownTask>();
        private int _funcExecuteCondition = -1;

        public SpellEffectBase(WowSimulator sim, EffectJson json, SpellAction spell)
            : base(sim)
        {
            Json = json;
            Spell = spell;
            UniqueId = _sim.GetEffectId();

            if (!string.IsNullOrEmpty(json.Name))
            {
                Name = json.Name;
                // Effects with a nonzero Json.Id share an identifier by id, and id-less effects
                // share one by name. For example, Id 0 with name "Foo" gives the key "sFoo".
                string key = "s" + (Json.Id == 0 ? json.Name : Json.Id.ToString());

                if (!_sim.UniqueSpells.TryGetValue(key, out Identifier))
                {
                    Identifier = new SpellIdentifier
                    {
                        Id = _sim.GetNextSpellId(),
                        TheoryUrl = spell?.Json.ToTheoryUrlFragment(),
                        Name = string.IsNullOrEmpty(Json.TitleOverride) ? Json.Title : Json.TitleOverride,
                        SpellId = Json.Id,
                        CustomGroupSpellId = Json.GroupUnderId,
                        Icon = Json.Icon,
                        School = (int)Json.GetSchool(spell?.Json.GetSchool() ?? 0),
                        IsPlayerSpell = true,
                    };
                    // Registers the new identifier both by its generated id and by its key, so
                    // later effects with the same key reuse it.
                    _sim.Spells[Identifier.Id] = _sim.UniqueSpells[key] = Identifier;
                }
            }
            else
            {
                // A nameless effect takes the owning spell's name and identifier, so Spell must be
                // non-null on this path.
                Name = Spell.Name;
                Identifier = Spell.Identifier;
            }

            if (json.CooldownSec != null)
            {
                _funcCooldownMs = _sim.Parser.ParseSecFormulaAsMs(spell?.Json.Name, nameof(json.CooldownSec), json.CooldownSec);
            }

            if (json.ExecuteCondition != null)
            {
                _funcExecuteCondition = _sim.Parser.ParseBooleanFormula(spell?.Json.Name, nameof(json.ExecuteCondition), json.ExecuteCondition);
            }

            // Only item and enchant spells carry a slot; every other effect, and an item with no
            // slot, falls through to Special.
            if (spell?.Json.IsItem == true || spell?.Json.IsEnchant == true)
            {
                _slot = spell.Json.Slot;
            }
            if (_slot == Slots.None)
            {
                _slot = Slots.Special;
            }

            _noReport = Json.NoReport;
        }

        protected void CloneBase(SpellEffectBase other)
        {
        }

        protected abstract void OnInitialize();
        protected abstract void OnExecute();
        protected abstract void OnReset();

        /// <summary>
        /// Each proc runs with TriggerSpellValue set to this effect's spell. The previous value is
        /// restored after every proc, so a proc that changes it cannot affect the next one or the
        /// caller.
        /// </summary>
        protected virtual void TryProcs(Proc[] procs)
        {
            if (procs == null) return;

            var prevTriggerSpell = _sim.TriggerSpellValue;

            for (int i = 0; i < procs.Length; i++)
            {
                _sim.TriggerSpellValue = Spell;
                procs[i].TryEffects(null, this, Identifier.Name);
                _sim.TriggerSpellValue = prevTriggerSpell;
            }
        }

        /// <summary>
        /// Grows the array by copying it into a list and back. A null array becomes a one-element
        /// array.
        /// </summary>
        protected void AddProc(Proc proc, ref Proc[] array)
        {
            if (array == null)
            {
                array = new[] { proc };
            }
            else
            {
                var arrayList = array.ToList();
                arrayList.Add(proc);
                array = arrayList.ToArray();
            }
        }

        protected void Initialize()
        {
            OnInitialize();
        }

        public override void Execute()
        {
            // A false condition returns here, before the slot is swapped, so there is nothing to
            // restore.
            if (_funcExecuteCondition != -1)
            {
                if (!_sim.ExecuteBoolFormula(_funcExecuteCondition)) return;
            }

            // The current slot is saved and restored around the body so that nested effects see
            // this effect's slot only while it runs.
            var prevSlot = _sim.SpellSlotValue;
            _sim.SpellSlotValue = _slot;

            if (_funcCooldownMs != -1)
            {
                int key = CurrentActorUniqueId();
                CooldownTask cd;
                // The cooldown is created lazily for the acting unit and reset once before first
                // use.
                if (!_cdTasks.TryGetValue(key, out cd))
                {
                    cd = _cdTasks[key] = new CooldownTask(_sim, _sim.CurrentSourceTask, _funcCooldownMs, Json.MaxCharges, Json.SnapshotCooldown, Name);
                    cd.Reset();
                }
                // With no charges left, the effect is skipped without running OnExecute. After a
                // successful run the cooldown is started.
                if (cd.Charges > 0)
                {
                    OnExecute();
                    _sim.ExecuteIntFormula(_funcCooldownMs);
                    cd.Start(true);
                }
            }
            else
            {
                // Only the no-cooldown path counts recursion depth. CheckRecursion is given the
                // name after the counter has been raised.
                _sim.RecursionCounter++;
                _sim.CheckRecursion(Name);
                OnExecute();
                _sim.RecursionCounter--;
            }

            _sim.SpellSlotValue = prevSlot;
        }

        /// <summary>
        /// Resets every actor's cooldown and clears IsActive before the subclass reset runs.
        /// </summary>
        public override void Reset()
        {
            foreach (var cd in _cdTasks.Values)
            {
                cd.Reset();
            }
            IsActive = false;

            OnReset();
        }

        public override bool CanExecute(PetInstanceTask pet)
        {
            return true;
        }

        public bool CanTriggerFrom(ProcTriggerFilterJson filter)
        {
            // DisableProcs blocks triggering only when no filter is given; when a filter is
            // present, its Passes result decides.
            if (Json.DisableProcs && filter == null) return false;
            return filter == null || filter.Passes(this, _sim.Character.SubSpec);
        }

        public bool IsFromProc()
        {
            // True whenever the simulator's trigger stack is non-empty, meaning this run came from
            // a proc chain.
            return _sim.TriggerStackCount > 0;
        }

        public bool IsReportEnabled
        {
            get { return _sim.IsReportEnabled && !_noReport; }
        }

        /// <summary>
        /// For a pet, returns the first unit id mapped from the pet's name, not the instance id.
        /// With useSource it uses this effect's Source instead of the current actor.
        /// </summary>
        protected int CurrentReportActorId(bool useSource = false)
        {
            if (useSource)
            {
                return Source != null ? _sim.PetToFirstUnitId[ Source.Name] : _sim.Player.Id;
            }

            return _sim.CurrentSourceTask != null ? _sim.PetToFirstUnitId[_sim.CurrentSourceTask.Name] : _sim.Player.Id;
        }

        protected int CurrentActorId()
        {
            // Returns the actor's identifier id. CurrentActorUniqueId below returns the instance
            // id instead, which is what cooldowns and dots are keyed by.
            return _sim.CurrentSourceTask?.Identifier.Id ?? _sim.Player.Id;
        }

        protected int CurrentActorUniqueId()
        {
            return _sim.CurrentSourceTask?.Id ?? _sim.Player.Id;
        }

        protected void LogInfoEvent(string result, string info = null, int sourceId = -1, int targetId = 0)
        {
            var evt = new SpellEvent();
            evt.TimeOffsetMs = _sim.CurrentTimeMs;
            evt.SourceId = sourceId == -1 ? CurrentActorId() : sourceId;
            evt.TargetId = targetId;
            evt.SpellId = Identifier.Id;
            // Spell id 6603 is logged as a swing; every other spell is logged as a spell.
            evt.Type = Identifier.SpellId == 6603 ? SpellTypes.Swing : SpellTypes.Spell;
            _sim.Log.Add(evt);

            var parts = new List<string>();
            // Info text is always stored here, starting with the result and "__", followed by any
            // info and the trigger label.
            parts.Add(result + "__");
            if (info != null)
            {
                parts.Add(info);
            }
            AddTriggerLabel(parts, info);

            // The text is keyed by the index of the event just added, so it must follow Log.Add.
            _sim.LogInfo[_sim.Log.Count - 1] = string.Join("", parts);
        }

        protected void LogEvent(SpellEvent evt, int sourceId = -1, int targetId = -1, SpellTypes spellType = SpellTypes.None, string info = null)
        {
            evt.TimeOffsetMs = _sim.CurrentTimeMs;
            evt.SourceId = sourceId == -1 ? CurrentActorId() : sourceId;
            // A target of -1 means the current NPC, which must then be set.
            evt.TargetId = targetId == -1 ? _sim.CurrentNpcTask.Id : targetId;
            evt.SpellId = Identifier.Id;
            evt.Type = spellType != SpellTypes.None ? spellType : (Identifier.SpellId == 6603 ? SpellTypes.Swing : SpellTypes.Spell);
            _sim.Log.Add(evt);

            // Text is stored only when there is something to say: caller info, a proc chain, or
            // both.
            if (IsFromProc() || info != null)
            {
                var parts = new List<string>();
                if (info != null)
                {
                    parts.Add(info);
                }
                AddTriggerLabel(parts, info);

                _sim.LogInfo[_sim.Log.Count - 1] = string.Join("", parts);
            }
        }

        /// <summary>
        /// Appends "triggered by: " and the trigger labels in reversed enumeration order, joined by
        /// " -&gt; ". A comma separates this from info when info exists. For example, info "x" with
        /// labels A then B gives "x, triggered by: A -&gt; B".
        /// </summary>
        private void AddTriggerLabel(List<string> parts, string info)
        {
            if (IsFromProc())
            {
                if (info != null)
                {
                    parts.Add(", ");
                }
                parts.Add("triggered by: ");
                parts.Add(string.Join(" -> ", _sim.TriggerLabelStack.Reverse()));
            }
        }
    }
}

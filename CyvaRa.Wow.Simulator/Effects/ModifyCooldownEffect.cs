/*
 * Changes the cooldown time or cooldown charges of a fixed set of spells, once for each unit
 * chosen by the unit mode. The spell set is chosen on the first reset: spells with a cooldown that
 * pass the AffectedSpells filter, excluding the raid buff and racial categories and excluding
 * Bloodlust unless the player is a Rogue. The set is de-duplicated and sorted by name. Each
 * execution evaluates the duration and charge formulas and applies any non-zero result to every
 * spell in the set, with that unit as the source.
 */
using System;
using System.Linq;

namespace CyvaRa.Wow.Simulator.Effects
{
    class ModifyCooldownEffect : MultiUnitEffectBase
    {
        SpellAction[] _spells;
        /// <summary>
        /// -1 means the formula was not configured, and the matching change is then skipped.
        /// </summary>
        int _funcDurationMs = -1;
        int _funcCharges = -1;
        bool _modifyDuration;
        Func<WowSimulator, bool> _funcAffectedSpellsCondition;

        public ModifyCooldownEffect(WowSimulator sim, Input.EffectJson json, SpellAction spell)
            : base(sim, json, spell)
        {
            Initialize();
        }
        protected override void OnInitialize()
        {
            base.OnInitialize();
            if (Json.DurationSec != null) _funcDurationMs = _sim.Parser.ParseSecFormulaAsMs(Spell?.Json.Name, "DurationSec", Json.DurationSec);
            if (Json.CooldownCharges != null) _funcCharges = _sim.Parser.ParseIntFormula(Spell?.Json.Name, "CooldownCharges", Json.CooldownCharges);
            _modifyDuration = Json.ModifyDuration;
            // Parsed without caching, with true as the fallback, and used only when the spell set
            // is built.
            _funcAffectedSpellsCondition = _sim.Parser.ParseBooleanFormulaNoCache(null, "Condition", Json.AffectedSpells.Condition, true);
        }
        protected override void OnReset()
        {
            // The spell set is built once and kept for later resets.
            if (_spells == null)
            {
                _spells = _sim.SpellActions.Values.Where(x => x.HasCooldown() &&
                    x.Json.Category != SpellCategories.RaidBuff && x.Json.Category != SpellCategories.Racial &&
                    !(_sim.Player.Class() != Classes.Rogue && x.Json.Name == "Bloodlust") &&
                    Json.AffectedSpells.Passes(x, _sim.Character.SubSpec, _funcAffectedSpellsCondition, _sim)).Distinct().OrderBy(x => x.Name).ToArray();
            }
        }
        protected override void OnExecute()
        {
            // Does nothing when no spell matched.
            if (_spells.Length == 0) return;

            var length = 0;
            var charges = 0;

            // An unconfigured formula leaves the value at 0, which skips that change below.
            if (_funcDurationMs != -1) length = _sim.ExecuteIntFormula(_funcDurationMs);
            if (_funcCharges != -1) charges = _sim.ExecuteIntFormula(_funcCharges);

            var oldUnit = _sim.CurrentSourceTask;
            var oldTarget = _sim.CurrentNpcTask;

            var units = _sim.GetUnitModeUnits(_unitMode, _unitNames, _unitPetCondFunc);
            foreach (var unit in units)
            {
                // Each unit in turn becomes the source while its spells are changed. The source
                // and target are restored after each unit.
                _sim.SetSource(unit, true);
                for (int i = 0; i < _spells.Length; i++) // if we cache spells for reset, note this would perform operations on them on repeat skill execs (before CD is up -> modify it twice)
                {
                    bool updated = false;
                    if (length != 0)
                    {
                        // The duration flag is passed through unchanged to the spell's own
                        // cooldown change.
                        updated = _spells[i].ModifyCooldown(length, _modifyDuration);
                    }
                    if (charges != 0)
                    {
                        updated = _spells[i].ModifyCooldownCharges(charges);
                    }

                    if (_sim.IsLoggingEnabled && updated)
                    {
                        if (length != 0)
                        {
                            // The length is logged in seconds with two decimals, so 1500 becomes
                            // "1.50s".
                            LogInfoEvent((length / 1000d).ToString("F2") + "s", _spells[i].Json.Title + " cd mod");
                        }
                        if (charges != 0)
                        {
                            LogInfoEvent($"{charges}", _spells[i].Json.Title + " cd charges mod");
                        }
                    }
                }
                _sim.SetSource(oldUnit, false);
                _sim.SetTarget(oldTarget);
            }
        }
    }
}

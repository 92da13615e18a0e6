/*
 * Varies main-hand and off-hand enchants. For each pair of candidate enchant IDs, it puts a copy
 * of the pair into Setup.EnchantOverrides, runs the next iterator, then puts back the previous
 * overrides. The constructor records each weapon slot's starting enchant, taken from the base
 * parameters' overrides if set there, else from the equipped item. It then writes a starting value
 * for both slots into those overrides. Which candidates are tried depends on the combo mode for
 * enchants.
 */
using CyvaRa.Wow.Simulator.Batch;
using CyvaRa.Wow.Simulator.Config;
using CyvaRa.Wow.Simulator.Data;

namespace CyvaRa.Wow.Simulator.Batch
{
    class EnchantSimBatchIterator : SimBatchIterator
    {
        /// <summary>
        /// Stay 0 when the slot has no item or the item has no enchant.
        /// </summary>
        private int _originalMhEnchant;
        private int _originalOhEnchant;

        public EnchantSimBatchIterator(WowSimulatorParameters baseParams, SimPayload payload, CharacterComplete charComplete,
            SimBatchParameters parameters, SimBatchIterator next) : base(payload, charComplete, parameters, next)
        {
            if(baseParams.EnchantOverrides == null)
            {
                // The constructor writes into the base parameters' own dictionary, creating it if
                // absent.
                baseParams.EnchantOverrides = new System.Collections.Generic.Dictionary<Slots, int>();
            }

            var dict = baseParams.EnchantOverrides;

            var character = charComplete.Profile.Character;
            if(character[Slots.OffHand] != null)
            {
                if(dict.ContainsKey(Slots.OffHand))
                {
                    _originalOhEnchant = dict[Slots.OffHand];
                }
                else
                {
                    _originalOhEnchant = character[Slots.OffHand].EnchantId ?? 0;
                }
            }

            if(character[Slots.MainHand] != null)
            {
                if(dict.ContainsKey(Slots.MainHand))
                {
                    _originalMhEnchant = dict[Slots.MainHand];
                }
                else
                {
                    _originalMhEnchant = character[Slots.MainHand].EnchantId ?? 0;
                }
            }
            var comboMode = GetComboMode(SimBatchComboTypes.Enchants);

            // Modes that vary or blank enchants start both slots at 0; any other mode keeps the
            // recorded enchants.
            if(comboMode == SimBatchComboModes.All || comboMode == SimBatchComboModes.Isolate || comboMode == SimBatchComboModes.Blank)
            {
                dict[Slots.MainHand] = 0;
                dict[Slots.OffHand] = 0;
            }
            else
            {
                dict[Slots.MainHand] = _originalMhEnchant;
                dict[Slots.OffHand] = _originalOhEnchant;
            }
        }

        internal override async System.Threading.Tasks.Task IterateAsync()
        {
            var original = Setup.EnchantOverrides;
            var character = _charComplete.Profile.Character;

            var mainHands = new System.Collections.Generic.List<int>();
            var offHands = new System.Collections.Generic.List<int>();

            var comboMode = GetComboMode(SimBatchComboTypes.Enchants);
            // Blank tries only 0. Isolate and All try the configured enchants for a slot in
            // InOrder order, falling back to the recorded enchant when that slot has none
            // configured. Any other mode reruns only the recorded pair.
            switch(comboMode)
            {
                case SimBatchComboModes.Blank:
                    mainHands.Add(0);
                    offHands.Add(0);
                    break;

                case SimBatchComboModes.Isolate:
                case SimBatchComboModes.All:
                    if(_parameters.Enchants.TryGetValue(Slots.MainHand, out var mhEnchants))
                    {
                        mainHands.AddRange(mhEnchants.InOrder());
                    }
                    else
                    {
                        mainHands.Add(_originalMhEnchant);
                    }

                    if(_parameters.Enchants.TryGetValue(Slots.OffHand, out var ohEnchants))
                    {
                        offHands.AddRange(ohEnchants.InOrder());
                    }
                    else
                    {
                        offHands.Add(_originalOhEnchant);
                    }
                    break;

                default:
                    mainHands.Add(_originalMhEnchant);
                    offHands.Add(_originalOhEnchant);
                    break;
            }

            var dict = new System.Collections.Generic.Dictionary<Slots, int>();
            // Runs the cross product, so 2 main-hand and 3 off-hand candidates give 6 calls to the
            // next iterator.
            foreach(var mhEnchant in mainHands)
            {
                dict[Slots.MainHand] = mhEnchant;
                foreach(var ohEnchant in offHands)
                {
                    dict[Slots.OffHand] = ohEnchant;
                    // Each run gets its own copy, so downstream code that holds or changes it
                    // cannot affect the working dictionary.
                    Setup.EnchantOverrides = new System.Collections.Generic.Dictionary<Slots, int>(dict);

                    await _next.IterateAsync();
                    Setup.EnchantOverrides = original;
                    dict.Remove(Slots.OffHand);
                }

                dict.Remove(Slots.MainHand);
            }

            Setup.EnchantOverrides = original;
        }
    }
}

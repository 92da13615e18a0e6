/*
 * Builds a cross-reference cache for one mechanics version and writes it out as one gzipped blob
 * per spec, plus a timestamp blob. UpdateAsync reads every mechanic row of the version and sorts
 * it by row-key prefix into classes, specs, spells, items, enchants, stats, arrays, lookups and
 * functions, then hands the result to BuildReferencesAsync. That method indexes each entity's
 * names, reference keys and valid specs, then scans each entity for mentions of other entities'
 * names, using reflection in FindAllReferences. Next it works out, for each spec, which spells can
 * trigger each spell (CanTrigger) and which buffs change the stats a spell depends on (the
 * FindReferencedStats overloads). Last, it filters everything down to each spec and saves the
 * blobs concurrently.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using CyvaRa.Wow.Simulator.Input;
using CyvaRa.Wow.Simulator.Input.Metadata;

namespace CyvaRa.Wow.Simulator.Data
{
    /// <summary>
    /// Holds no per-run state apart from the database handle, so every UpdateAsync call rebuilds
    /// all collections from scratch.
    /// </summary>
    public class MechanicsReferenceUpdater
    {
        /// <summary>
        /// Used both to read the mechanic rows of a version and to write the resulting cache blobs.
        /// </summary>
        private readonly IWowSimMetadataDatabase _metaDb;

        public MechanicsReferenceUpdater(IWowSimMetadataDatabase metaDb)
        {
            _metaDb = metaDb;
        }

        /// <summary>
        /// Loads the whole mechanics partition for the version before building anything, because
        /// the reference phase needs every entity at once. Rows whose prefix is not one of the
        /// listed kinds are skipped silently.
        /// </summary>
        public async Task UpdateAsync(string version, string versionTimestamp)
        {
            // Class rows are kept in two dictionaries rather than in the mechanics collection, so
            // a later row with the same class or spec replaces an earlier one instead of being
            // appended.
            var allClasses = new Dictionary<Classes, ClassJson>();
            var allSpecs = new Dictionary<SubSpecs, ClassJson>();
            var allMechanics = new MechanicsCollection()
            {
                Version = version,
                Timestamp = versionTimestamp
            };

            var sw = System.Diagnostics.Stopwatch.StartNew();
            await _metaDb.ProcessPartitionAsJsonAsync("WowSimMechanics", DbSimMetadataRepository.MechanicPartitionKey(version), (json, row) =>
            {
                var prefix = DbSimMetadataRepository.MechanicRowKeyToPrefix(row);

                switch (prefix)
                {
                    case "array":
                        {
                            allMechanics.Arrays.Add(JsonUtility.DeserializeObject<ArrayJson>(json));
                            break;
                        }

                    case "class":
                        {
                            var c = JsonUtility.DeserializeObject<ClassJson>(json);
                            // A row that names a sub-spec counts as a spec entry.
                            // BuildReferencesAsync later uses allSpecs to remove those specs from
                            // the class-level entry's spec set.
                            if (c.SubSpec != SubSpecs.None)
                            {
                                allSpecs[c.SubSpec] = c;
                            }
                            else
                            {
                                allClasses[c.Class] = c;
                            }
                            break;
                        }

                    case "enchant":
                        {
                            allMechanics.Enchants.Add(JsonUtility.DeserializeObject<SpellJson>(json));
                            break;
                        }

                    case "func":
                        {
                            allMechanics.Functions.Add(JsonUtility.DeserializeObject<FuncJson>(json));
                            break;
                        }

                    case "item":
                        {
                            allMechanics.Items.Add(JsonUtility.DeserializeObject<SpellJson>(json));
                            break;
                        }

                    case "lookup":
                        {
                            allMechanics.Lookups.Add(JsonUtility.DeserializeObject<LookupJson>(json));
                            break;
                        }

                    case "spell":
                        {
                            allMechanics.Spells.Add(JsonUtility.DeserializeObject<SpellJson>(json));
                            break;
                        }

                    case "stat":
                        {
                            allMechanics.Stats.Add(JsonUtility.DeserializeObject<StatJson>(json));
                            break;
                        }

                    default:
                        {
                            break;
                        }
                }

                // The callback returns false for every row it handles.
                return false;
            });
            sw.Stop();

            sw.Restart();
            // Runs only after the partition scan has finished, so that all nine collections are
            // complete when cross-referencing starts.
            await BuildReferencesAsync(allMechanics, allClasses, allSpecs, version, versionTimestamp);
            sw.Stop();
        }

        /// <summary>
        /// Maps formula variable names of the form "Total" plus a stat name to that stat; for
        /// example a variable "TotalHaste" resolves to WowStats.Haste. FindReferencedStats uses it
        /// to recognise stat lookups inside formulas.
        /// </summary>
        private readonly static Dictionary<string, WowStats> _statFuncs = TrEnum.GetValues<WowStats>().ToDictionary(x => $"Total{x}");

        /// <summary>
        /// Works in four phases over the same entities: index names, keys and specs; gather
        /// who-references-whom; compute per-spec triggers and buff effects; then filter per spec
        /// and write the blobs. The key string built for an entity ("kind,name" or "kind,id") must
        /// be identical in every phase, because the phases join their results on it.
        /// </summary>
        private async Task BuildReferencesAsync(MechanicsCollection mechanics, Dictionary<Classes, ClassJson> allClasses, Dictionary<SubSpecs, ClassJson> allSpecs, string version, string versionTimestamp)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();

            var allReferences = new EntityReferenceCollection()
            {
                Version = version,
                Timestamp = versionTimestamp
            };

            // Both passes below iterate this one list in the same order: classes, specs, spells,
            // items, enchants, stats, arrays, lookups, functions.
            var allThings = new List<object>();
            allThings.AddRange(allClasses.Values);
            allThings.AddRange(allSpecs.Values);
            allThings.AddRange(mechanics.Spells);
            allThings.AddRange(mechanics.Items);
            allThings.AddRange(mechanics.Enchants);
            allThings.AddRange(mechanics.Stats);
            allThings.AddRange(mechanics.Arrays);
            allThings.AddRange(mechanics.Lookups);
            allThings.AddRange(mechanics.Functions);

            // Every description string of every entity; the second pass searches entity contents
            // for these names.
            var allNames = new HashSet<string>();
            // Each entity's own descriptions, used in the second pass so an entity is not reported
            // as referencing itself.
            var thingToNames = new Dictionary<object, HashSet<string>>();
            // Description to the reference keys of all entities carrying that description; several
            // entities can share one name, so one list can hold several keys.
            var allRefKeys = new Dictionary<string, List<string>>();
            // Reference key to the specs it applies to; decides which spec caches contain the key
            // and which referrers survive the final filter.
            var refKeyToSpecs = new Dictionary<string, HashSet<SubSpecs>>();
            // Spec to the spells, items and enchants valid for it; the trigger phase only pairs
            // spells that share a spec.
            var specToCasts = new Dictionary<SubSpecs, List<SpellJson>>();

            foreach (var thing in allThings)
            {
                string thingRefKey = null;

                var descriptions = new HashSet<string>();

                if (thing is ClassJson)
                {
                    var c = thing as ClassJson;

                    if (c.SubSpec != SubSpecs.None)
                    {
                        descriptions.Add(c.SubSpec.ToString());
                    }
                    else
                    {
                        descriptions.Add(c.Class.ToString());
                    }

                    // The key uses the spec name for spec rows and the class name otherwise, for
                    // example "class,<ClassName>".
                    thingRefKey = $"class,{descriptions.First()}";

                    if (c.SubSpec != SubSpecs.None)
                    {
                        refKeyToSpecs.GetOrAdd(thingRefKey).Add(c.SubSpec);
                    }
                    else
                    {
                        // A class-level row only covers those of its class's specs that have no
                        // spec row of their own. If a class has three specs and one of them is in
                        // allSpecs, the class key is registered for the other two.
                        var classSpecs = c.Class.ToSubSpecs().Where(x => !allSpecs.ContainsKey(x));
                        refKeyToSpecs.GetOrAdd(thingRefKey).AddRange(classSpecs);
                    }
                }
                else if (thing is SpellJson)
                {
                    var sp = thing as SpellJson;

                    // Items and enchants are keyed by Id, plain spells by Name, so two spells with
                    // the same name share one key and one spec set.
                    if (sp.IsItem)
                    {
                        thingRefKey = $"item,{sp.Id}";
                    }
                    else if (sp.IsEnchant)
                    {
                        thingRefKey = $"enchant,{sp.Id}";
                    }
                    else
                    {
                        thingRefKey = $"spell,{sp.Name}";
                    }

                    // Effect names are added to the spell's descriptions, so a mention of an
                    // effect name elsewhere links back to the spell that owns the effect.
                    descriptions.Add(sp.Name);
                    foreach (var effect in sp.Effects.If())
                    {
                        if (!string.IsNullOrEmpty(effect.Name))
                        {
                            descriptions.Add(effect.Name);
                        }
                    }

                    // IsValid decides both which spec caches include this spell's key and which
                    // specs consider the spell in the trigger and buff analysis.
                    foreach (var subSpec in WowConstants.AllSpecs)
                    {
                        if (sp.IsValid(subSpec))
                        {
                            refKeyToSpecs.GetOrAdd(thingRefKey).Add(subSpec);
                            specToCasts.GetOrAdd(subSpec).Add(sp);
                        }
                    }
                }
                else if (thing is StatJson)
                {
                    var st = thing as StatJson;

                    thingRefKey = $"stat,{st.Stat}";
                    descriptions.Add(st.Name);

                    // Stats are registered for every spec, so stat keys appear in every spec
                    // cache.
                    refKeyToSpecs.GetOrAdd(thingRefKey).AddRange(WowConstants.AllSpecs);
                }
                else if (thing is ArrayJson)
                {
                    var a = thing as ArrayJson;

                    thingRefKey = $"array,{a.Name}";
                    descriptions.Add(a.Name);

                    foreach (var subSpec in WowConstants.AllSpecs)
                    {
                        if (a.IsValid(subSpec))
                        {
                            refKeyToSpecs.GetOrAdd(thingRefKey).Add(subSpec);
                        }
                    }
                }
                else if (thing is LookupJson)
                {
                    var l = thing as LookupJson;

                    thingRefKey = $"lookup,{l.Name}";
                    descriptions.Add(l.Name);

                    foreach (var subSpec in WowConstants.AllSpecs)
                    {
                        if (l.IsValid(subSpec))
                        {
                            refKeyToSpecs.GetOrAdd(thingRefKey).Add(subSpec);
                        }
                    }
                }
                else if (thing is FuncJson)
                {
                    var f = thing as FuncJson;

                    thingRefKey = $"function,{f.Name}";
                    descriptions.Add(f.Name);

                    foreach (var subSpec in WowConstants.AllSpecs)
                    {
                        if (f.IsValid(subSpec))
                        {
                            refKeyToSpecs.GetOrAdd(thingRefKey).Add(subSpec);
                        }
                    }
                }

                allNames.AddRange(descriptions);
                // Each entity object is a dictionary key here, and the second pass looks itself up
                // by that same object.
                thingToNames[thing] = descriptions;

                // For example, if spell "A" has an effect named "B" and another spell is also
                // named "B", then "B" maps to both "spell,A" and "spell,B".
                foreach (var desc in descriptions)
                {
                    allRefKeys.GetOrAdd(desc).Add(thingRefKey);
                }
            }

            // Second pass: builds a template reference describing the current entity, then records
            // it under every key whose name the entity mentions, so References[key] ends up
            // listing the referrers of key.
            foreach (var thing in allThings)
            {
                // Only spell-like entities get their autocomplete fields scanned in
                // FindAllReferences; every entity gets its formulas scanned.
                var isSpell = false;
                var entRef = new EntityReference()
                {
                    Descriptions = null // Will be populated later
                };

                if (thing is ClassJson)
                {
                    var c = thing as ClassJson;
                    entRef.EntityType = "class";
                    entRef.EntityName = c.SubSpec == SubSpecs.None ? c.Class.ToString() : c.SubSpec.ToString();
                    entRef.EntityTitle = c.SubSpec == SubSpecs.None ? c.Class.ToDisplayText() : c.SubSpec.ToDisplayText();
                }
                else if (thing is SpellJson)
                {
                    var sp = thing as SpellJson;

                    isSpell = true;
                    // Only spell-like entities get an EntityId; the other kinds are identified by
                    // name.
                    entRef.EntityId = sp.Id;

                    if (sp.IsItem)
                    {
                        entRef.EntityType = "item";
                        // Items and enchants put the id in front of the name ("Id/Name"), matching
                        // the id-based reference key.
                        entRef.EntityName = $"{sp.Id}/{sp.Name}";
                    }
                    else if (sp.IsEnchant)
                    {
                        entRef.EntityType = "enchant";
                        entRef.EntityName = $"{sp.Id}/{sp.Name}";
                    }
                    else
                    {
                        entRef.EntityType = "spell";
                        entRef.EntityName = sp.Name;
                    }

                    entRef.EntityTitle = sp.Title;
                }
                else if (thing is StatJson)
                {
                    var st = thing as StatJson;
                    entRef.EntityType = "stat";
                    entRef.EntityName = st.Stat.ToString();
                    entRef.EntityTitle = st.Title;
                }
                else if (thing is ArrayJson)
                {
                    var a = thing as ArrayJson;
                    entRef.EntityType = "array";
                    entRef.EntityName = a.Name;
                    entRef.EntityTitle = a.Title;
                }
                else if (thing is LookupJson)
                {
                    var l = thing as LookupJson;
                    entRef.EntityType = "lookup";
                    entRef.EntityName = l.Name;
                    entRef.EntityTitle = l.Title;
                }
                else if (thing is FuncJson)
                {
                    var f = thing as FuncJson;
                    entRef.EntityType = "function";
                    entRef.EntityName = f.Name;
                    entRef.EntityTitle = f.Title;
                }

                // Removing the entity's own names prevents self-references. It also hides any
                // other entity that shares one of these names, since the match is by string.
                var searchNames = new HashSet<string>(allNames);
                searchNames.RemoveWhere(x => thingToNames[thing].Contains(x));

                var descByRef = new Dictionary<string, List<string>>();
                // The stack starts empty and holds the path of nested objects from the entity down
                // to the property being inspected.
                FindAllReferences(descByRef, new Stack<KeyValuePair<string, object>>(), searchNames, isSpell, thing);

                var uniqueDescByRef = new Dictionary<string, HashSet<string>>();
                // descByRef is keyed by the matched name, not by reference key. Each name is
                // expanded here to every reference key that carries it, and the HashSet merges
                // identical path descriptions found under different names.
                foreach (var refKvp in descByRef)
                {
                    var refKey = refKvp.Key;
                    var descriptions = refKvp.Value;
                    if (allRefKeys.TryGetValue(refKey, out var refKeys))
                    {
                        foreach (var aRefKey in refKeys)
                        {
                            uniqueDescByRef.GetOrAdd(aRefKey).AddRange(descriptions);
                        }
                    }
                }

                foreach (var udr in uniqueDescByRef)
                {
                    var refKey = udr.Key;
                    var descriptions = udr.Value;

                    // Each target key gets its own clone, so the Descriptions lists of different
                    // keys never share one instance.
                    var tRef = entRef.Clone();
                    tRef.Descriptions = descriptions.InOrder().ToList();
                    allReferences.References.GetOrAdd(refKey).Add(tRef);
                }
            }
            sw.Stop();

            sw.Restart();
            // Third phase: spells, items and enchants are analysed together, since any of them can
            // cast or buff another.
            var allSpells = new List<SpellJson>();
            allSpells.AddRange(mechanics.Spells);
            allSpells.AddRange(mechanics.Items);
            allSpells.AddRange(mechanics.Enchants);
            // ToDictionary throws if two functions share a name, so function names must be unique
            // within a version.
            var allFunctions = mechanics.Functions.ToDictionary(x => x.Name);
            var toCastsBySpec = new Dictionary<SubSpecs, Dictionary<string, List<EntityReference>>>();
            var byCastSpecRef = new Dictionary<SubSpecs, Dictionary<string, List<EntityReference>>>();

            // Collects every proc trigger declared on the spell itself and on its effects. The
            // entry is assigned rather than merged, so when two spell-like entities share a name,
            // only the later one's triggers remain.
            var procsBySpellName = new Dictionary<string, List<ProcTriggerJson>>();
            foreach (var s in allSpells)
            {
                var procs = procsBySpellName[s.Name] = new List<ProcTriggerJson>();
                procs.AddRange(s.TriggersFrom.If());
                foreach (var e in s.Effects.If())
                {
                    procs.AddRange(e.TriggersFrom.If());
                }
            }

            var referencedStats = new HashSet<WowStats>();
            // Builds the same key scheme as the first pass, so these results line up with
            // refKeyToSpecs in the final phase.
            var refKeyTmp = "";
            foreach (var spell in allSpells)
            {
                if (spell.IsItem)
                {
                    refKeyTmp = $"item,{spell.Id}";
                }
                else if (spell.IsEnchant)
                {
                    refKeyTmp = $"enchant,{spell.Id}";
                }
                else
                {
                    refKeyTmp = $"spell,{spell.Name}";
                }

                // The set is reused across spells and cleared here, so every spell's stat
                // dependencies are computed from empty.
                referencedStats.Clear();
                var subspec = SubSpecs.None;
                // Spec-specific stat rules only apply when the spell is restricted to exactly one
                // spec; otherwise the spec stays None and the AttackPower and SpellPower role
                // rules are skipped.
                if (spell.RequiredSubSpecs?.Count == 1)
                {
                    subspec = spell.RequiredSubSpecs.First();
                }
                FindReferencedStats(referencedStats, spell, allFunctions, subspec);

                foreach (var sp in WowConstants.AllSpecs)
                {
                    if (specToCasts[sp].Contains(spell))
                    {
                        // List of all spells that can cause this one to light up
                        foreach (var can in specToCasts[sp])
                        {
                            // A spell is never listed as triggering or buffing itself.
                            if (can != spell)
                            {
                                foreach (var proc in procsBySpellName[can.Name])
                                {
                                    // One matching proc is enough to list the other spell as a
                                    // trigger source; the break stops further procs of that spell
                                    // from adding it twice.
                                    if (CanTrigger(proc, spell, sp))
                                    {
                                        toCastsBySpec.GetOrAdd(sp).GetOrAdd(refKeyTmp).Add(new EntityReference(can));
                                        break;
                                    }
                                }

                                // Stats through which the other spell's buffs could change this
                                // spell: a buff counts only if it changes at least one stat in
                                // referencedStats.
                                var statsAffectedBy = new HashSet<WowStats>();
                                foreach (var effect in can.Effects.If())
                                {
                                    if (effect.Type == EffectTypes.Buff)
                                    {
                                        var buffStats = new HashSet<WowStats>();
                                        foreach (var stat in effect.Stats.If())
                                        {
                                            if (referencedStats.Contains(stat.Type))
                                            {
                                                buffStats.Add(stat.Type);
                                            }
                                        }

                                        if (buffStats.Count > 0)
                                        {
                                            // A buff without an AffectedSpells filter is taken to
                                            // apply to every spell; otherwise its filter must
                                            // match this spell for this spec.
                                            if (effect.AffectedSpells == null || effect.AffectedSpells.IsDisplayMatch(spell, sp))
                                            {
                                                statsAffectedBy.AddRange(buffStats);
                                            }
                                        }
                                    }
                                }

                                if (statsAffectedBy.Count > 0)
                                {
                                    // The single description is a comma-separated list of the
                                    // display texts of the affected stats, so the reader sees why
                                    // the buff matters.
                                    byCastSpecRef.GetOrAdd(sp).GetOrAdd(refKeyTmp).Add(new EntityReference(can)
                                    {
                                        Descriptions = new List<string>() { string.Join(", ", statsAffectedBy.Select(x => x.ToDisplayText())) }
                                    });
                                }
                            }
                        }
                    }
                }
            }
            sw.Stop();

            sw.Restart();
            // Fourth phase: one cache object per spec, each written as a separate gzipped blob.
            var tasks = new List<Task>();

            foreach (var subspec in WowConstants.AllSpecs)
            {
                var specReferences = new EntityReferenceCollection()
                {
                    SubSpec = subspec,
                    Version = version,
                    Timestamp = versionTimestamp,
                    LastUpdated = DateTime.UtcNow
                };

                foreach (var refKvp in allReferences.References)
                {
                    // A key enters a spec's cache only if it is registered for that spec. Each
                    // referrer is then kept only if its own key is also registered for the spec,
                    // and keys left with no referrers are dropped.
                    if (refKeyToSpecs.TryGetValue(refKvp.Key, out var specs) && specs.Contains(subspec))
                    {
                        var refs = refKvp.Value.If().Where(x => refKeyToSpecs[x.ToKey()].Contains(subspec)).ToList();
                        if (refs.Count > 0)
                        {
                            specReferences.References[refKvp.Key] = refs;
                        }
                    }
                }

                // GetOrAdd gives an empty map for specs that had no buff or trigger results, so
                // those loops simply do nothing.
                foreach (var kvp in byCastSpecRef.GetOrAdd(subspec))
                {
                    if (refKeyToSpecs.TryGetValue(kvp.Key, out var specs) && specs.Contains(subspec))
                    {
                        specReferences.AffectedBys[kvp.Key] = kvp.Value;
                    }
                }

                foreach (var kvp in toCastsBySpec.GetOrAdd(subspec))
                {
                    if (refKeyToSpecs.TryGetValue(kvp.Key, out var specs) && specs.Contains(subspec))
                    {
                        specReferences.Triggers[kvp.Key] = kvp.Value;
                    }
                }

                // Blob writes are started without awaiting, so all specs upload concurrently.
                tasks.Add(_metaDb.UpdateGzippedBlobAsync("wowsim-metacache", DbSimMetadataRepository.MechanicReferencesCacheKey(subspec, version), specReferences));
            }

            // The timestamp blob is written alongside the spec blobs, with no ordering between
            // them; Task.WhenAll waits for every write and rethrows if any fails.
            tasks.Add(_metaDb.UpdateBlobAsync("wowsim-metacache", DbSimMetadataRepository.MechanicsReferenceTimestampKey(version), versionTimestamp));

            await Task.WhenAll(tasks);
            sw.Stop();
        }

        /// <summary>
        /// Walks an object through its SimMetadata description using reflection, recursing into
        /// nested metadata types and lists. Every property it finds that mentions a name in
        /// allNames adds a path string under that name. Properties are read as public fields by
        /// name, and every type visited must be registered in SimMetadata.ByType.
        /// </summary>
        private void FindAllReferences(Dictionary<string, List<string>> descriptionsBySpell, Stack<KeyValuePair<string, object>> stack, HashSet<string> allNames, bool isSpell, object value)
        {
            // Builds one path string from the outermost stack entry inward, ending with the
            // property itself. With one stack entry ("Effects ->", e) and a formula property
            // "Amount", the result is "Effects -> e -> Amount: Used in formula", where e is the
            // effect's string form.
            void createReference(string spellName, PropertyMetadata prop, string propVal)
            {
                var entRef = new EntityReference();
                var first = true;
                var refDescriptions = new List<string>();

                // Iterating in reverse is necessary because we want to go from outer most to inner most.
                foreach (var item in stack.Reverse())
                {
                    if (first)
                    {
                        first = false;
                        var propType = item.Value.GetType();
                        entRef.EntityType = SimMetadata.ByType[propType].Title;
                    }

                    refDescriptions.Add($"{item.Key} {item.Value}");
                }
                refDescriptions.Add($"{prop.DisplayName}: {propVal}");

                descriptionsBySpell.GetOrAdd(spellName).Add(string.Join(" -> ", refDescriptions));
            }

            var type = value.GetType();
            var meta = SimMetadata.ByType[type];
            foreach (var p in meta.Properties)
            {
                // Properties whose type has its own metadata are containers to recurse into; any
                // other property is checked directly for name mentions.
                if (SimMetadata.ByType.ContainsKey(p.Type))
                {
                    // RotationActionJson is treated like a list and read as an IList, so its
                    // elements are visited one by one.
                    if (p.IsList || p.Type == typeof(RotationActionJson)) // Special case
                    {
                        var prop = (System.Collections.IList)type.GetField(p.Name).GetValue(value);
                        if (prop != null)
                        {
                            foreach (var obj in prop)
                            {
                                // Push and Pop surround each recursive call, so the stack always
                                // matches the path to the object being visited.
                                stack.Push(new KeyValuePair<string, object>($"{p.DisplayName} ->", obj));
                                FindAllReferences(descriptionsBySpell, stack, allNames, isSpell, obj);
                                stack.Pop();
                            }
                        }
                    }
                    else
                    {
                        var obj = type.GetField(p.Name).GetValue(value);
                        if (obj != null)
                        {
                            // Single nested objects are labelled without the trailing arrow that
                            // list elements get.
                            stack.Push(new KeyValuePair<string, object>($"{p.DisplayName}", obj));
                            FindAllReferences(descriptionsBySpell, stack, allNames, isSpell, obj);
                            stack.Pop();
                        }
                    }
                }
                else if (p.Type == typeof(FormulaJson))
                {
                    var prop = (FormulaJson)type.GetField(p.Name).GetValue(value);
                    if (prop != null)
                    {
                        // Every variable in the formula that equals a known name produces a
                        // reference; this runs for all entity kinds, not only spells.
                        var vars = prop.GetContainedVariables();

                        foreach (var v in vars)
                        {
                            if (allNames.Contains(v))
                            {
                                createReference(v, p, "Used in formula");
                            }
                        }
                    }
                }
                else if (isSpell)
                {
                    // Only fields marked for spell autocomplete are compared with names. A
                    // single-string field that is null or holds an unknown name is skipped.
                    if (!p.IsStringList && (p.Autocomplete == "Spell" || p.Autocomplete == "RealSpell"))
                    {
                        var val = (string)type.GetField(p.Name).GetValue(value);
                        if (!allNames.Contains(val))
                        {
                            continue;
                        }

                        createReference(val, p, val);
                    }
                    else if (p.IsStringList && (p.Autocomplete == "Spell" || p.Autocomplete == "RealSpell"))
                    {
                        var val = (IEnumerable<string>)type.GetField(p.Name).GetValue(value);
                        if (val != null)
                        {
                            // The whole list is shown as the value, so the path string names every
                            // entry even though only the matching ones create references.
                            var allValues = string.Join(", ", val);
                            foreach (var v in val)
                            {
                                if (allNames.Contains(v))
                                {
                                    createReference(v, p, allValues);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Decides whether a proc could fire from eventSource for this spec. The proc filter is
        /// first checked against the spell as a whole, then each proc type requires at least one
        /// effect of a matching kind that also passes the filter for that effect. Proc types not
        /// listed fall through to false.
        /// </summary>
        private bool CanTrigger(ProcTriggerJson proc, SpellJson eventSource, SubSpecs subspec)
        {
            if (proc.Filter != null && !proc.Filter.IsDisplayMatch(eventSource, subspec))
            {
                return false;
            }

            switch (proc.Type)
            {
                case ProcTriggerTypes.SpellCastStart:
                case ProcTriggerTypes.SpellOnCast:
                case ProcTriggerTypes.SpellCast:
                case ProcTriggerTypes.SpellChargeReady:
                    {
                        // Cast-based triggers only need the spell to be actively used.
                        return eventSource.IsActive;
                    }

                case ProcTriggerTypes.SpellChannelEnd:
                    {
                        // A channel-end trigger also needs the spell to have a channel time.
                        return eventSource.IsActive && eventSource.ChannelTimeSec != null;
                    }

                case ProcTriggerTypes.SpellHit:
                case ProcTriggerTypes.SpellCrit:
                case ProcTriggerTypes.SpellNonCrit:
                    {
                        // Hit and crit triggers need a direct or periodic damage effect.
                        return eventSource.Effects.If().Any(x => (x.Type == EffectTypes.Damage || x.Type == EffectTypes.PeriodicDamage) && (proc.Filter == null || proc.Filter.IsDisplayMatch(eventSource, x, subspec)));
                    }

                case ProcTriggerTypes.SpellHeal:
                case ProcTriggerTypes.SpellHealCrit:
                case ProcTriggerTypes.SpellHealNonCrit:
                case ProcTriggerTypes.SpellOverheal:
                case ProcTriggerTypes.HealReceived:
                case ProcTriggerTypes.AllyHealReceived:
                    {
                        return eventSource.Effects.If().Any(x => (x.Type == EffectTypes.Heal || x.Type == EffectTypes.PeriodicHeal) && (proc.Filter == null || proc.Filter.IsDisplayMatch(eventSource, x, subspec)));
                    }

                case ProcTriggerTypes.SpellHitOrHeal:
                case ProcTriggerTypes.SpellCritOrHealCrit:
                case ProcTriggerTypes.SpellNonCritOrHealNonCrit:
                    {
                        // Combined triggers accept either a damage effect or a heal effect.
                        return eventSource.Effects.If().Any(x => (x.Type == EffectTypes.Damage || x.Type == EffectTypes.PeriodicDamage || x.Type == EffectTypes.Heal || x.Type == EffectTypes.PeriodicHeal) && (proc.Filter == null || proc.Filter.IsDisplayMatch(eventSource, x, subspec)));
                    }

                case ProcTriggerTypes.MissileFired:
                    {
                        // A missile trigger needs a damage or heal effect that has a missile speed
                        // or a missile time.
                        return eventSource.Effects.If().Any(x => (x.MissileSpeed != null || x.MissileTimeSec != null) && (x.Type == EffectTypes.Damage || x.Type == EffectTypes.PeriodicDamage || x.Type == EffectTypes.Heal || x.Type == EffectTypes.PeriodicHeal) && (proc.Filter == null || proc.Filter.IsDisplayMatch(eventSource, x, subspec)));
                    }

                case ProcTriggerTypes.PowerConsumed:
                    {
                        // A power cost on the spell is enough on its own; otherwise a Resource
                        // effect that passes the filter is needed.
                        return eventSource.PowerCost != null || eventSource.Effects.If().Any(x => x.Type == EffectTypes.Resource && (proc.Filter == null || proc.Filter.IsDisplayMatch(eventSource, x, subspec)));
                    }

                case ProcTriggerTypes.AlternatePowerConsumed:
                    {
                        return eventSource.AlternatePowerCost != null || eventSource.Effects.If().Any(x => x.Type == EffectTypes.Resource && (proc.Filter == null || proc.Filter.IsDisplayMatch(eventSource, x, subspec)));
                    }

                case ProcTriggerTypes.PowerGained:
                case ProcTriggerTypes.AlternatePowerGained:
                    {
                        return eventSource.Effects.If().Any(x => x.Type == EffectTypes.Resource && (proc.Filter == null || proc.Filter.IsDisplayMatch(eventSource, x, subspec)));
                    }

                case ProcTriggerTypes.BuffApplied:
                case ProcTriggerTypes.BuffRemoved:
                case ProcTriggerTypes.BuffBeforeRemoved:
                    {
                        return eventSource.Effects.If().Any(x => x.Type == EffectTypes.Buff && (proc.Filter == null || proc.Filter.IsDisplayMatch(eventSource, x, subspec)));
                    }

                case ProcTriggerTypes.DotApplied:
                case ProcTriggerTypes.DotRemoved:
                case ProcTriggerTypes.DotRefreshed:
                    {
                        // Dot triggers only match periodic damage effects, and hot triggers only
                        // match periodic heal effects.
                        return eventSource.Effects.If().Any(x => x.Type == EffectTypes.PeriodicDamage && (proc.Filter == null || proc.Filter.IsDisplayMatch(eventSource, x, subspec)));
                    }

                case ProcTriggerTypes.HotApplied:
                case ProcTriggerTypes.HotRemoved:
                case ProcTriggerTypes.HotRefreshed:
                    {
                        return eventSource.Effects.If().Any(x => x.Type == EffectTypes.PeriodicHeal && (proc.Filter == null || proc.Filter.IsDisplayMatch(eventSource, x, subspec)));
                    }

                case ProcTriggerTypes.PetSummoned:
                case ProcTriggerTypes.PetDismissed:
                    {
                        return eventSource.Effects.If().Any(x => x.Type == EffectTypes.SummonPet && (proc.Filter == null || proc.Filter.IsDisplayMatch(eventSource, x, subspec)));
                    }

                case ProcTriggerTypes.TimerExpired:
                case ProcTriggerTypes.TimerTicked:
                    {
                        return eventSource.Effects.If().Any(x => x.Type == EffectTypes.Timer && (proc.Filter == null || proc.Filter.IsDisplayMatch(eventSource, x, subspec)));
                    }

                case ProcTriggerTypes.IgnoredHit:
                case ProcTriggerTypes.IgnoredCrit:
                case ProcTriggerTypes.IgnoredNonCrit:
                case ProcTriggerTypes.IgnoreDamageRemoved:
                    {
                        return eventSource.Effects.If().Any(x => x.Type == EffectTypes.IgnoreDamage && (proc.Filter == null || proc.Filter.IsDisplayMatch(eventSource, x, subspec)));
                    }

                case ProcTriggerTypes.ShieldApplied:
                case ProcTriggerTypes.ShieldRemoved:
                case ProcTriggerTypes.ShieldAbsorbed:
                    {
                        return eventSource.Effects.If().Any(x => x.Type == EffectTypes.Shield && (proc.Filter == null || proc.Filter.IsDisplayMatch(eventSource, x, subspec)));
                    }
            }

            // Any proc type not handled above can never be triggered by a spell, so it never lists
            // a trigger source.
            return false;
        }

        /// <summary>
        /// Collects the stats that can change a spell's result: timing and cost modifiers, the
        /// damage or healing and crit stats of its effects, and every stat its formulas read. A
        /// formula counts as constant only when it has no steps and its text is exactly "0", so
        /// "0.0" still adds the modifier.
        /// </summary>
        private void FindReferencedStats(HashSet<WowStats> stats, SpellJson spell, Dictionary<string, FuncJson> functions, SubSpecs subspec)
        {
            // A spell on the global cooldown depends on the GCD modifier whatever its formulas
            // say.
            if (spell.TriggersGcd) { stats.Add(WowStats.GcdModifier); }
            if (spell.CastTimeSec != null)
            {
                if (spell.CastTimeSec.Steps != null || spell.CastTimeSec.Formula != "0")
                {
                    stats.Add(WowStats.CastModifier);
                }
            }

            if (spell.ChannelTimeSec != null)
            {
                if (spell.ChannelTimeSec.Steps != null || spell.ChannelTimeSec.Formula != "0")
                {
                    stats.Add(WowStats.ChannelModifier);
                }
            }

            if (spell.PowerCost != null)
            {
                if (spell.PowerCost.Steps != null || spell.PowerCost.Formula != "0")
                {
                    stats.Add(WowStats.PowerCostMod);
                }
            }

            if (spell.AlternatePowerCost != null)
            {
                if (spell.AlternatePowerCost.Steps != null || spell.AlternatePowerCost.Formula != "0")
                {
                    stats.Add(WowStats.AlternatePowerCostMod);
                }
            }

            // Every public FormulaJson field of the spell is scanned. The field name is passed
            // down because the Haste rule depends on which field holds the formula.
            var spellFields = spell.GetType().GetFields();

            foreach (var f in spellFields)
            {
                if (f.FieldType == typeof(FormulaJson))
                {
                    FindReferencedStats(stats, f.Name, (FormulaJson)f.GetValue(spell), functions, subspec, null);
                }
            }

            foreach (var e in spell.Effects.If())
            {
                // Damage effects always depend on the damage multiplier; crit stats are added only
                // when the effect does not set its own crit chance.
                if (e.Type == EffectTypes.Damage || e.Type == EffectTypes.PeriodicDamage)
                {
                    stats.Add(WowStats.DamageMultiplier);
                    if (e.CritChance == null)
                    {
                        stats.Add(WowStats.CriticalStrike);
                        stats.Add(WowStats.CritRatingMultiplier);
                    }

                    // The crit damage multipliers are added only if crit can happen, meaning
                    // CritChance is missing or not the literal "0", and the effect does not
                    // override the matching crit damage value.
                    if (e.CritDamage == null)
                    {
                        if (e.CritChance == null || e.CritChance.Formula != "0")
                        {
                            stats.Add(WowStats.ExtraCritDamageMultiplier);
                        }
                    }

                    if (e.ExtraCritDamage == null)
                    {
                        if (e.CritChance == null || e.CritChance.Formula != "0")
                        {
                            stats.Add(WowStats.CritDamageMultiplier);
                        }
                    }
                }
                else if (e.Type == EffectTypes.Heal || e.Type == EffectTypes.PeriodicHeal)
                {
                    stats.Add(WowStats.HealingMultiplier);
                    if (e.CritChance == null)
                    {
                        stats.Add(WowStats.CriticalStrike);
                        stats.Add(WowStats.CritRatingMultiplier);
                    }

                    if (e.CritHealing == null)
                    {
                        if (e.CritChance == null || e.CritChance.Formula != "0")
                        {
                            stats.Add(WowStats.ExtraCritHealingMultiplier);
                        }
                    }

                    if (e.ExtraCritHealing == null)
                    {
                        if (e.CritChance == null || e.CritChance.Formula != "0")
                        {
                            stats.Add(WowStats.CritHealingMultiplier);
                        }
                    }
                }

                // The effect's own formula fields are scanned with their own field names, so haste
                // in an effect's IntervalSec also adds SpellSpeed.
                var effectFields = e.GetType().GetFields();
                foreach (var f in effectFields)
                {
                    if (f.FieldType == typeof(FormulaJson))
                    {
                        FindReferencedStats(stats, f.Name, (FormulaJson)f.GetValue(e), functions, subspec, null);
                    }
                }

                if (e.Type == EffectTypes.Buff)
                {
                    foreach (var stat in e.Stats.If())
                    {
                        // Buff stat amounts are scanned under the name "Amount", which matches
                        // none of the time fields in the Haste rule.
                        FindReferencedStats(stats, "Amount", stat.Amount, functions, subspec, null);
                    }
                }
            }
        }

        /// <summary>
        /// Adds the stats read by a function's result formula. For "AbilityDamage", Block is
        /// skipped unless the spec is a tank, so a non-tank spec never gets Block through that
        /// function. The skip set applies to this function's formula only; functions it calls go
        /// through this overload again and get a fresh set.
        /// </summary>
        private void FindReferencedStats(HashSet<WowStats> stats, string fieldName, FuncJson func, Dictionary<string, FuncJson> functions, SubSpecs subspec)
        {
            var skipStats = new HashSet<WowStats>();

            if (func.Name == "AbilityDamage")
            {
                if (!subspec.IsTank())
                {
                    skipStats.Add(WowStats.Block);
                }
            }

            FindReferencedStats(stats, fieldName, func.Result, functions, subspec, skipStats);
        }

        /// <summary>
        /// Formulas with steps are judged by their steps only. Plain formulas are scanned variable
        /// by variable: "Total&lt;stat&gt;" variables add that stat plus the role-dependent extras,
        /// and names of other functions are followed recursively.
        /// </summary>
        private void FindReferencedStats(HashSet<WowStats> stats, string fieldName, FormulaJson formula, Dictionary<string, FuncJson> functions, SubSpecs subspec, HashSet<WowStats> skipStats)
        {
            if (formula == null)
            {
                return;
            }

            // Steps are processed recursively, and each one is a formula that can itself have
            // steps.
            if (formula.Steps?.Count > 0)
            {
                // Only process steps because we assume all step stats are already added as part of the parent Formula
                foreach (var step in formula.Steps)
                {
                    FindReferencedStats(stats, fieldName, step, functions, subspec, skipStats);
                }
            }
            else
            {
                var vars = formula.GetContainedVariables();
                foreach (var v in vars)
                {
                    // Variables that are neither stat totals nor function names add nothing.
                    if (_statFuncs.TryGetValue(v, out var stat))
                    {
                        if (skipStats == null || !skipStats.Contains(stat))
                        {
                            stats.Add(stat);
                            // Secondary stats also add their rating multiplier, since the rating
                            // conversion changes the total.
                            if (stat.IsSecondary())
                            {
                                stats.Add(stat.ToRatingMultiplier());
                            }

                            // Haste read inside a time field also adds SpellSpeed. For example,
                            // "TotalHaste" in CastTimeSec adds Haste, its rating multiplier if
                            // Haste is secondary, and SpellSpeed.
                            if (stat == WowStats.Haste)
                            {
                                switch (fieldName)
                                {
                                    case "CastTimeSec":
                                    case "ChannelTimeSec":
                                    case "DurationSec":
                                    case "FirstIntervalSec":
                                    case "GcdSec":
                                    case "IntervalSec":
                                    case "SpellGcdSec":
                                        {
                                            stats.Add(WowStats.SpellSpeed);
                                            break;
                                        }
                                }
                            }
                            else if (stat == WowStats.AttackPower)
                            {
                                // Attack power adds the healing or damage multiplier by role.
                                // Specs in neither role only get Mastery when listed below, and
                                // tank specs additionally get Block.
                                if (subspec != SubSpecs.None)
                                {
                                    if (subspec.IsRole(ClassRoles.Healer))
                                    {
                                        stats.Add(WowStats.HealingMultiplier);
                                    }
                                    else if (subspec.IsRole(ClassRoles.Dps))
                                    {
                                        stats.Add(WowStats.DamageMultiplier);
                                    }
                                    else
                                    {
                                        // Don't touch Hunter or Shaman for now
                                        switch (subspec)
                                        {
                                            case SubSpecs.DruidBalance:
                                            case SubSpecs.DruidRestoration:
                                            case SubSpecs.MonkMistweaver:
                                            case SubSpecs.PaladinHoly:
                                                {
                                                    stats.Add(WowStats.Mastery);
                                                    break;
                                                }
                                        }
                                    }

                                    if (subspec.IsTank())
                                    {
                                        stats.Add(WowStats.Block);
                                    }
                                }
                            }
                            else if (stat == WowStats.SpellPower && subspec != SubSpecs.None)
                            {
                                // For the listed specs, spell power is counted through the
                                // "AbilityDamage" function's stats, so that function must exist or
                                // the lookup throws. All other specs add Mastery instead.
                                switch (subspec)
                                {
                                    case SubSpecs.DruidFeral:
                                    case SubSpecs.DruidGuardian:
                                    case SubSpecs.MonkBrewmaster:
                                    case SubSpecs.MonkWindwalker:
                                    case SubSpecs.PaladinProtection:
                                    case SubSpecs.PaladinRetribution:
                                    case SubSpecs.ShamanEnhancement:
                                        {
                                            FindReferencedStats(stats, fieldName, functions["AbilityDamage"], functions, subspec);
                                            break;
                                        }

                                    default:
                                        {
                                            stats.Add(WowStats.Mastery);
                                            break;
                                        }
                                }
                            }
                        }
                    }
                    else if (functions.TryGetValue(v, out var func))
                    {
                        // A variable that names another function pulls in that function's stats
                        // through the FuncJson overload, which rebuilds the skip set for it.
                        FindReferencedStats(stats, fieldName, func, functions, subspec);
                    }
                }
            }
        }
    }
}
